/*
 * A WPF text box for a decimal coefficient below 10 000 with up to five integer digits and eight
 * decimals. The preview handler blocks keystrokes that would break that shape. OnTextChanged turns
 * commas into dots, cuts extra decimals and rejects unparsable or too-large text by restoring the
 * last value committed through FormatText, or by clearing the box if none was.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;

namespace CampaignEditor.Shared
{
    public class CoefficientTextBox : TextBox
    {
        /// <summary>
        /// Minus one marks that FormatText has not yet committed a value.
        /// </summary>
        private decimal oldValue = decimal.MinusOne;
        /// <summary>
        /// Matched against the text as it would be after the keystroke; an empty string or a lone
        /// dot also passes.
        /// </summary>
        private static readonly Regex _regex = new Regex(@"^\d{0,5}(\.\d{0,8})?$"); // Regular expression to validate input
        private decimal defaultCoefficient = decimal.One;

        public CoefficientTextBox()
        {
            // Five digits, a dot and eight decimals make 14 characters.
            this.MaxLength = 14;
            this.PreviewTextInput += OnPreviewTextInput;
            this.Unloaded += OnUnloaded;
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!Char.IsDigit(e.Text, 0) && e.Text != "." && e.Text != ",")
            {
                e.Handled = true;
                return;
            }

            string input = e.Text == "," ? "." : e.Text;
            // Applies the keystroke to the current selection the way the box would, so typing 5 at
            // the end of 123.4 tests 123.45.
            string newText = this.Text.Remove(this.SelectionStart, this.SelectionLength).Insert(this.SelectionStart, input).Trim();

            if (!_regex.IsMatch(newText))
            {
                e.Handled = true;
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);

            decimal newValue;
            if (Text.Contains(","))
            {
                var savedIndex = this.CaretIndex;
                Text = Text.Replace(',', '.');
                this.CaretIndex = savedIndex;
            }

            if (Text.Contains("."))
            {
                int indexOfDot = Text.IndexOf(".");
                // Assigned text can carry more decimals than typing allows: 1.123456789 is cut to
                // 1.12345678.
                if (Text.Length - indexOfDot - 1 > 8)
                {
                    Text = Text.Substring(0, indexOfDot + 9);
                    this.CaretIndex = Text.Length;
                }
            }
            

            if (Text.Length <= 0)
                return;

            // On failure newValue is zero, so the size check below does not also show a message.
            if (!decimal.TryParse(Text, NumberStyles.Number, CultureInfo.InvariantCulture, out newValue))
            {
                MessageBox.Show("Invalid input");
                Text = oldValue == decimal.MinusOne ? string.Empty : oldValue.ToString("##0.0#######", CultureInfo.InvariantCulture);
            }

            if (newValue >= 10000)
            {
                MessageBox.Show("Coefficient must be less than 10 000");
                Text = oldValue == decimal.MinusOne ? string.Empty : oldValue.ToString("##0.0#######", CultureInfo.InvariantCulture);
            }
        }

        public void FormatText()
        {
            decimal value;
            if (decimal.TryParse(Text, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            {
                Text = value.ToString("##0.0#######", CultureInfo.InvariantCulture);
                this.CaretIndex = this.Text.Length;
                oldValue = value;
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        protected override void OnGotMouseCapture(MouseEventArgs e)
        {
            base.OnGotMouseCapture(e);
            // Selecting everything when the mouse is captured lets a click followed by typing
            // replace the whole value.
            this.SelectAll();
        }


        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            this.PreviewTextInput -= OnPreviewTextInput;
            this.Unloaded -= OnUnloaded;
        }
    }

}
