/*
 * A window that only shows the message passed to its constructor in its lblMessage label.
 */
using System.Windows;

namespace CampaignEditor.Helpers
{
    /// <summary>
    /// Interaction logic for LabelWindow.xaml
    /// </summary>
    public partial class LabelWindow : Window
    {
        public LabelWindow(string message)
        {
            InitializeComponent();
            lblMessage.Content = message;
        }
    }
}
