/*
 * A WPF dialog collects an original and a replacement string of spot codes, limiting both text
 * boxes to characters in a caller-supplied set. Typed characters are uppercased and inserted by
 * hand, while a paste is cancelled unless every character is allowed. Initialize must run before
 * any input, since both filters read the set. Callers read OriginalSpotcodes and NewSpotcodes
 * after the dialog closes.
 */
using Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor
{
    /// <summary>
    /// Interaction logic for ReplaceSpots.xaml
    /// </summary>
    public partial class ReplaceSpots : Window
    {
        private string _originalSpotocdes = string.Empty;
        public string OriginalSpotcodes => _originalSpotocdes;

        private string _newSpotcodes = string.Empty;
        public string NewSpotcodes => _newSpotcodes;

        private HashSet<char> _allowedSpotcodes;

        public ReplaceSpots()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps the caller's set by reference; until this runs, input handlers hit a null set.
        /// </summary>
        public void Initialize(HashSet<char> allowedSpotcodes)
        {
            _allowedSpotcodes = allowedSpotcodes;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Paste filtering is attached to both boxes on load and detached on unload.
            DataObject.AddPastingHandler(tbOriginal, OnPaste);
            DataObject.AddPastingHandler(tbNew, OnPaste);
        }



        private void tb_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text))
                return;
            char c = char.ToUpper(e.Text[0]);

            if (char.IsWhiteSpace(c))
            {
                e.Handled = true;
                return;
            }
            if (!_allowedSpotcodes.Contains(c))
            {
                e.Handled = true;
                return;
            }

            // Suppressing WPF's own insertion lets the uppercased character go in instead of the
            // typed one.
            e.Handled = true; //we are manually implementing the text input

            if (!(sender is TextBox tb))
                return;

            // Selected text is replaced, so it frees room: with MaxLength 3 and text "ABC", no
            // selection gives 3-0+1=4 and is rejected, one selected character gives 3-1+1=3 and is
            // accepted.
            int caret = tb.CaretIndex;
            int selectionLength = tb.SelectionLength;

            //fallback if maxlength has failed
            if (tb.MaxLength > 0 && tb.Text.Length - selectionLength + 1 > tb.MaxLength)
            {
                e.Handled = true;
                return;
            }

            e.Handled = true;

            tb.Text = tb.Text.Remove(caret, selectionLength).Insert(caret, c.ToString());
            tb.CaretIndex = caret + 1;
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(System.Windows.DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            string pasteText = (string)e.DataObject.GetData(System.Windows.DataFormats.Text);

            if (string.IsNullOrWhiteSpace(pasteText))
            {
                e.CancelCommand();
                return;
            }

            pasteText = pasteText.ToUpper();

            // Catches inner whitespace that the all-whitespace check above lets through.
            if (pasteText.Any(c => char.IsWhiteSpace(c) || !_allowedSpotcodes.Contains(c)))
            {
                e.CancelCommand();
                return;
            }
        }



        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var original = tbOriginal.Text.Trim();
            var newText = tbNew.Text.Trim();

            // With an empty original both properties stay empty, while an empty new text is still
            // accepted.
            if (original.Count() > 0)
            {
                _originalSpotocdes = original;
                _newSpotcodes = newText;
            }

            Close();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            DataObject.RemovePastingHandler(tbOriginal, OnPaste);
            DataObject.RemovePastingHandler(tbNew, OnPaste);
        }
    }
}
