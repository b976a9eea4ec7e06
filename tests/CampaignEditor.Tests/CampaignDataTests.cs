/*
 * Integration tests that run the Campaign window's repositories and controllers against the
 * database behind TestDb. Rows are made with raw SQL through Scalar and the TestDb helpers
 * imported by the static using. They are then read back or changed through the code under test, so
 * each assertion checks what the database actually stored.
 */
using CampaignEditor.Controllers;
using Database.DTOs.UserSessionDTO;
using Database.Repositories;
using Xunit;

using static CampaignEditor.Tests.TestDb;

namespace CampaignEditor.Tests
{
    /// <summary>
    /// What the Campaign window reads and writes: media plans and terms of a version, versions and
    /// editing sessions. Every test makes its own rows.
    /// </summary>
    public class CampaignDataTests
    {
        /// <summary>
        /// One data source shared by every test and every repository made here.
        /// </summary>
        private static readonly Npgsql.NpgsqlDataSource Db = TestDb.DataSource;

        /// <summary>
        /// Inserts a media plan with block time 20:00, AMR 2.5 and price per second 4, and returns
        /// the new xmpid through RETURNING.
        /// </summary>
        private static Task<int> NewPlan(int cmpid, int chid, int version, string name) => Scalar(
            "INSERT INTO mediaplan (cmpid, version, chid, name, blocktime, amrp1, pricepersecond) " +
            "VALUES (@cmpid, @version, @chid, @name, '20:00', 2.5, 4) RETURNING xmpid", new { cmpid, version, chid, name });

        [Fact]
        public async Task Plans_and_terms_of_a_version_are_read_and_a_changed_term_is_saved()
        {
            int cmpid = await NewCampaign();
            int chid = await NewChannel();
            int xmpid = await NewPlan(cmpid, chid, 1, "News");
            await NewPlan(cmpid, chid, 2, "News v2");
            // Two terms of the version 1 plan, inserted with the later date first. RETURNING 0
            // only gives Scalar a value to read, since these ids are not needed.
            await Scalar("INSERT INTO mediaplanterm (xmpid, date, spotcode) VALUES (@xmpid, '2030-01-02', 'A'), (@xmpid, '2030-01-01', NULL) RETURNING 0", new { xmpid });
            var plans = new MediaPlanRepository(Db);
            var terms = new MediaPlanTermRepository(Db);

            // Only the version 1 plan comes back, although the campaign also has a version 2 plan.
            var plan = Assert.Single(await plans.GetAllMediaPlansByCmpid(cmpid, 1));
            Assert.Equal(("News", "20:00", 2.5m, 4m), (plan.Name, plan.Blocktime, plan.Amrp1, plan.PricePerSecond));
            var read = (await terms.GetAllMediaPlanTermsByCmpid(cmpid, 1)).ToList();
            // Terms come back sorted by date, not in insertion order.
            Assert.Equal(new[] { new DateOnly(2030, 1, 1), new DateOnly(2030, 1, 2) }, read.Select(t => t.Date));
            Assert.Equal(new string?[] { null, "A" }, read.Select(t => t.Spotcode));

            read[0].Spotcode = "AB";
            // An empty spot code is stored as null, as the read after the save shows.
            read[1].Spotcode = "";
            plan.Insertations = 2;
            plan.Price = 400m;
            Assert.True(await terms.UpdateMediaPlanTerm(read[0]));
            Assert.True(await terms.UpdateMediaPlanTerm(read[1]));
            Assert.True(await plans.UpdateMediaPlan(plan));

            Assert.Equal(new string?[] { "AB", null }, (await terms.GetAllMediaPlanTermsByCmpid(cmpid, 1)).Select(t => t.Spotcode));
            var saved = Assert.Single(await plans.GetAllMediaPlansByCmpid(cmpid, 1));
            Assert.Equal((2, 400m, "News"), (saved.Insertations, saved.Price, saved.Name));
            // Saving version 1 left the version 2 plan untouched.
            Assert.Equal("News v2", Assert.Single(await plans.GetAllMediaPlansByCmpid(cmpid, 2)).Name);
        }

