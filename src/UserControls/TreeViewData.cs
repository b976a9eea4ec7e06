/*
 * Holds the workspace clients for a tree view together with the user level, read from
 * MainWindow.user when the object is created.
 */
using CampaignEditor.DTOs.UserDTO;
using Database.Entities;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using CampaignEditor.Workspace;

namespace CampaignEditor.UserControls
{
    public class TreeViewData
    {
        public ObservableCollection<WorkspaceClient> collection;
        public int UserLevel { get; set; } = MainWindow.user.usrlevel;
    }
}
