/*
 * Covers the database-backed repositories by first writing rows with the TestDb helpers on the
 * shared data source. Each test then calls a repository, directly or through its controller, and
 * checks the outcome by counting rows or reading them back. Keys come from fresh campaigns,
 * GUID-suffixed names and random integers, and every check is filtered to those keys. So tests
 * don't depend on what other tests or earlier runs left in the database.
 */
using CampaignEditor.Controllers;
using CampaignEditor.Repositories;
using Dapper;
using Database.DTOs.CampaignDTO;
using Database.DTOs.ChannelTemplateDTO;
using Database.DTOs.ExchangeRateDTO;
using Database.DTOs.TemplateGroupDTO;
using Database.DTOs.UsrCmpPermissionsDTO;
using Database.Entities;
using Database.Repositories;
using Xunit;

using static CampaignEditor.Tests.TestDb;

namespace CampaignEditor.Tests
{
    /// <summary>
    /// The repositories on the test database, through the controllers where the program has them.
    /// Every test makes its own rows.
    /// </summary>
    public class RepositoryTests
    {
        /// <summary>
        /// All tests share the one lazily created data source, and so its connection pool.
        /// </summary>
        private static readonly Npgsql.NpgsqlDataSource Db = TestDb.DataSource;

        /// <summary>
        /// Appends the first 10 hex digits of a new GUID, so Unique("u") gives "u" plus ten hex
        /// characters, a name that repeats across runs only by chance.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];
        /// <summary>
        /// Random.Next excludes the upper bound, so values fall in 1,000,000 to int.MaxValue - 1;
        /// used where a table is keyed by a plain number rather than a generated id.
        /// </summary>
        private static int UniqueInt() => Random.Shared.Next(1_000_000, int.MaxValue);

        /// <summary>
        /// Returns the generated xmpid, which NewTerm needs to hang terms on the plan.
        /// </summary>
        private static Task<int> NewMediaPlan(int cmpid, int version, int chid) =>
            Scalar("INSERT INTO mediaplan (cmpid, version, chid, name) VALUES (@cmpid, @version, @chid, 'program') RETURNING xmpid",
                new { cmpid, version, chid });

        /// <summary>
        /// Uses spot code 'A', the code the tests give the spots they insert.
        /// </summary>
        private static Task<int> NewTerm(int xmpid, DateOnly date) =>
            Scalar("INSERT INTO mediaplanterm (xmpid, date, spotcode) VALUES (@xmpid, @date, 'A') RETURNING xmptermid", new { xmpid, date });

        /// <summary>
        /// The table name is spliced into the SQL because a parameter can't name a table, so
        /// callers pass only literal table names; cmpid stays a bound parameter.
        /// </summary>
        private static Task<int> Count(string table, int cmpid) => Scalar($"SELECT count(*) FROM {table} WHERE cmpid = @cmpid", new { cmpid });

        [Fact]
        public async Task DeleteCampaign_removes_the_campaign_and_all_that_hangs_on_it()
        {
            var repository = new DatabaseFunctionsRepository(Db);
            int cmpid = await NewCampaign(), chid = await NewChannel(), usrid = await NewUser(Unique("u"));
            int xmpid = await NewMediaPlan(cmpid, 1, chid);
            await NewTerm(xmpid, new DateOnly(2030, 1, 1));
            // Three inserts run as one batch through Scalar, and its result is ignored; spot and
            // usr_cmp_permissions are filled by column position.
            await Scalar("INSERT INTO spot VALUES (@cmpid, 'A', 'spot', 30, false); INSERT INTO cmpversions (cmpid, version) VALUES (@cmpid, 1); " +
                         "INSERT INTO usr_cmp_permissions VALUES (@usrid, @cmpid)", new { cmpid, usrid });

            // The campaign now has a plan with a term, a spot, a version and a permission, so the
            // delete has to reach every one of those tables.
            Assert.True(await repository.DeleteCampaign(cmpid));

            Assert.Equal(0, await Count("campaign", cmpid));
            Assert.Equal(0, await Count("spot", cmpid) + await Count("cmpversions", cmpid) + await Count("usr_cmp_permissions", cmpid));
            // Terms are counted through the plan's xmpid, since this query selects them by plan.
            Assert.Equal(0, await Scalar("SELECT count(*) FROM mediaplanterm WHERE xmpid = @xmpid", new { xmpid }));
            // A second delete of the same id returns false, so the result tells whether a campaign
            // row was removed.
            Assert.False(await repository.DeleteCampaign(cmpid));
        }

