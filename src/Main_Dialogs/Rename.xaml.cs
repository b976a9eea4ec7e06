/*
 * Renames either a client or a campaign. RenameClient or RenameCampaign stores the target, clears
 * the other one and fills the name box. Save then updates through the matching controller and
 * closes with DialogResult true. Both Rename methods finish synchronously and return a completed
 * task.
 */
using CampaignEditor.Controllers;
using Database.DTOs.CampaignDTO;
using Database.DTOs.ClientDTO;
using Database.Repositories;
using System.Windows;

namespace CampaignEditor.Main_Dialogs
{
    /// <summary>
    /// Renames a client or a campaign, whichever was handed in last, and saves the new name.
    /// </summary>
    public partial class Rename : Window
    {
        private readonly ClientController _clientController;
        private readonly CampaignController _campaignController;
        private ClientDTO? _client;
        private CampaignDTO? _campaign;

        public Rename(IClientRepository clientRepository, ICampaignRepository campaignRepository)
        {
            InitializeComponent();
            _clientController = new ClientController(clientRepository);
            _campaignController = new CampaignController(campaignRepository);
        }

        public Task RenameClient(ClientDTO client)
        {
            _client = client;
            // Clearing the other target means the last call decides which record Save updates.
            _campaign = null;
            Prepare("Rename client", client.clname);
            return Task.CompletedTask;
        }

        public Task RenameCampaign(CampaignDTO campaign)
        {
            _campaign = campaign;
            _client = null;
            Prepare("Rename campaign", campaign.cmpname);
            return Task.CompletedTask;
        }

        private void Prepare(string title, string name)
        {
            Title = title;
            // The trimmed name is fully selected, so typing replaces all of it.
            tbName.Text = name.Trim();
            tbName.SelectAll();
            tbName.Focus();
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var name = tbName.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("Enter the new name.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnSave.IsEnabled = false;
            try
            {
                // The client update sends a new DTO carrying only the id and the new name. The
                // campaign update builds an UpdateCampaignDTO from the stored campaign and sets
                // the new name on it.
                var saved = _client != null
                    ? await _clientController.UpdateClient(new ClientDTO { clid = _client.clid, clname = name })
                    : await _campaignController.UpdateCampaign(new UpdateCampaignDTO(_campaign!) { cmpname = name });
                // A false result keeps the dialog open, with Save enabled for another try.
                if (!saved)
                {
                    MessageBox.Show("The new name was not saved.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    btnSave.IsEnabled = true;
                    return;
                }
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("The new name was not saved.\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                btnSave.IsEnabled = true;
            }
        }
    }
}
