/*
 * Code-behind for a user control whose content comes from its XAML; it only loads that markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.CustomTableMaker
{
    /// <summary>
    /// Interaction logic for TableRowHeader.xaml
    /// </summary>
    public partial class TableRowHeader : UserControl
    {
        public TableRowHeader()
        {
            InitializeComponent();
        }
    }
}