        [Fact]
        public async Task DuplicateCampaign_with_forecast_copies_setup_and_the_chosen_version_moved_to_the_new_dates()
        {
            var repository = new DatabaseFunctionsRepository(Db);
            // The target starts 4 days after the source and ends on the same day, which sets up
            // the date shift checked below.
            int source = await NewCampaign("20300101", "20300110"), target = await NewCampaign("20300105", "20300110"), chid = await NewChannel();
            await Scalar("INSERT INTO spot VALUES (@source, 'A', 'spot', 30, false); INSERT INTO cmpchnconfidence VALUES (@source, @chid, 50)",
                new { source, chid });
            // Version 1 gets a plan with no terms; only version 2 is asked for, so this plan must
            // not be copied.
            await NewMediaPlan(source, 1, chid);
            int chosen = await NewMediaPlan(source, 2, chid);
            await NewTerm(chosen, new DateOnly(2030, 1, 1));
            await NewTerm(chosen, new DateOnly(2030, 1, 9));

            // The arguments are source, target, the version to copy (2) and true to include the
            // plans.
            Assert.True(await repository.DuplicateCampaign(source, target, 2, true));

            Assert.Equal(1, await Count("spot", target));
            Assert.Equal(1, await Count("cmpchnconfidence", target));
            int copied = await Scalar("SELECT xmpid FROM mediaplan WHERE cmpid = @target AND version = 1", new { target });
            // The copy is a new row with its own xmpid, and it sits under version 1 of the target
            // rather than version 2.
            Assert.NotEqual(chosen, copied);
            Assert.Equal(1, await Count("mediaplan", target));
            await using var connection = Db.CreateConnection();
            var dates = await connection.QueryAsync<DateOnly>("SELECT date FROM mediaplanterm WHERE xmpid = @copied", new { copied });
            // Trace: the start moves from 2030-01-01 to 2030-01-05, so both terms move by 4 days,
            // to 5 Jan and 13 Jan; 13 Jan is past the target's end of 10 Jan, so it is dropped.
            Assert.Equal(new[] { new DateOnly(2030, 1, 5) }, dates); // moved by 4 days; the one past the new end is dropped
            // The copy also records version 1 in the target's version list.
            Assert.Equal(1, await new CmpVersionsRepository(Db).GetLatestVersion(target));
        }

        [Fact]
        public async Task DuplicateCampaign_without_forecast_copies_no_plans_and_a_failure_copies_nothing()
        {
            var repository = new DatabaseFunctionsRepository(Db);
            int source = await NewCampaign(), target = await NewCampaign(), chid = await NewChannel();
            // Goals are part of the setup that is copied even without plans.
            await Scalar("INSERT INTO goals (cmpid, grp, ins, budget) VALUES (@source, 100, 5, 1000)", new { source });
            await NewMediaPlan(source, 1, chid);

            Assert.True(await repository.DuplicateCampaign(source, target, 1, false));
            Assert.Equal(1, await Count("goals", target));
            Assert.Equal(0, await Count("mediaplan", target));

            // The goals row exists now, so a second copy fails on it and leaves everything as it was.
            await Scalar("INSERT INTO spot VALUES (@source, 'B', 'spot', 20, false)", new { source });
            // A failed copy is reported as false rather than thrown.
            Assert.False(await repository.DuplicateCampaign(source, target, 1, false));
            // The spot added to the source before the second attempt is absent from the target, so
            // a failure leaves no partial copy.
            Assert.Equal(0, await Count("spot", target));
        }