        [Fact]
        public async Task Campaign_setup_is_read_for_the_forecast()
        {
            int cmpid = await NewCampaign();
            // The client of the new campaign is read back so that the day part below belongs to
            // it.
            int clid = await Scalar("SELECT clid FROM campaign WHERE cmpid = @cmpid", new { cmpid });
            // Spots are inserted B before A, and the spot read below expects them sorted by code.
            await Scalar("INSERT INTO spot (cmpid, spotcode, spotname, spotlength) VALUES (@cmpid, 'B', 'Long', 30), (@cmpid, 'A', 'Short', 20) RETURNING 0", new { cmpid });
            int dpid = await Scalar("INSERT INTO daypart (clid, name, tv) VALUES (@clid, 'Prime', true) RETURNING dpid", new { clid });
            await Scalar("INSERT INTO dptime (dpid, stime, etime) VALUES (@dpid, '19:00', '23:00') RETURNING 0", new { dpid });
            await Scalar("INSERT INTO goals (cmpid, grp, ins, budget) VALUES (@cmpid, 150.5, 40, 9000) RETURNING 0", new { cmpid });
            int second = await Scalar("INSERT INTO target (targname) VALUES ('W 25-54') RETURNING targid");
            int first = await Scalar("INSERT INTO target (targname) VALUES ('All 4+') RETURNING targid");
            // The target inserted second has priority 1, and it is expected first when the
            // campaign's targets are read.
            await Scalar("INSERT INTO targetcmp (cmpid, targid, priority) VALUES (@cmpid, @second, 2), (@cmpid, @first, 1) RETURNING 0", new { cmpid, first, second });

            Assert.Equal(new[] { ("A", 20), ("B", 30) }, (await new SpotRepository(Db).GetSpotsByCmpid(cmpid)).Select(s => (s.spotcode, s.spotlength)));
            Assert.Equal("Prime", Assert.Single(await new DayPartRepository(Db).GetAllClientDayParts(clid, true)).name);
            // The day part has tv set, so it is returned when true is passed and not when false is
            // passed.
            Assert.Empty(await new DayPartRepository(Db).GetAllClientDayParts(clid, false));
            Assert.Equal("19:00", Assert.Single(await new DPTimeRepository(Db).GetAllDPTimesByDPId(dpid)).stime);
            var goals = await new GoalsRepository(Db).GetGoalsByCmpid(cmpid);
            Assert.Equal((150.5m, 40, 9000m), (goals!.grp, goals.ins, goals.budget));
            Assert.Equal(new[] { "All 4+", "W 25-54" }, (await new TargetCmpRepository(Db).GetTargetsOfCampaign(cmpid)).Select(t => t.targname));

            int chgrid = await Scalar("INSERT INTO channelgroup (chgrname, isnational) VALUES ('National', true) RETURNING chgrid");
            int ch1 = await NewChannel();
            int ch2 = await NewChannel();
            await Scalar("INSERT INTO channelgroupchannel (chgrid, chid) VALUES (@chgrid, @ch1), (@chgrid, @ch2) RETURNING 0", new { chgrid, ch1, ch2 });
            var groups = await new ChannelGroupChannelRepository(Db).GetChannelGroupsByChid();
            // Channels of one group map to the very same group object, not to equal copies.
            Assert.Same(groups[ch1], groups[ch2]);
            Assert.True(groups[ch1].IsNational);
        }

        [Fact]
        public async Task Version_notes_and_approval_are_saved_through_the_controller()
        {
            int cmpid = await NewCampaign();
            var controller = new CmpVersionsController(new CmpVersionsRepository(Db));
            await controller.CreateCmpVersions(cmpid, 1, false, false);

            var version = Assert.Single(await controller.GetCampaignVersions(cmpid));
            version.notes = "first cut";
            version.isApproved = true;
            Assert.True(await controller.UpdateCmpVersions(version));

            var saved = Assert.Single(await controller.GetCampaignVersions(cmpid));
            // Notes and approval were saved, and isSent stays false.
            Assert.Equal(("first cut", true, false), (saved.notes, saved.isApproved, saved.isSent));
            // Approving version 1 makes it the latest approved version.
            Assert.Equal(1, await controller.GetLatestApprovedVersion(cmpid));
        }

        [Fact]
        public async Task A_session_shows_who_has_the_campaign_open_until_it_ends()
        {
            int cmpid = await NewCampaign();
            // A Guid suffix keeps the user names unique across test runs.
            int me = await NewUser("me" + Guid.NewGuid().ToString("N"));
            int other = await NewUser("other" + Guid.NewGuid().ToString("N"));
            var controller = new UserSessionController(new UserSessionRepository(Db));
            var mine = new UserSessionDTO(me, cmpid);

            Assert.True(await controller.CreateUserSession(mine));
            Assert.True(await controller.CreateUserSession(new UserSessionDTO(other, cmpid)));
            // Session users come back as id strings in no set order, so both sides are sorted
            // before comparing.
            Assert.Equal(new[] { me.ToString(), other.ToString() }.OrderBy(x => x), (await controller.GetUsersInSessionForCampaign(cmpid)).OrderBy(x => x));

            Assert.True(await controller.DeleteUserSession(mine));
            // A second delete of the same session finds nothing and returns false, and the other
            // user's session remains.
            Assert.False(await controller.DeleteUserSession(mine));
            Assert.Equal(new[] { other.ToString() }, await controller.GetUsersInSessionForCampaign(cmpid));
        }
    }
}
