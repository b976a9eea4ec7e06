using CampaignEditor.Controllers;
using CampaignEditor.DTOs.UserDTO;
using CampaignEditor.Repositories;
using Database.DTOs.ClientDTO;
using Database.DTOs.UserClients;
using Database.Repositories;
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.Main_Dialogs
{
    /// <summary>
    /// Every user with his access level for one client. The workspace enables lbUsers only for
    /// those who may change the levels; a change is saved at once.
    /// </summary>
    public partial class UsersOfClient : Window
    {
        // The combo index is the level + 1; index 0 means the user is no member of the client.
        private static readonly string[] LevelNames = { "No access", "Administrator", "Read and write", "Read only" };

        private readonly UserController _userController;
        private readonly UserClientsController _userClientsController;
        private ClientDTO _client = new ClientDTO();

        public UsersOfClient(IUserRepository userRepository, IUserClientsRepository userClientsRepository)
        {
            InitializeComponent();
            _userController = new UserController(userRepository);
            _userClientsController = new UserClientsController(userClientsRepository);
        }

        public async Task Initialize(ClientDTO client)
        {
            _client = client;
            lblTitle.Content = $"Users of {client.clname.Trim()}";
            lbUsers.Items.Clear();

            // Levels other than 0 and 1 count as read only, as in the workspace.
            var levels = (await _userClientsController.GetAllUserClientsByClientId(client.clid))
                .ToDictionary(membership => membership.usrid, membership => membership.usrlevel is 0 or 1 ? membership.usrlevel : 2);

            foreach (var user in (await _userController.GetAllUsers()).OrderBy(u => u.usrname.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                var level = new ComboBox { ItemsSource = LevelNames, Width = 130, Tag = user };
                level.SelectedIndex = levels.TryGetValue(user.usrid, out var value) ? value + 1 : 0;
                level.SelectionChanged += Level_SelectionChanged;
                var row = new DockPanel();
                DockPanel.SetDock(level, Dock.Right);
                row.Children.Add(level);
                row.Children.Add(new TextBlock { Text = user.usrname.Trim(), VerticalAlignment = VerticalAlignment.Center });
                lbUsers.Items.Add(row);
            }
        }

        /// <summary>
        /// The user's membership is replaced by one with the chosen level, or removed for "No access".
        /// </summary>
        private async void Level_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox { Tag: UserDTO user } level)
                return;

            level.IsEnabled = false;
            try
            {
                // Delete reports false when the user had no row for the client, which is fine.
                await _userClientsController.DeleteUserClients(_client.clid, user.usrid);
                if (level.SelectedIndex > 0 && !await _userClientsController.CreateUserClients(
                        new UserClientsDTO { usrid = user.usrid, cliid = _client.clid, usrlevel = level.SelectedIndex - 1 }))
                    MessageBox.Show("The access level was not saved.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The access level was not saved.\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                level.IsEnabled = true;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
