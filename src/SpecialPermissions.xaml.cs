/*
 * Lists user-campaign permissions as row controls sorted by user name, then campaign name, and
 * lets each row delete its permission. The repository is wrapped in a controller at construction,
 * and Initialize must be awaited afterwards to fill the stack panel. Every row's DeleteClicked
 * event goes to one handler, which asks the controller to delete by user and campaign id and
 * removes the row only on success.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CampaignEditor.Controllers;
using CampaignEditor.UserControls;
using Database.Repositories;

namespace CampaignEditor
{
    /// <summary>
    /// Interaction logic for SpecialPermissions.xaml
    /// </summary>
    public partial class SpecialPermissions : Window
    {
        private readonly UsrCmpPermissionsController _usrCmpPermissionsController;

        public SpecialPermissions(IUsrCmpPermissionsRepository usrCmpPermissionsRepository)
        {
            InitializeComponent();

            _usrCmpPermissionsController = new UsrCmpPermissionsController(usrCmpPermissionsRepository);
        }

        #region Public Methods
        public async Task Initialize()
        {
            await LoadPermissions();
        }
        #endregion

        #region Private Methods
        private async Task LoadPermissions()
        {
            // Clearing first lets a repeated load rebuild the list instead of adding duplicate
            // rows.
            spPermissions.Children.Clear();

            var permissions = await _usrCmpPermissionsController.GetAllUsrCmpPermissions();
            // Rows with the same usrname fall back to cmpname order.
            var orderedPermissions = permissions.OrderBy(permission => permission.usrname).ThenBy(permission => permission.cmpname).ToList();

            foreach (var permission in orderedPermissions)
            {
                var item = new UsrCmpPermissionItem();
                item.Initialize(permission);
                item.DeleteClicked += Item_DeleteClicked;

                spPermissions.Children.Add(item);
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Being async void, this handler catches its own exceptions so they do not escape to the
        /// UI dispatcher.
        /// </summary>
        private async void Item_DeleteClicked(object? sender, EventArgs e)
        {
            if (sender is not UsrCmpPermissionItem item)
                return;

            // Disabling the row blocks repeated clicks while the delete is pending.
            item.IsEnabled = false;
            try
            {
                if (!await _usrCmpPermissionsController.DeleteUsrCmpPermission(item.Permission.usrid, item.Permission.cmpid))
                {
                    // A false result leaves the row in place, and re-enabling it allows a retry.
                    MessageBox.Show("Permission was not deleted.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    item.IsEnabled = true;
                    return;
                }

                // Detaching the handler before removal drops the window's reference from the
                // discarded row.
                item.DeleteClicked -= Item_DeleteClicked;
                spPermissions.Children.Remove(item);
            }
            catch (Exception exc)
            {
                MessageBox.Show("Error while deleting special permission.\n" + exc.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                item.IsEnabled = true;
                return;
            }
        }


        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion
    }
}
