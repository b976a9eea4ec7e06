/*
 * Lets campaign and client rows select their tree item, build a per-row bubble of action buttons,
 * and report a chosen action as one bubbling routed event that carries an action name and the row.
 * ToggleBubble reads the row's DataContext and fills the panel with buttons whose enabled state
 * follows access levels. Each button's click collapses the bubble and calls Raise, which selects
 * the owning TreeViewItem before raising the event from the row. The bubble's Visibility is the
 * only state it keeps, and the next toggle of a visible bubble closes and empties it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CampaignEditor.Workspace;

namespace CampaignEditor.UserControls.Workspace;

/// <summary>Local routed-action mechanics shared by campaign and client rows.</summary>
public static class WorkspaceRowActions
{
    /// <summary>Bubbling event raised for row actions.</summary>
    public static readonly RoutedEvent ActionEvent = EventManager.RegisterRoutedEvent(
        "WorkspaceRowAction",
        RoutingStrategy.Bubble,
        typeof(EventHandler<WorkspaceRowActionEventArgs>),
        typeof(WorkspaceRowActions));

    /// <summary>Finds the nearest ancestor of a given type in the WPF visual tree.</summary>
    public static T? FindAncestor<T>(DependencyObject element) where T : DependencyObject
    {
        // Tests the starting element itself before walking up with VisualTreeHelper.GetParent, and
        // returns null once the root is passed without a match.
        while (element is not null)
        {
            if (element is T typed)
                return typed;
            element = VisualTreeHelper.GetParent(element);
        }
        return null;
    }

    /// <summary>Selects the nearest owning tree item before exposing context actions.</summary>
    public static void SelectRow(FrameworkElement source)
    {
        // Selecting the TreeViewItem first keeps the tree's selection on the row an action
        // targets; a row with no TreeViewItem ancestor is left unchanged.
        if (FindAncestor<TreeViewItem>(source) is { } item)
            item.IsSelected = true;
    }

    /// <summary>Raises an action for the current selected row.</summary>
    public static void Raise(FrameworkElement source, string action, object row)
    {
        SelectRow(source);
        source.RaiseEvent(new WorkspaceRowActionEventArgs(action, row));
    }

    /// <summary>Toggles a bubble local to one list row without using a global popup coordinate calculation.</summary>
    public static void ToggleBubble(FrameworkElement source, Border bubble, Panel buttons)
    {
        if (bubble.Visibility == Visibility.Visible)
        {
            bubble.Visibility = Visibility.Collapsed;
            buttons.Children.Clear();
            return;
        }

        // A row bound to anything other than a client or a campaign gets no bubble, which stays
        // collapsed.
        object? row = source.DataContext;
        if (row is not (WorkspaceClient or WorkspaceCampaign))
            return;

        SelectRow(source);
        // Clearing before adding stops buttons from an earlier opening from piling up.
        buttons.Children.Clear();
        void Add(string label, string action, string styleKey, bool enabled = true, string? explanation = null)
        {
            Button button = new()
            {
                Content = label,
                IsEnabled = enabled,
                Margin = new Thickness(0, 0, 8, 6),
                Padding = new Thickness(12, 7, 12, 7),
                MinHeight = 34
            };
            // If the style key is not found, the button keeps its default style and no error is
            // raised.
            if (source.TryFindResource(styleKey) is Style registered)
                button.Style = registered;
            if (!string.IsNullOrWhiteSpace(explanation))
            {
                button.ToolTip = explanation;
                // Tooltips must be allowed on disabled buttons, or a disabled button could not
                // show why it is disabled.
                ToolTipService.SetShowOnDisabled(button, true);
            }

            button.Click += (_, e) =>
            {
                e.Handled = true;
                bubble.Visibility = Visibility.Collapsed;
                // The row captured when the bubble was built is compared by reference with the
                // current DataContext, so a click after the control has been rebound raises
                // nothing for the old row.
                if (!ReferenceEquals(source.DataContext, row))
                    return;
                Raise(source, action, row);
            };
            buttons.Children.Add(button);
        }

        if (row is WorkspaceClient client)
        {
            // A lower AccessLevel grants more: at 0 all four client actions are enabled, at 1 New
            // campaign is enabled but Rename and Delete are not, and at 2 or more only Users of
            // client is enabled.
            bool canHost = client.AccessLevel <= 1;
            bool manage = client.AccessLevel == 0;
            Add("Users of client", "ClientUsers", "AbacusVioletButtonStyle");
            Add("New campaign", "NewCampaign", "AbacusGreenButtonStyle", canHost);
            Add("Rename client", "RenameClient", "AbacusBlueButtonStyle", manage);
            Add("Delete client", "DeleteClient", "AbacusRedButtonStyle", manage, "Only a client without campaigns can be deleted.");
        }
        else if (row is WorkspaceCampaign campaign)
        {
            // Campaign edits follow the owning client's level, 0 or 1, and Delete campaign also
            // needs CanDeleteByDate.
            bool manage = campaign.Client.AccessLevel <= 1;
            Add("Open campaign", "Open", "AbacusBlueButtonStyle");
            Add("Rename", "RenameCampaign", "AbacusVioletButtonStyle", manage);
            Add("Duplicate", "Duplicate", "AbacusTealButtonStyle", manage);
            Add("Duplicate with forecast", "DuplicateForecast", "AbacusTealButtonStyle", manage);
            Add(campaign.Campaign.active ? "Unmark active" : "Mark active", "ToggleActive", "AbacusYellowButtonStyle", manage);
            // Both special-permission buttons are added only for a negative usrlevel, and they are
            // then always enabled.
            if (MainWindow.user.usrlevel < 0)
            {
                Add("Allow special permissions", "CampaignPermissions", "AbacusVioletButtonStyle");
                Add("All special permissions", "SpecialPermissions", "AbacusVioletButtonStyle");
            }
            // The label and the action name both switch on cancelled, so this one button either
            // restores or cancels.
            Add(campaign.Campaign.cancelled ? "Restore campaign" : "Cancel campaign", campaign.Campaign.cancelled ? "RestoreCampaign" : "CancelCampaign", "AbacusYellowButtonStyle", manage, "Cancelled campaigns remain stored and are hidden unless Show cancelled is enabled.");
            Add("Delete campaign", "DeleteCampaign", "AbacusRedButtonStyle", manage && campaign.CanDeleteByDate, "Only campaigns starting after today can be deleted.");
        }

        bubble.Visibility = Visibility.Visible;
    }
}
