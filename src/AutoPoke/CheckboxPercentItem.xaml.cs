/*
 * A list row that pairs a checkbox and label with an editable percentage text box for one object.
 * Initialize must run first to store the object, show its ToString text and set the starting
 * percentage. GetPercentage returns the last value that parsed, not the raw text. Checking or
 * unchecking recolors the label and toggles the text box, but only once the control has loaded.
 * The Down key jumps to the next row's percentage box in the enclosing ListView by walking the
 * visual tree up, then down.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CampaignEditor.AutoPoke;

/// <summary>
/// Interaction logic for CheckboxPercentItem.xaml
/// </summary>
public partial class CheckboxPercentItem : UserControl
{
    private object objectToShow;
    /// <summary>
    /// Last accepted percentage, restored into the text box when input fails to parse.
    /// </summary>
    private decimal lastValue = 1;
    /// <summary>
    /// Stays false until Loaded fires, so check-state changes raised during setup leave the label
    /// color and text box alone.
    /// </summary>
    private bool loadedVisuals = false;

    public CheckboxPercentItem()
    {
        InitializeComponent();
    }

    public void Initialize(object objectToShow, decimal percentage)
    {
        this.objectToShow = objectToShow;
        label.Content = objectToShow.ToString();
        SetPercentage(percentage);
    }

    public object GetObject()
    {
        return objectToShow;
    }

    public void SetChecked(bool value)
    {
        checkBox.IsChecked = value;
    }

    public bool IsChecked()
    {
        return checkBox.IsChecked.GetValueOrDefault();
    }

    public decimal GetPercentage()
    {
        return lastValue;
    }

    public void SetPercentage(decimal percentage)
    {
        lastValue = percentage;
        // The "F" format uses the culture's default decimal digits, e.g. 12.5 shows as 12.50 where
        // that default is two.
        textBox.Text = percentage.ToString("F");
    }

    public void SetEnabled(bool isEnabled)
    {
        // Hidden rather than Collapsed keeps the box's layout space, so rows stay aligned.
        textBox.Visibility = isEnabled ? Visibility.Visible : Visibility.Hidden;
    }

    private void textBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Any parseable decimal is accepted, including negatives or values above 100; only a
        // successful parse updates lastValue.
        if (!decimal.TryParse(textBox.Text, out var value))
        {
            MessageBox.Show("Enter valid percentage value", "Error", MessageBoxButton.OK);
            textBox.Text = lastValue.ToString("F");
            return;
        }
        lastValue = value;
    }

    private void textBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // With pasting cancelled, text reaches the box only by typing.
        e.CancelCommand();
    }

    private void label_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking the label toggles the checkbox, which then raises Checked or Unchecked.
        bool newState = !checkBox.IsChecked.Value;
        SetChecked(newState);
    }

    private void textBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            // Marked handled before the lookups, so Down never falls through to default handling
            // even when no next row is found.
            e.Handled = true;
            var parent = FindParent<ListView>(this);
            if (parent == null) return;
            // IndexOf finds this control only when the ListView's items are the controls
            // themselves; -1 or the last row ends here.
            int curIndex = parent.Items.IndexOf(this);
            if (curIndex == -1 || curIndex == parent.Items.Count - 1) return;
            // ContainerFromIndex gives null for a row whose container has not been generated.
            var nextItem = parent.ItemContainerGenerator.ContainerFromIndex(curIndex + 1) as ListViewItem;
            if (nextItem == null) return;
            var nextItemPercentage = FindVisualChild<CheckboxPercentItem>(nextItem);
            if (nextItemPercentage == null) return;
            nextItemPercentage.textBox.Focus();
            nextItemPercentage.textBox.SelectAll();
        }
    }

    /// <summary>
    /// Starts at the immediate parent and climbs until a T is found, returning null at the root.
    /// </summary>
    private static T FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parentObject = VisualTreeHelper.GetParent(child);

        while (parentObject != null)
        {
            if (parentObject is T)
                return (T)parentObject;

            // Recurse up the tree.
            parentObject = VisualTreeHelper.GetParent(parentObject);
        }

        return default(T);
    }

    /// <summary>
    /// Depth-first: each child is tested, then its whole subtree, before the next sibling, so the
    /// first match in that order wins.
    /// </summary>
    private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Search immediate children
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T)
                return (T)child;

            var childOfChild = FindVisualChild<T>(child);
            if (childOfChild != null)
                return childOfChild;
        }
        return default(T);
    }

    private void checkBox_Checked(object sender, RoutedEventArgs e)
    {
        if (!loadedVisuals) return;
        label.Foreground = Brushes.Black;
        textBox.IsEnabled = true;
    }

    private void checkBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (!loadedVisuals) return;
        label.Foreground = Brushes.Gray;
        textBox.IsEnabled = false;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        loadedVisuals = true;
    }
}
