using Database.DTOs.CampaignDTO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CampaignEditor.Workspace;

namespace CampaignEditor.UserControls.Workspace;

/// <summary>Campaign row with Open and local WrapPanel feature access.</summary>
public partial class CampaignRowControl : UserControl
{
    /// <summary>Creates the reusable WPF view.</summary>
    public CampaignRowControl()
    {
        InitializeComponent();

        // A replaced or unloaded row closes its action bubble.
        DataContextChanged += (_, _) => CloseActionBubble();
        Unloaded += (_, _) => CloseActionBubble();
    }

    private void Options_Click(object sender, RoutedEventArgs e)
    {
        // Handled keeps the Options click from reaching ancestor Click handlers.
        e.Handled = true;
        WorkspaceRowActions.ToggleBubble(this, ActionBubble, ActionButtons);
    }

    /// <summary>Opens the campaign on a left double-click outside buttons and the action bubble.</summary>
    protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.ChangedButton != MouseButton.Left ||
            e.OriginalSource is not DependencyObject source)
            return;

        // A double-click on any button, including the generated action buttons, must not open the
        // campaign.
        if (WorkspaceRowActions.FindAncestor<ButtonBase>(source) is not null)
            return;

        // Covers the bubble's padding and the gaps between buttons, which the button check misses.
        if (ActionBubble.IsMouseOver)
            return;

        if (DataContext is not WorkspaceCampaign campaign)
            return;

        e.Handled = true;
        WorkspaceRowActions.Raise(this, "Open", campaign);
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
