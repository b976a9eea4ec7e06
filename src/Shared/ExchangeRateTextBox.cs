/*
 * A text box for exchange rates that accepts at most eight integer digits and four decimals, with
 * a dot as the separator. Typed and pasted input is checked against the pattern before it lands,
 * by building the text that would result. Once the text changes, commas are turned into dots and
 * extra decimals are cut. Losing focus pads the value to exactly four decimals. Handlers are
 * attached in the constructor and detached when the control unloads.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CampaignEditor.Shared
{
    public class ExchangeRateTextBox : TextBox
    {
        /// <summary>
        /// Also matches the empty string and a bare dot, so partly typed values pass;
        /// "12345678.1234" is the longest match at 13 characters, the MaxLength set below.
        /// </summary>
        private static readonly Regex _regex = new Regex(@"^\d{0,8}(\.\d{0,4})?$");

        public ExchangeRateTextBox()
        {
            MaxLength = 13;
            PreviewTextInput += OnPreviewTextInput;
            TextChanged += OnTextChanged;
            LostFocus += OnLostFocus;
            PreviewKeyDown += OnPreviewKeyDown;
            DataObject.AddPastingHandler(this, OnPaste);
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
            // Builds the text as it would be after the keystroke, replacing any selection; a typed
            // comma is still inserted as a comma, which OnTextChanged then converts.
            string newText = (Text ?? string.Empty).Remove(SelectionStart, SelectionLength).Insert(SelectionStart, input);
            if (!_regex.IsMatch(newText))
                e.Handled = true;
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (Text.Contains(","))
            {
                int index = CaretIndex;
                // Setting Text raises TextChanged again, and that pass finds no comma; the caret
                // index is saved and restored so the cursor stays where it was.
                Text = Text.Replace(",", ".");
                CaretIndex = index;
            }
            if (Text.Contains("."))
            {
                int index = Text.IndexOf(".");
                // Cuts extra decimals, e.g. "1.23456": the dot is at 1 with five digits after it,
                // so Substring(0, 6) keeps "1.2345".
                if (Text.Length - index - 1 > 4)
                {
                    Text = Text.Substring(0, index + 5);
                    CaretIndex = Text.Length;
                }
            }
            // NE formateaza partial
        }

        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            FormatText();
        }

        public void FormatText()
        {
            if (string.IsNullOrWhiteSpace(Text))
            {
                Text = string.Empty;
                return;
            }
            if (decimal.TryParse(Text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal decimalValue))
            {
                // E.g. "12.5" becomes "12.5000"; text that does not parse is left unchanged.
                Text = decimalValue.ToString("0.0000", CultureInfo.InvariantCulture);
                CaretIndex = Text.Length;
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Spaces are stopped at key level, before any text input is raised.
            if (e.Key == Key.Space)
                e.Handled = true;
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }
            // The candidate is checked with whitespace trimmed and commas as dots, matching what
            // typing allows.
            string pasteText = (e.DataObject.GetData(DataFormats.Text) as string ?? string.Empty).Trim().Replace(",", ".");
            string newText = (Text ?? string.Empty).Remove(SelectionStart, SelectionLength).Insert(SelectionStart, pasteText);
            if (!_regex.IsMatch(newText))
                e.CancelCommand();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            PreviewTextInput -= OnPreviewTextInput;
            TextChanged -= OnTextChanged;
            LostFocus -= OnLostFocus;
            PreviewKeyDown -= OnPreviewKeyDown;
            DataObject.RemovePastingHandler(this, OnPaste);
            Unloaded -= OnUnloaded;
        }
    }
}
