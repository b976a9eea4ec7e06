/*
 * Integration tests that run the editor's controllers against the test database. Each fact makes
 * its own users, clients and campaigns, and asserts only on those ids, so rows left by other facts
 * or earlier runs do not affect the results. The controllers are built per test instance over one
 * shared data source. The two helpers make a user with a random name and a campaign dated January
 * 2030. The facts cover membership levels, creating and listing campaigns, and renaming and
 * deleting clients.
 */
using CampaignEditor.Controllers;
using CampaignEditor.Main_Dialogs;
using Database.DTOs.CampaignDTO;
using Database.DTOs.UserClients;
using Database.Repositories;
using Npgsql;
using Xunit;

namespace CampaignEditor.Tests
{
    /// <summary>
    /// The workspace's jobs on the test database, through the controllers its windows use.
    /// </summary>
    public class WorkspaceTests
    {
        private static readonly NpgsqlDataSource Db = TestDb.DataSource;
        private readonly ClientController _clients = new(new ClientRepository(Db));
        private readonly CampaignController _campaigns = new(new CampaignRepository(Db));
        private readonly UserClientsController _memberships = new(new UserClientsRepository(Db));

        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, and the first ten are kept, so each
        /// call passes a name like "u" plus ten hex digits that differs between calls.
        /// </summary>
        private static Task<int> NewUser() => TestDb.NewUser("u" + Guid.NewGuid().ToString("N")[..10]);

        /// <summary>
        /// Dates are yyyyMMdd strings, and the duplicate check below expects these same two values
        /// back.
        /// </summary>
        private Task<CampaignDTO?> NewCampaign(int clid, string name) =>
            _campaigns.CreateCampaign(new CampaignDTO { clid = clid, cmpname = name, cmpsdate = "20300101", cmpedate = "20300131", tv = true });

        [Fact]
        public async Task Memberships_give_the_clients_and_levels_a_user_sees_and_a_level_change_replaces_the_row()
        {
            int usrid = await NewUser();
            // New client: its creator becomes the administrator (AddClient).
            int mine = await _clients.CreateClient("mine"), other = await _clients.CreateClient("other");
            Assert.True(await _memberships.CreateUserClients(new UserClientsDTO { usrid = usrid, cliid = mine, usrlevel = 0 }));
            Assert.True(await _memberships.CreateUserClients(new UserClientsDTO { usrid = usrid, cliid = other, usrlevel = 1 }));

            // ToDictionary throws on a repeated cliid, so this line also fails if the user has two
            // rows for one client.
            var levels = (await _memberships.GetAllUserClientsByUserId(usrid)).ToDictionary(m => m.cliid, m => m.usrlevel);
            Assert.Equal(new Dictionary<int, int> { [mine] = 0, [other] = 1 }, levels);
            // The client lookup takes the ids from the membership rows, and the names are sorted
            // because their order is not asserted.
            var clients = await _clients.GetAllClientsFromList(levels.Keys);
            Assert.Equal(new[] { "mine", "other" }, clients.Select(c => c.clname).Order());

            // A second row for the same pair is refused, so UsersOfClient deletes before it creates.
            await Assert.ThrowsAsync<PostgresException>(() =>
                _memberships.CreateUserClients(new UserClientsDTO { usrid = usrid, cliid = other, usrlevel = 2 }));
            Assert.True(await _memberships.DeleteUserClients(other, usrid));
            Assert.True(await _memberships.CreateUserClients(new UserClientsDTO { usrid = usrid, cliid = other, usrlevel = 2 }));
            // Assert.Single shows that deleting and then creating leaves exactly one row for the
            // pair, now at level 2.
            Assert.Equal(2, Assert.Single(await _memberships.GetAllUserClientsByClientId(other)).usrlevel);

            Assert.True(await _memberships.DeleteUserClients(mine, usrid));
            // Deleting a row that is already gone returns false and does not throw.
            Assert.False(await _memberships.DeleteUserClients(mine, usrid));
            Assert.Equal(new[] { other }, (await _memberships.GetAllUserClientsByUserId(usrid)).Select(m => m.cliid));
        }

        [Fact]
        public async Task A_new_campaign_is_stored_as_entered_and_listed_under_its_client_only()
        {
            // Both clients have the same name, which is accepted; only their ids tell them apart.
            int clid = await _clients.CreateClient("client"), otherClid = await _clients.CreateClient("client");
            var created = await NewCampaign(clid, "spring");
            // A duplicate's row takes the source's fields with a new name (NewCampaign).
            var copy = new UpdateCampaignDTO(created!) { cmpname = "spring copy", tv = false };
            var duplicate = await _campaigns.CreateCampaign(copy);
            await NewCampaign(otherClid, "elsewhere");

            Assert.NotEqual(created!.cmpid, duplicate!.cmpid);
            // The tuple checks six fields at once; active and cancelled are never set, so false is
            // what a new row gets.
            Assert.Equal(("spring copy", "20300101", "20300131", false, false, false),
                (duplicate.cmpname, duplicate.cmpsdate, duplicate.cmpedate, duplicate.tv, duplicate.active, duplicate.cancelled));
            var listed = await _campaigns.GetCampaignsByClientId(clid);
            // The campaign made for otherClid must not appear in this list, and sorting the ids
            // ignores the listing order.
            Assert.Equal(new[] { created.cmpid, duplicate.cmpid }, listed.Select(c => c.cmpid).Order());
        }

        [Fact]
        public async Task A_renamed_client_keeps_its_id_and_only_a_client_without_campaigns_is_deleted()
        {
            int usrid = await NewUser();
            int clid = await _clients.CreateClient("old name");
            await _memberships.CreateUserClients(new UserClientsDTO { usrid = usrid, cliid = clid, usrlevel = 0 });
            Assert.True(await _clients.UpdateClient(new() { clid = clid, clname = "new name" }));
            Assert.Equal("new name", Assert.Single(await _clients.GetAllClientsFromList(new[] { clid })).clname);

            // Deleting goes through the UsersAndClients dialog, not the client controller.
            var deleter = new UsersAndClients(new ClientRepository(Db));
            int busy = await _clients.CreateClient("busy");
            await NewCampaign(busy, "running");
            // The database refuses to delete a client that still has a campaign and raises a
            // PostgresException.
            await Assert.ThrowsAsync<PostgresException>(() => deleter.DeleteClient(new() { clid = busy }));

            // The memberships go with the client.
            Assert.True(await deleter.DeleteClient(new() { clid = clid }));
            Assert.Empty(await _clients.GetAllClientsFromList(new[] { clid }));
            Assert.Empty(await _memberships.GetAllUserClientsByUserId(usrid));
            // Deleting the same client a second time returns false.
            Assert.False(await deleter.DeleteClient(new() { clid = clid }));
        }
    }
}
