using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using CampaignEditor.Workspace;

namespace CampaignEditor.UserControls.Workspace;

/// <summary>Client row re-expression with expander and local WrapPanel feature access.</summary>
public partial class ClientRowControl : UserControl
{
    /// <summary>Creates the reusable WPF view.</summary>
    public ClientRowControl()
    {
        InitializeComponent();

        // A replaced or unloaded row closes its action bubble.
        DataContextChanged += (_, _) => CloseActionBubble();
        Unloaded += (_, _) => CloseActionBubble();
    }

    private void Expand_Click(object sender, RoutedEventArgs e)
    {
        // Selects the owning tree item so the client becomes the current selection; Handled stops
        // the click bubbling further.
        WorkspaceRowActions.SelectRow(this);
        e.Handled = true;
    }

    private void Options_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        WorkspaceRowActions.ToggleBubble(this, ActionBubble, ActionButtons);
    }

    private void CloseActionBubble()
    {
        if (ActionBubble is null || ActionButtons is null)
            return;

        ActionBubble.Visibility = Visibility.Collapsed;
        // Clearing drops buttons whose handlers still hold the previous row.
        ActionButtons.Children.Clear();
    }
}