        [Fact]
        public async Task Latest_versions_are_the_highest_matching_or_null()
        {
            var controller = new CmpVersionsController(new CmpVersionsRepository(Db));
            int cmpid = await NewCampaign();
            // A campaign with no versions gives null, not 0.
            Assert.Null(await controller.GetLatestVersion(cmpid));

            // Reading from the getters below, the third argument marks approval and the fourth
            // marks sending: 1 is both, 2 only approved, 3 neither.
            await controller.CreateCmpVersions(cmpid, 1, true, true);
            await controller.CreateCmpVersions(cmpid, 2, true, false);
            await controller.CreateCmpVersions(cmpid, 3, false, false);

            // The latest version ignores the flags, so it is 3; the latest approved is 2 and the
            // latest sent is 1.
            Assert.Equal(3, await controller.GetLatestVersion(cmpid));
            Assert.Equal(2, await controller.GetLatestApprovedVersion(cmpid));
            Assert.Equal(1, await controller.GetLatestSentVersion(cmpid));
            // A fresh campaign has no sent version, so the result is null.
            Assert.Null(await controller.GetLatestSentVersion(await NewCampaign()));
        }

        [Fact]
        public async Task Best_template_is_the_newest_of_its_type_on_or_before_the_date()
        {
            var templates = new ChannelTemplateController(new ChannelTemplateRepository(Db));
            var groups = new TemplateGroupController(new TemplateGroupRepository(Db));
            int chid = await NewChannel();
            string name = Unique("Tpl");
            var bytes = new byte[] { 1, 2, 3 };
            // The two month templates take effect on 1 Jan and 1 Mar, and the week template on 1
            // Feb, all under one name.
            var older = await templates.CreateChannelTemplate(new CreateChannelTemplateDTO(name, new DateOnly(2030, 1, 1), "a.xlsx", bytes, "month"));
            var newer = await templates.CreateChannelTemplate(new CreateChannelTemplateDTO(name, new DateOnly(2030, 3, 1), "b.xlsx", bytes, "month"));
            var week = await templates.CreateChannelTemplate(new CreateChannelTemplateDTO(name, new DateOnly(2030, 2, 1), "c.xlsx", bytes, "week"));
            foreach (var template in new[] { older, newer, week })
                await groups.CreateTemplateGroup(new CreateTemplateGroupDTO(template.id, chid));

            // On 15 Feb only the 1 Jan month template has started; the week template is newer but
            // of the wrong type.
            Assert.Equal(older.id, (await templates.GetBestChannelTemplateByChannel(chid, new DateOnly(2030, 2, 15), "month")).id);
            // A template dated exactly on the asked day counts, so on 1 Mar the newer one wins.
            Assert.Equal(newer.id, (await templates.GetBestChannelTemplateByChannel(chid, new DateOnly(2030, 3, 1), "month")).id);
            // A date before every template of the channel gives null.
            Assert.Null(await templates.GetBestChannelTemplateByChannel(chid, new DateOnly(2029, 12, 31), "month"));
            // The name is upper-cased here, so the name lookup ignores case; the week type picks
            // the 1 Feb template.
            var byName = await templates.GetBestChannelTemplateByName(name.ToUpperInvariant(), new DateOnly(2030, 2, 15), "week");
            Assert.Equal(week.id, byName.id);
            // The file bytes come back with the template.
            Assert.Equal(bytes, byName.filedata);

            Assert.True(await templates.DeleteChannelTemplate(newer.id));
            // Deleting a template also removes its group links.
            Assert.Empty(await groups.GetTemplateGroupsByTemplateId(newer.id));
            Assert.Equal(2, (await templates.GetChannelTemplatesByName(name)).Count());
        }

        [Fact]
        public async Task Exchange_rate_in_force_on_a_date_and_over_a_campaign()
        {
            var controller = new ExchangeRateController(new ExchangeRateRepository(Db));
            string code = Unique("X");
            // Each rate is in force from its date on: 1.1 from 1 Jan, 1.2 from 1 Feb and 1.3 from
            // 1 Mar.
            foreach (var (date, rate) in new[] { (new DateOnly(2030, 1, 1), 1.1m), (new DateOnly(2030, 2, 1), 1.2m), (new DateOnly(2030, 3, 1), 1.3m) })
                Assert.True(await controller.CreateExchangeRate(new ExchangeRateDTO(date, code, rate)));

            // 20 Feb falls after 1 Feb and before 1 Mar, so the 1 Feb rate of 1.2 applies.
            Assert.Equal(1.2m, (await controller.GetExchangeRate(new DateOnly(2030, 2, 20), code)).rate);
            Assert.Null(await controller.GetExchangeRate(new DateOnly(2029, 12, 31), code));
            // From 15 Jan to 10 Feb, the result is the rate already in force at the start (1.1)
            // plus the rate that begins inside the span (1.2); the 1 Mar rate starts after the
            // end.
            var duration = await controller.GetExchangeRatesForCampaignDuration(new DateOnly(2030, 1, 15), new DateOnly(2030, 2, 10), code);
            Assert.Equal(new[] { 1.1m, 1.2m }, duration.Select(r => r.rate));

            // Update and delete find a row by its start date and currency code.
            Assert.True(await controller.UpdateExchangeRate(new ExchangeRateDTO(new DateOnly(2030, 2, 1), code, 2m)));
            Assert.True(await controller.DeleteExchangeRate(new DateOnly(2030, 3, 1), code));
            // A second delete of the same row returns false.
            Assert.False(await controller.DeleteExchangeRate(new DateOnly(2030, 3, 1), code));
            // GetAllExchangeRates returns every currency, so the list is filtered to this test's
            // code and sorted by date before comparing.
            Assert.Equal(new[] { 1.1m, 2m }, (await controller.GetAllExchangeRates()).Where(r => r.currencyCode == code).OrderBy(r => r.fromDate).Select(r => r.rate));
        }

