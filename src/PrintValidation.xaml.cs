/*
 * Records which of three outputs the user ticked and keeps one dialog instance reusable. Print
 * stores the checkbox states, sets ShouldPrint and hides the window. Closing clears ShouldPrint
 * and only hides, unless shouldWindowClose is set.
 */
using System.Windows;

namespace CampaignEditor
{
    public partial class PrintValidation
    {
        private bool printPlanned;
        private bool printRealized;
        private bool printDataReach;
        private bool shouldPrint;
        /// <summary>
        /// Set this to true before Close to really close the window; while it is false, closing
        /// only hides it.
        /// </summary>
        public bool shouldWindowClose;
        public bool PrintPlanned => printPlanned;
        public bool PrintRealized => printRealized;
        public bool PrintDataReach => printDataReach;
        public bool ShouldPrint => shouldPrint;
        public PrintValidation()
        {
            InitializeComponent();
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            printPlanned = cbPrintPlanned.IsChecked.GetValueOrDefault();
            printRealized = cbPrintRealized.IsChecked.GetValueOrDefault();
            printDataReach = cbDataReach.IsChecked.GetValueOrDefault();
            // If no box is ticked, the error shows, the window stays open and ShouldPrint is
            // unchanged.
            if (!printPlanned && !printRealized && !printDataReach)
            {
                lblError.Content = "Nothing is selected!";
                return;
            }
            lblError.Content = "";
            this.shouldPrint = true;
            this.Hide();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing counts as cancelling, so ShouldPrint reads false even after an earlier
            // Print.
            this.shouldPrint = false;
            this.lblError.Content = "";
            if (!this.shouldWindowClose)
            {
                e.Cancel = true;
                this.Hide();
            }
        }
    }
}
