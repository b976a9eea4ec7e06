/*
 * Integration tests of the controllers behind the Globals editors, run against the TestDb
 * database. Each test inserts rows, saves a change through a controller and reads it back. Rows
 * from other tests may exist, so reads pick out this test's rows by id.
 */
using CampaignEditor.Controllers;
using Database.DTOs.ChannelGroupDTO;
using Database.DTOs.ChannelTemplateDTO;
using Database.DTOs.TemplateGroupDTO;
using Database.Repositories;
using Xunit;

using static CampaignEditor.Tests.TestDb;

namespace CampaignEditor.Tests
{
    /// <summary>
    /// The controller calls of the Globals editors (channel groups, last activity days, order
    /// templates) on the test database. Every test makes its own rows.
    /// </summary>
    public class GlobalsTests
    {
        private static readonly Npgsql.NpgsqlDataSource Db = TestDb.DataSource;

        [Fact]
        public async Task Channel_group_change_is_saved_and_listed()
        {
            var controller = new ChannelGroupController(new ChannelGroupRepository(Db));
            // The group is inserted with only a name, so IsNational starts false.
            int chgrid = await Scalar("INSERT INTO channelgroup (chgrname) VALUES ('group') RETURNING chgrid");
            var group = (await controller.GetAllChannelGroups()).Single(g => g.chgrid == chgrid);
            Assert.False(group.IsNational);

            group.IsNational = true;
            group.Priority = 42;
            // The update saves IsNational and Priority and keeps the name.
            Assert.True(await controller.UpdateChannelGroup(new UpdateChannelGroupDTO(group)));

            var stored = (await controller.GetAllChannelGroups()).Single(g => g.chgrid == chgrid);
            Assert.True(stored.IsNational);
            Assert.Equal(42, stored.Priority);
            Assert.Equal("group", stored.chgrname);
            // Updating a group id that has no row returns false.
            Assert.False(await controller.UpdateChannelGroup(new UpdateChannelGroupDTO(new ChannelGroupDTO { chgrid = -1 })));
        }

        [Fact]
        public async Task Last_activity_editor_lists_only_active_channels()
        {
            var controller = new ChannelController(new ChannelRepository(Db));
            // NewChannel(false) makes the channel that the active list must leave out.
            int active = await NewChannel(), inactive = await NewChannel(false);

            var activeIds = (await controller.GetAllActiveChannels()).Select(c => c.chid).ToList();
            var allIds = (await controller.GetAllChannels()).Select(c => c.chid).ToList();

            Assert.Contains(active, activeIds);
            Assert.DoesNotContain(inactive, activeIds);
            Assert.Contains(inactive, allIds);
        }

        [Fact]
        public async Task Template_save_updates_the_row_and_replaces_its_channel_links()
        {
            var templates = new ChannelTemplateController(new ChannelTemplateRepository(Db));
            var groups = new TemplateGroupController(new TemplateGroupRepository(Db));
            int oldChannel = await NewChannel(), newChannel = await NewChannel();
            // A ten-character piece of a Guid keeps the template name unique between runs.
            string name = "Tpl" + Guid.NewGuid().ToString("N")[..10];
            var template = await templates.CreateChannelTemplate(new CreateChannelTemplateDTO(name, new DateOnly(2030, 1, 1), "a.xlsx", new byte[] { 1 }, "month"));
            // The template starts linked to oldChannel only.
            await groups.CreateTemplateGroup(new CreateTemplateGroupDTO(template.id, oldChannel));

            // The steps of ChannelOrderTemplates.SaveGroup for a kept row whose type and channels changed.
            Assert.True(await templates.UpdateChannelTemplate(new UpdateChannelTemplateDTO(template.id, name, new DateOnly(2030, 1, 6), "b.xlsx", new byte[] { 2 }, "week")));
            // Links are replaced by deleting all of the template's links and then creating the new
            // one, so oldChannel no longer appears.
            Assert.True(await groups.DeleteTemplateGroupsByTemplateId(template.id));
            await groups.CreateTemplateGroup(new CreateTemplateGroupDTO(template.id, newChannel));

            var stored = (await templates.GetAllChannelTemplates()).Single(t => t.id == template.id);
            Assert.Equal(("week", "b.xlsx", new DateOnly(2030, 1, 6)), (stored.templatetype, stored.filename, stored.templatedate));
            Assert.Equal(new[] { newChannel }, (await groups.GetAllTemplateGroups()).Where(g => g.templateid == template.id).Select(g => g.chid));
            // Looking up the best week template for newChannel at a later date finds this
            // template, so that lookup sees the new link and the new type.
            Assert.Equal(template.id, (await templates.GetBestChannelTemplateByChannel(newChannel, new DateOnly(2030, 1, 10), "week")).id);
        }
    }
}