        [Fact]
        public async Task Last_activity_days_are_kept_per_channel_and_month()
        {
            var controller = new LastActivityDayController(new LastActivityDayRepository(Db));
            int chrdsid = UniqueInt();
            // The April and May rows share one chrdsid, so each month keeps its own row.
            await controller.CreateLastActivityDay(new LastActivityDayEntity { chrdsid = chrdsid, date = new DateTime(2030, 4, 10) });
            await controller.CreateLastActivityDay(new LastActivityDayEntity { chrdsid = chrdsid, date = new DateTime(2030, 5, 10) });

            // The update with 20 April replaces the 10 April row of the same chrdsid and month,
            // and leaves May alone.
            Assert.True(await controller.UpdateLastActivityDay(new LastActivityDayEntity { chrdsid = chrdsid, date = new DateTime(2030, 4, 20) }));
            var april = (await controller.GetMonthLastActivityDays(2030, 4)).Single(e => e.chrdsid == chrdsid);
            Assert.Equal(new DateTime(2030, 4, 20), april.date);

            // Only the April row goes, as the May check below shows, so the delete is bound to the
            // entity's month as well as its chrdsid.
            Assert.True(await controller.DeleteLastActivityDayByChrdsid(april));
            Assert.DoesNotContain(await controller.GetMonthLastActivityDays(2030, 4), e => e.chrdsid == chrdsid);
            Assert.Contains(await controller.GetMonthLastActivityDays(2030, 5), e => e.chrdsid == chrdsid);
            // No June row exists for this chrdsid, so the update changes nothing and returns
            // false.
            Assert.False(await controller.UpdateLastActivityDay(new LastActivityDayEntity { chrdsid = chrdsid, date = new DateTime(2030, 6, 1) }));
        }

        [Fact]
        public async Task Campaign_permissions_come_with_user_and_campaign_names()
        {
            var controller = new UsrCmpPermissionsController(new UsrCmpPermissionsRepository(Db));
            string userName = Unique("u");
            int usrid = await NewUser(userName), cmpid = await NewCampaign();

            Assert.True(await controller.CreateUsrCmpPermission(new UsrCmpPermissionsDTO(usrid, cmpid)));

            // Reading a user's permissions joins in the user and campaign names.
            var permission = Assert.Single(await controller.GetUsrCmpPermissionsForUser(usrid));
            Assert.Equal(userName, permission.usrname);
            Assert.Equal((await new CampaignRepository(Db).GetCampaignById(cmpid)).cmpname, permission.cmpname);
            // GetAllUsrCmpPermissions returns every user's rows, so the check only looks for this
            // test's row.
            Assert.Contains(await controller.GetAllUsrCmpPermissions(), p => p.usrid == usrid && p.usrname == userName);
            Assert.Contains(cmpid, await controller.GetCampaignIdsWithUsrCmpPermissions());
            Assert.True(await controller.HasUsrCmpPermission(usrid, cmpid));
            Assert.True(await controller.DeleteUsrCmpPermission(usrid, cmpid));
            // Deleting a pair that is already gone returns false.
            Assert.False(await controller.DeleteUsrCmpPermission(usrid, cmpid));
        }

