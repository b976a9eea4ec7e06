/*
 * A text box for prices with at most four integer digits and eight decimals, separated by a dot.
 * Keystrokes are checked against the pattern before they land, and each text change converts
 * commas and trims extra decimals. Text that fails to parse or reaches 10000 shows a message and
 * falls back to the last value FormatText accepted, or to empty. Clicking into the box selects all
 * its text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace CampaignEditor.Shared
{
    public class PriceTextBox : TextBox
    {
        /// <summary>
        /// MaxLength 12 caps the whole string, so the longest pattern match, at 13 characters,
        /// cannot be reached.
        /// </summary>
        private static readonly Regex _regex = new Regex(@"^\d{0,4}(\.\d{0,8})?$");
        private decimal oldValue = -1;
        private decimal defaultCoefficient = 1;

        public PriceTextBox()
        {
            MaxLength = 12;
            PreviewTextInput += OnPreviewTextInput;
            Unloaded += OnUnloaded;
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!char.IsDigit(e.Text, 0) && e.Text != "." && e.Text != ",")
            {
                e.Handled = true;
                return;
            }
            string input = e.Text == "," ? "." : e.Text;
            string newText = Text.Remove(SelectionStart, SelectionLength).Insert(SelectionStart, input).Trim();

            if (!_regex.IsMatch(newText))
                e.Handled = true;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (Text.Contains(","))
            {
                int index = CaretIndex;
                Text = Text.Replace(',', '.');
                CaretIndex = index;
            }
            if (Text.Contains("."))
            {
                int index = Text.IndexOf(".");
                if (Text.Length - index - 1 > 8)
                {
                    // E.g. "0.123456789": the dot is at 1 with nine decimals, so Substring(0, 10)
                    // keeps "0.12345678".
                    Text = Text.Substring(0, index + 9);
                    CaretIndex = Text.Length;
                }
            }
            if (Text.Length <= 0)
                return;
            // On failure n is 0, so the range check below does not also fire.
            if (!decimal.TryParse(Text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal n))
            {
                MessageBox.Show("Invalid input");
                Text = oldValue == -1 ? string.Empty : oldValue.ToString("##0.0#######", CultureInfo.InvariantCulture);
            }
            // Typed text cannot reach this with four integer digits, so it only catches text set
            // other ways.
            if (n >= 10000)
            {
                MessageBox.Show("Price must be less than 10 000");
                Text = oldValue == -1 ? string.Empty : oldValue.ToString("##0.0#######", CultureInfo.InvariantCulture);
            }
        }

        public void FormatText()
        {
            if (decimal.TryParse(Text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal decimalValue))
            {
                // Keeps at least one decimal and up to eight, e.g. 5 gives "5.0" and 12.345 gives
                // "12.345"; the parsed value becomes the fallback used by OnTextChanged.
                Text = decimalValue.ToString("##0.0#######", CultureInfo.InvariantCulture);
                CaretIndex = Text.Length;
                oldValue = decimalValue;
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
                e.Handled = true;
        }

        protected override void OnGotMouseCapture(MouseEventArgs e)
        {
            base.OnGotMouseCapture(e);
            SelectAll();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            PreviewTextInput -= OnPreviewTextInput;
            Unloaded -= OnUnloaded;
        }
    }
}
