/*
 * A text box for whole numbers of up to three digits. Keystrokes other than digits are refused
 * before they reach the text. Any non-empty text that does not parse as an int shows a message and
 * resets to the stored previous value, or to empty when none is stored.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CampaignEditor.Shared
{
    public class IntegerTextBox : TextBox
    {
        private static readonly Regex _regex = new Regex(@"^\d+$");
        private int oldValue = -1;
        private int defaultValue = 1;

        public IntegerTextBox()
        {
            MaxLength = 3;
            PreviewTextInput += OnPreviewTextInput;
            Unloaded += OnUnloaded;
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!char.IsDigit(e.Text, 0))
            {
                e.Handled = true;
                return;
            }
            string input = e.Text;
            // Inserts at the caret without removing any selection.
            string newText = Text.Insert(CaretIndex, input).Trim();

            if (!_regex.IsMatch(newText))
                e.Handled = true;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (Text.Length <= 0)
                return;
            if (!int.TryParse(Text, out int n))
            {
                MessageBox.Show("Invalid input");
                // A value of -1 marks that no previous value is stored.
                Text = oldValue == -1 ? string.Empty : oldValue.ToString();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            PreviewTextInput -= OnPreviewTextInput;
            Unloaded -= OnUnloaded;
        }
    }
}
