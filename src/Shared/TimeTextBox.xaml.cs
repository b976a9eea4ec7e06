/*
 * A user control for entering a time, normalised through TimeFormat and validated against a
 * broadcast range chosen by the Tv flag. Typing clears the error flag. Leaving the box trims,
 * normalises and validates the text, sets HasTimeError, and writes the normalised form back only
 * when it is valid. SetInitialValue loads a value and resets Modified, which any later focus loss
 * sets again. The comparison operators order boxes by the ordinal order of their normalised text.
 */
using CampaignEditor.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CampaignEditor.Shared
{
    /// <summary>
    /// Logica de interactiune pentru TimeTextBox.xaml
    /// </summary>
    public partial class TimeTextBox : UserControl
    {
        public static readonly DependencyProperty HasTimeErrorProperty =
            DependencyProperty.Register("HasTimeError", typeof(bool), typeof(TimeTextBox),
                new PropertyMetadata(false));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TimeTextBox),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.Journal));

        /// <summary>
        /// Set on every focus loss, even when the text did not change.
        /// </summary>
        public bool Modified { get; set; }
        public bool HasTimeError
        {
            get { return (bool)GetValue(HasTimeErrorProperty); }
            set { SetValue(HasTimeErrorProperty, value); }
        }

        public bool Tv
        {
            get => _tv;
            set
            {
                _tv = value;
                // InnerTextBox is null until InitializeComponent has run, so the tooltip and error
                // state are only set once it exists.
                if (InnerTextBox != null)
                {
                    InnerTextBox.ToolTip = $"Allowed range: {TimeFormat.BroadcastStartTime(value)}–{TimeFormat.BroadcastEndTime(value)}.";
                    HasTimeError = !TimeFormat.IsValidTimeFormat(Text, value);
                }
            }
        }
        private bool _tv = true;

        public TimeTextBox()
        {
            InitializeComponent();
            // _tv already starts true; this assignment runs the setter so the tooltip and error
            // flag are set up.
            Tv = true;
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public void SetInitialValue(string time)
        {
            var trimmed = time?.Trim() ?? "";
            try
            {
                // SetCurrentValue changes the value without replacing a binding on Text; if
                // normalising throws ArgumentException, the trimmed input is kept and marked as an
                // error.
                SetCurrentValue(TextProperty, TimeFormat.ReturnGoodTimeFormat(trimmed));
                HasTimeError = !TimeFormat.IsValidTimeFormat(Text, Tv);
            }
            catch (ArgumentException)
            {
                SetCurrentValue(TextProperty, trimmed);
                HasTimeError = true;
            }
            // Loading a value does not count as a user edit.
            Modified = false;
        }

        public bool IsEmpty()
        {
            return Text.Length == 0;
        }

        public bool IsValid()
        {
            // Checks the text as stored, without normalising it first.
            return TimeFormat.IsValidTimeFormat(Text, Tv);
        }

        /// <summary>
        /// Can throw ArgumentException when the text cannot be normalised.
        /// </summary>
        public string GetTimeRepresentative()
        {
            return TimeFormat.ReturnGoodTimeFormat(Text);
        }

        private void InnerTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null)
                return;

            var text = textBox.Text.Trim();
            Modified = true;

            if (text.Length == 0)
            {
                HasTimeError = false;
                SetCurrentValue(TextProperty, string.Empty);
                return;
            }

            try
            {
                var formattedTime = TimeFormat.ReturnGoodTimeFormat(text);
                // An out-of-range time keeps the typed text in the box and only flags the error.
                if (!TimeFormat.IsValidTimeFormat(formattedTime, Tv)) { HasTimeError = true; return; }
                HasTimeError = false;
                SetCurrentValue(TextProperty, formattedTime);
            }
            catch (ArgumentException)
            {
                HasTimeError = true;
            }
        }

        private void InnerTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The error clears on any edit and is recomputed on the next focus loss.
            HasTimeError = false;
        }

        private void InnerTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var c = e.Text[0];
            // Digits plus dot, comma, semicolon and colon get through; only the first character of
            // the input is checked.
            if (char.IsDigit(c) || c == '.' || c == ',' || c == ';' || c == ':')
                e.Handled = false;
            else
                e.Handled = true;
        }

        private void InnerTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            InnerTextBox.SelectAll();
        }

        public static bool operator >(TimeTextBox t1, TimeTextBox t2)
        {
            // Comparing with a null box returns false for every operator except !=, which returns true.
            if (t1 is null || t2 is null)
                return false;

            // Ordinal comparison of the normalised strings; an ArgumentException from
            // ReturnGoodTimeFormat is not caught here.
            return string.Compare(
                TimeFormat.ReturnGoodTimeFormat(t1.Text),
                TimeFormat.ReturnGoodTimeFormat(t2.Text),
                StringComparison.Ordinal) > 0;
        }

        public static bool operator <(TimeTextBox t1, TimeTextBox t2)
        {
            // The is null test bypasses the overloaded == defined below, which would otherwise be
            // called recursively.
            if (t1 is null || t2 is null)
                return false;

            return string.Compare(
                TimeFormat.ReturnGoodTimeFormat(t1.Text),
                TimeFormat.ReturnGoodTimeFormat(t2.Text),
                StringComparison.Ordinal) < 0;
        }

        /// <summary>
        /// Boxes whose different texts normalise to the same string compare equal.
        /// </summary>
        public static bool operator ==(TimeTextBox t1, TimeTextBox t2)
        {
            if (t1 is null || t2 is null)
                return false;

            return string.Compare(
                TimeFormat.ReturnGoodTimeFormat(t1.Text),
                TimeFormat.ReturnGoodTimeFormat(t2.Text),
                StringComparison.Ordinal) == 0;
        }

        public static bool operator !=(TimeTextBox t1, TimeTextBox t2)
        {
            if (t1 is null || t2 is null)
                return true;

            return string.Compare(
                TimeFormat.ReturnGoodTimeFormat(t1.Text),
                TimeFormat.ReturnGoodTimeFormat(t2.Text),
                StringComparison.Ordinal) != 0;
        }
    }
}
