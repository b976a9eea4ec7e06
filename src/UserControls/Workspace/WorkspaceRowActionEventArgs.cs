using System.Windows;

namespace CampaignEditor.UserControls.Workspace;

/// <summary>Carries the dispatched action and the selected campaign or client row.</summary>
public sealed class WorkspaceRowActionEventArgs : RoutedEventArgs
{
    /// <summary>Action identifier handled by the owning page.</summary>
    public string Action { get; }

    /// <summary>Selected campaign or client row.</summary>
    public object Row { get; }

    /// <summary>Creates an action event payload.</summary>
    public WorkspaceRowActionEventArgs(string action, object row)
        : base(WorkspaceRowActions.ActionEvent)
    {
        // Row is the DataContext captured when the bubble opened or the double-click fired, either
        // a client or a campaign.
        Action = action;
        Row = row;
    }
}
