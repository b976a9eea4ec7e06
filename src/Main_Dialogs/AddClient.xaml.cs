/*
 * Creates a client from the name entered, then adds the signed-in user to it as a member at level
 * 0. The dialog then closes with DialogResult true. A failure shows the error and enables Save
 * again so the user can retry.
 */
using CampaignEditor.Controllers;
using Database.DTOs.UserClients;
using Database.Repositories;
using System.Windows;

namespace CampaignEditor.Main_Dialogs
{
    /// <summary>
    /// Creates a client. The workspace shows a user who is not the main administrator only the
    /// clients he is a member of, so that user becomes the new client's administrator (level 0).
    /// </summary>
    public partial class AddClient : Window
    {
        private readonly ClientController _clientController;
        private readonly UserClientsController _userClientsController;

        public AddClient(IClientRepository clientRepository, IUserClientsRepository userClientsRepository)
        {
            InitializeComponent();
            _clientController = new ClientController(clientRepository);
            _userClientsController = new UserClientsController(userClientsRepository);
            tbName.Focus();
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var name = tbName.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("Enter the client name.", "New client", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnSave.IsEnabled = false;
            try
            {
                // CreateClient returns the new client's id, and the membership row needs that id,
                // so these two calls must run in this order.
                var clid = await _clientController.CreateClient(name);
                // Only a user level of 0 or above gets a membership row; a negative level creates
                // the client alone.
                if (MainWindow.user.usrlevel >= 0)
                    await _userClientsController.CreateUserClients(
                        new UserClientsDTO { usrid = MainWindow.user.usrid, cliid = clid, usrlevel = 0 });
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("The client was not saved.\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                btnSave.IsEnabled = true;
            }
        }
    }
}
