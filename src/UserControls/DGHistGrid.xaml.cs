using System.Windows.Controls;

namespace CampaignEditor.UserControls
{
    /// <summary>
    /// The "Data" tab of the report grids.
    /// </summary>
    public partial class DGHistGrid : UserControl
    {
        public DGHistGrid()
        {
            InitializeComponent();
        }
    }
}
