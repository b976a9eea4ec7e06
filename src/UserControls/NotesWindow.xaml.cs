/*
 * Dialog that edits a note and reports whether it changed: Initialize loads the trimmed entry
 * text, and saving closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.UserControls
{
    /// <summary>
    /// Interaction logic for NotesWindow.xaml
    /// </summary>
    public partial class NotesWindow : Window
    {
        string _textOnEntry = string.Empty;
        string _text = string.Empty;
        bool _isSaved;

        public bool IsSaved
        {
            get => _isSaved;
        }
        public string Text
        {
            get => _text;
        }

        public NotesWindow()
        {
            InitializeComponent();
        }

        public void Initialize(string entryText)
        {
            _textOnEntry = entryText.Trim();
            tbNotes.Text = _textOnEntry;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string newText = tbNotes.Text.Trim();

            // IsSaved and Text are set only when the trimmed text differs from the entry text;
            // otherwise, after closing, Text stays empty and IsSaved stays false.
            if (String.Compare(newText, _textOnEntry) != 0)
            {
                _isSaved = true;
                _text = newText;
            }

            this.Close();
        }
    }
}
