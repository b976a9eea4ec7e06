/*
 * A user control wrapping an inner text box that takes only digit keystrokes and selects all its
 * text on focus. It also keeps a separate Text dependency property: SetInitialValue writes both,
 * IsEmpty reads the property, and GetValue parses the inner box's text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CampaignEditor.Shared
{
    /// <summary>
    /// Interaction logic for IntTextBox.xaml
    /// </summary>
    public partial class IntTextBox : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(IntTextBox),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.Journal));

        public IntTextBox()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public event TextChangedEventHandler TextChanged
        {
            // Subscribers attach directly to the inner text box, so they see its edits, not
            // changes to the Text property.
            add { InnerTextBox.TextChanged += value; }
            remove { InnerTextBox.TextChanged -= value; }
        }

        public void SetInitialValue(int value)
        {
            InnerTextBox.Text = value.ToString();
            Text = value.ToString();
        }

        public bool IsEmpty()
        {
            // Returns true when Text has no content.
            return Text.Length == 0;
        }

        /// <summary>
        /// Returns 0 when the inner text is empty or does not parse, since int.TryParse leaves the
        /// output at 0 on failure; this parameterless overload sits beside
        /// DependencyObject.GetValue, which the Text getter still uses.
        /// </summary>
        public int GetValue()
        {
            int.TryParse(InnerTextBox.Text, out int value);
            return value;
        }

        private void InnerTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the first character of the input is checked.
            if (char.IsDigit(e.Text[0]))
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }
        }

        private void InnerTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            InnerTextBox.SelectAll();
        }
    }
}
