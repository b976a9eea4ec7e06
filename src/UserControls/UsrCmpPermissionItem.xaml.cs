using System;
using System.Windows;
using System.Windows.Controls;

using Database.Entities;

namespace CampaignEditor.UserControls
{
    /// <summary>
    /// Interaction logic for UsrCmpPermissionItem.xaml
    /// </summary>
    public partial class UsrCmpPermissionItem : UserControl
    {
        public UsrCmpPermissions Permission { get; private set; }

        public UsrCmpPermissionItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialize user control with user campaign permission
        /// </summary>
        /// <param name="permission">user campaign permission to apply to this user control display</param>
        public void Initialize(UsrCmpPermissions permission)
        {
            this.Permission = permission;
            // update UI
            lblUsername.Content = permission.usrname.Trim();
            // Both names must be non-null, since Trim is called on each.
            lblCampaign.Content = permission.cmpname.Trim();
        }

        public event EventHandler DeleteClicked;

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Sender is this item, so the handler reads Permission to find the entry; with no
            // subscriber the click does nothing.
            DeleteClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
