using CampaignEditor.Controllers;
using Database.DTOs.ClientDTO;
using Database.Repositories;

namespace CampaignEditor.Main_Dialogs
{
    /// <summary>
    /// Deletes a client; its user memberships go with it. The workspace uses it as a service and
    /// shows nothing of it, so it is no window.
    /// </summary>
    public class UsersAndClients
    {
        private readonly ClientController _clientController;

        public UsersAndClients(IClientRepository clientRepository)
        {
            _clientController = new ClientController(clientRepository);
        }

        public async Task<bool> DeleteClient(ClientDTO client)
        {
            return await _clientController.DeleteClientById(client.clid);
        }
    }
}
