/*
 * Shows a window listing the users linked to a campaign's client, where each user can be granted
 * or revoked a permission for that campaign. After construction, callers must await Initialize
 * before any interaction, because the campaign field stays null until then and later code
 * dereferences it without checks. LoadUsers resolves the client's user links to users, removes
 * duplicates, sorts by name and adds one row per user, marked by whether a permission already
 * exists. Each row's toggle click deletes or creates the permission, and the row changes state
 * only when that call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CampaignEditor.Controllers;
using CampaignEditor.DTOs.UserDTO;
using CampaignEditor.Repositories;
using Database.DTOs.CampaignDTO;
using Database.Repositories;
using CampaignEditor.UserControls;

namespace CampaignEditor
{
    public partial class CampaignSpecialPermissions : Window
    {
        private readonly CampaignEditor.Controllers.UserController _userController;
        private readonly UserClientsController _userClientsController;
        private readonly UsrCmpPermissionsController _usrCmpPermissionsController;
        /// <summary>
        /// Null until Initialize assigns it.
        /// </summary>
        private CampaignDTO? _campaign;

        public CampaignSpecialPermissions(
            IUserRepository userRepository,
            IUserClientsRepository userClientsRepository,
            IUsrCmpPermissionsRepository usrCmpPermissionsRepository)
        {
            InitializeComponent();

            _userController = new CampaignEditor.Controllers.UserController(userRepository);
            _userClientsController = new UserClientsController(userClientsRepository);
            _usrCmpPermissionsController = new UsrCmpPermissionsController(usrCmpPermissionsRepository);
        }

        public async Task Initialize(CampaignDTO campaign)
        {
            _campaign = campaign;
            lblTitle.Content = $"Special Permissions for {_campaign.cmpname.Trim()}";

            await LoadUsers();
        }

        private async Task LoadUsers()
        {
            // Cleared first so that calling this again rebuilds the list instead of appending
            // duplicate rows.
            spUsers.Children.Clear();

            var clientUsers = await _userClientsController.GetAllUserClientsByClientId(_campaign!.clid);

            var users = new List<UserDTO>();
            // Users are fetched one at a time, one awaited call per link, and links whose user
            // lookup returns null are skipped.
            foreach (var userClients in clientUsers.OrderBy(uc => uc.usrid))
            {
                var user = await _userController.GetUserById(userClients.usrid);
                if (user != null)
                {
                    users.Add(user);
                }
            }

            // A user linked to the client more than once appears once, so two links with usrid 5
            // give a single row.
            users = users
                .GroupBy(user => user.usrid)
                .Select(group => group.First())
                .OrderBy(user => user.usrname)
                .ToList();

            // All permissions are fetched and filtered here by campaign id, and the set gives each
            // row a quick membership check.
            var allowedUserIds = (await _usrCmpPermissionsController.GetAllUsrCmpPermissions())
                .Where(permission => permission.cmpid == _campaign.cmpid)
                .Select(permission => permission.usrid)
                .ToHashSet();

            foreach (var user in users)
            {
                var row = new CampaignSpecialPermissionItem();
                row.Initialize(user, allowedUserIds.Contains(user.usrid));
                row.ToggleClicked += Item_ToggleClicked;
                spUsers.Children.Add(row);
            }
        }

        /// <summary>
        /// Async void because it is an event handler, so exceptions are caught here rather than
        /// propagated to a caller.
        /// </summary>
        private async void Item_ToggleClicked(object? sender, EventArgs e)
        {
            if (sender is not CampaignSpecialPermissionItem item)
            {
                return;
            }

            // The state captured before the call picks delete or create and gives the new state to
            // apply afterwards.
            var wasAllowed = item.IsAllowed;
            // Disabled so a repeat click cannot start a second request while this one is pending.
            item.IsEnabled = false;

            try
            {
                var success = wasAllowed
                    ? await _usrCmpPermissionsController.DeleteUsrCmpPermission(item.User!.usrid, _campaign!.cmpid)
                    : await _usrCmpPermissionsController.CreateUsrCmpPermission(
                        new Database.DTOs.UsrCmpPermissionsDTO.UsrCmpPermissionsDTO(item.User!.usrid, _campaign!.cmpid));

                // On a failed save the row keeps its previous state.
                if (!success)
                {
                    MessageBox.Show("Permission change was not saved.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                item.SetAllowed(!wasAllowed);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error while changing special permission.\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, including the early return and exceptions, so the row never
                // stays disabled.
                item.IsEnabled = true;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