        [Fact]
        public async Task Sign_in_finds_the_user_by_name_and_the_password_can_be_changed()
        {
            var repository = new UserRepository(Db);
            string name = Unique("u");
            int usrid = await NewUser(name);

            // NewUser stores the password "secret", and the lookup by name returns it.
            Assert.Equal("secret", (await repository.GetUserByUsername(name)).usrpass);
            Assert.True(await repository.UpdateUserPassword(usrid, "new secret"));
            Assert.Equal("new secret", (await repository.GetUserById(usrid)).usrpass);
            Assert.Null(await repository.GetUserByUsername(Unique("nobody")));
            // No user has id -1, so the password update matches no row and returns false.
            Assert.False(await repository.UpdateUserPassword(-1, "x"));
        }

        [Fact]
        public async Task Campaign_update_writes_every_column_and_missing_rows_give_null_or_false()
        {
            var campaigns = new CampaignRepository(Db);
            int cmpid = await NewCampaign();
            // The update DTO is built from the stored campaign, so every column not changed here
            // is written back with its current value.
            var update = new UpdateCampaignDTO((await campaigns.GetCampaignById(cmpid))!) { active = true, cancelled = true, cmpname = "renamed" };

            Assert.True(await campaigns.UpdateCampaign(update));
            var stored = await campaigns.GetCampaignById(cmpid);
            Assert.True(stored.active && stored.cancelled);
            Assert.Equal("renamed", stored.cmpname);
            // NewCampaign creates a new client for each campaign, so this client has exactly one
            // campaign.
            Assert.Single(await campaigns.GetCampaignsByClientId(stored.clid));

            Assert.Null(await campaigns.GetCampaignById(-1));
            // An update for a missing id returns false instead of throwing.
            Assert.False(await campaigns.UpdateCampaign(new UpdateCampaignDTO(new CampaignDTO { cmpid = -1 })));
            Assert.Null(await new ChannelRepository(Db).GetChannelByChrdsid(-1));
            Assert.Null(await new ChannelTemplateController(new ChannelTemplateRepository(Db)).GetChannelTemplateById(-1));
        }

        [Fact]
        public async Task Realizations_of_a_campaign_come_with_the_members_the_reports_read()
        {
            int cmpid = await NewCampaign();
            // amrp2 is left out of the insert.
            await Scalar("INSERT INTO mediaplanrealized (cmpid, chid, date, name, stime, spotcode, status, amrp1, amrpsale, price) " +
                         "VALUES (@cmpid, 7, '2030-01-02', 'news', '19:30', 'A', 2, 1.5, 0.5, 300)", new { cmpid });

            var realized = Assert.Single(await new MediaPlanRealizedRepository(Db).GetAllMediaPlansRealizedByCmpid(cmpid));
            Assert.Equal((7, new DateOnly(2030, 1, 2), "news", "19:30", "A", 2), (realized.chid, realized.date, realized.name, realized.stime, realized.spotcode, realized.status));
            // The amrp2 that was not inserted comes back as 0.
            Assert.Equal((1.5m, 0m, 0.5m, 300m), (realized.amrp1, realized.amrp2, realized.amrpsale, realized.price));
        }

        [Fact]
        public async Task Brands_of_a_campaign_are_only_its_own()
        {
            int cmpid = await NewCampaign();
            int other = await NewCampaign();
            int soap = await Scalar("INSERT INTO brand (brand) VALUES ('Soap') RETURNING brbrand");
            int milk = await Scalar("INSERT INTO brand (brand) VALUES ('Milk') RETURNING brbrand");
            int tea = await Scalar("INSERT INTO brand (brand) VALUES ('Tea') RETURNING brbrand");
            // RETURNING 0 gives Scalar a value to read after the multi-row insert; Tea goes to the
            // other campaign.
            await Scalar("INSERT INTO cmpbrand (cmpid, brbrand) VALUES (@cmpid, @soap), (@cmpid, @milk), (@other, @tea) RETURNING 0", new { cmpid, other, soap, milk, tea });

            // The brands come back sorted by name, Milk before Soap, and Tea from the other
            // campaign is not included.
            Assert.Equal(new[] { "Milk", "Soap" }, (await new CmpBrandRepository(Db).GetBrandsOfCampaign(cmpid)).Select(b => b.brand));
        }
    }
}
