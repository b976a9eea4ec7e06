/*
 * Passes client create, read, update and delete calls straight to the repository; a null
 * repository throws at construction.
 */
using Database.DTOs.ClientDTO;
using Database.Repositories;

namespace CampaignEditor.Controllers
{
    public class ClientController
    {
        private readonly IClientRepository _repository;

        public ClientController(IClientRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        /// <summary>
        /// Returns the int the repository gives for the new client, without reading the client
        /// back.
        /// </summary>
        public async Task<int> CreateClient(string clname)
        {
            return await _repository.CreateClient(clname);
        }

        public async Task<IEnumerable<ClientDTO>> GetAllClients()
        {
            return await _repository.GetAllClients();
        }

        /// <summary>
        /// The id list reaches the repository as given.
        /// </summary>
        public async Task<IEnumerable<ClientDTO>> GetAllClientsFromList(IEnumerable<int> clids)
        {
            return await _repository.GetAllClientsFromList(clids);
        }

        public async Task<bool> UpdateClient(ClientDTO client)
        {
            return await _repository.UpdateClient(client);
        }

        public async Task<bool> DeleteClientById(int clid)
        {
            return await _repository.DeleteClientById(clid);
        }
    }
}
