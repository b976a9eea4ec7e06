/*
 * Dialog for choosing between two coefficient options and entering a decimal value. The caller
 * calls Initialize, shows the window, then reads Changed, UseCoefA and NewValue; Changed stays
 * false unless Save parsed a number. Enter and Escape go to Save and Cancel.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace CampaignEditor
{
    public partial class ChannelCoefEdit : Window
    {
        private bool _valueChanged = false;

        public bool Changed { get; private set; }
        /// <summary>
        /// Reads the radio button live, so it reflects the choice when queried; an indeterminate
        /// state counts as false.
        /// </summary>
        public bool UseCoefA => rbCoefA.IsChecked ?? false;
        public decimal NewValue { get; private set; } = 1.0m;

        public ChannelCoefEdit()
        {
            InitializeComponent();
        }

        public void Initialize(string message, bool useCoefA = true, decimal? currentValue = null)
        {
            lblMessage.Text = message;

            rbCoefA.IsChecked = useCoefA;
            rbCoefB.IsChecked = !useCoefA;

            // A missing value starts at 1, and the 0.## format drops trailing zeros and rounds to
            // two places, so 2.500 shows as 2.5 and 1.234 as 1.23.
            tbCoef.Text = (currentValue ?? 1.0m).ToString("0.##", CultureInfo.InvariantCulture);

            tbCoef.FormatText();

            tbCoef.Focus();
            tbCoef.SelectAll();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (!_valueChanged && decimal.TryParse(tbCoef.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var coef))
            {
                NewValue = coef;
                Changed = true;
                Close();

                return;
            }

            // Parsing is invariant, so the decimal point must be a period; text that fails to
            // parse leaves the dialog open with NewValue unchanged.
            if (!decimal.TryParse(tbCoef.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out coef))
            {
                MessageBox.Show("Enter a valid coefficient value.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                return;
            }

            NewValue = coef;
            Changed = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void tbCoef_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            _valueChanged = true;
        }

        private void tbCoef_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            tbCoef.SelectAll();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                btnSave_Click(sender, e);
                e.Handled = true;

                return;
            }
            else if (e.Key == Key.Escape)
            {
                btnCancel_Click(sender, e);
                e.Handled = true;
            }
        }
    }
}
