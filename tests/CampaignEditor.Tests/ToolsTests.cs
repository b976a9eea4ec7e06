/*
 * Tests what the campaign tools save: targets, per-channel confidences, CPP values, price list
 * periods and media plan coefficients. Most tests go through the controllers to the shared test
 * database and use fresh campaigns, channels and price lists so the rows stay apart. Two tests
 * follow the windows' save order: delete a price list's rows, then insert the new ones. The last
 * test first works out spot prices in memory with MediaPlanConverter, then stores and reads back a
 * plan's coefficients.
 */
using CampaignEditor.Controllers;
using Database.DTOs.CPPValuesDTO;
using Database.DTOs.SpotDTO;
using Database.DTOs.TargetDTO;
using Database.Entities;
using Database.Repositories;
using Xunit;

using static CampaignEditor.Tests.TestDb;

namespace CampaignEditor.Tests
{
    /// <summary>
    /// What the campaign tools write through: segment-group targets, zero-majority confidences,
    /// CPP values and the channel coefficients of the plans.
    /// </summary>
    public class ToolsTests
    {
        private static readonly Npgsql.NpgsqlDataSource Db = TestDb.DataSource;

        [Fact]
        public async Task A_new_segment_group_is_saved_and_handed_back_and_an_update_rewrites_it()
        {
            var controller = new TargetController(new TargetRepository(Db));
            var name = "segment" + Guid.NewGuid().ToString("N")[..8];

            // The create returns the stored target with its generated id, not just a success flag.
            var created = await controller.CreateTarget(new CreateTargetDTO(name, 7, "(A)AND(B)", "", "aAN;b", false));

            Assert.NotNull(created);
            Assert.True(created!.targid > 0);
            // The fourth argument, an empty string, is not checked.
            Assert.Equal((name, 7, "(A)AND(B)", "aAN;b", false), (created.targname, created.targown, created.targdesc, created.targdefp, created.tv));

            Assert.True(await controller.UpdateTarget(new UpdateTargetDTO(created.targid, name + "x", 0, "(A)OR(B)", "", "aOR;b", false)));
            var updated = await new TargetRepository(Db).GetTargetById(created.targid);
            Assert.Equal((name + "x", 0, "(A)OR(B)", "aOR;b"), (updated!.targname, updated.targown, updated.targdesc, updated.targdefp));
            // Updating a target id that doesn't exist returns false.
            Assert.False(await controller.UpdateTarget(new UpdateTargetDTO(-1, name, 0, "", "", "", false)));
        }

        [Fact]
        public async Task Zero_majority_confidences_are_kept_one_per_channel_of_a_campaign()
        {
            var controller = new CmpChnController(new CmpChnConfidenceRepository(Db));
            int cmpid = await NewCampaign(), other = await NewCampaign(), chid1 = await NewChannel(), chid2 = await NewChannel();
            // Two channels of one campaign plus one row for another campaign, which must stay
            // untouched.
            await controller.CreateCmpChnConfidence(new CmpChnConfidence { cmpid = cmpid, chid = chid1, confidence = 55 });
            await controller.CreateCmpChnConfidence(new CmpChnConfidence { cmpid = cmpid, chid = chid2, confidence = 80 });
            await controller.CreateCmpChnConfidence(new CmpChnConfidence { cmpid = other, chid = chid1, confidence = 10 });

            // A second row for the same channel is refused: the window reads them into a dictionary.
            await Assert.ThrowsAnyAsync<Exception>(() => controller.CreateCmpChnConfidence(new CmpChnConfidence { cmpid = cmpid, chid = chid1, confidence = 60 }));
            // To change a channel's value, use an update on the existing row rather than a second
            // insert.
            Assert.True(await controller.UpdateCmpChnConfidence(new CmpChnConfidence { cmpid = cmpid, chid = chid1, confidence = 60 }));
            Assert.True(await controller.DeleteCmpChnConfidence(cmpid, chid2));

            var stored = (await controller.GetAllCmpChnConfidences(cmpid)).ToDictionary(c => c.chid, c => c.confidence);
            Assert.Equal(new Dictionary<int, int> { [chid1] = 60 }, stored);
            // Deleting and updating in the first campaign left the other campaign's 10 alone.
            Assert.Equal(10, (await controller.GetAllCmpChnConfidences(other)).Single().confidence);

            // This delete removes every confidence row of the campaign.
            Assert.True(await controller.DeleteCmpChnConfidenceByCmpid(cmpid));
            Assert.Empty(await controller.GetAllCmpChnConfidences(cmpid));
        }

        [Fact]
        public async Task Saving_cpp_values_replaces_the_rows_of_one_price_list_only()
        {
            var controller = new CPPValuesController(new CPPValuesRepository(Db));
            int plid = await Scalar("INSERT INTO pricelist (plname) VALUES ('pl') RETURNING plid");
            int other = await Scalar("INSERT INTO pricelist (plname) VALUES ('other') RETURNING plid");
            await controller.CreateCPPValues(new CPPValuesDTO { plid = plid, stime = "06:00", etime = "17:59", days = "12345", cpp = 1.5m });
            // The other list uses an end time of "29:59", stored as it is given.
            await controller.CreateCPPValues(new CPPValuesDTO { plid = other, stime = "06:00", etime = "29:59", days = "67", cpp = 3m });

            // The window's save: the price list's rows go, the filled rows come in.
            await controller.DeleteCPPValuesByPlid(plid);
            await controller.CreateCPPValues(new CPPValuesDTO { plid = plid, stime = "18:00", etime = "23:59", days = "1234567", cpp = 2.25m });

            var row = Assert.Single(await controller.GetAllCPPValuesByPlId(plid));
            Assert.Equal(("18:00", "23:59", "1234567", 2.25m), (row.stime, row.etime, row.days, row.cpp));
            // Deleting by plid left the other price list's row in place.
            Assert.Equal(3m, Assert.Single(await controller.GetAllCPPValuesByPlId(other)).cpp);
            // The generated id of the row just read finds the same row.
            Assert.Equal("18:00", (await controller.GetCPPValuesById(row.id))!.stime);
        }

        [Fact]
        public async Task Saving_date_ranges_replaces_the_ranges_of_one_price_list_only()
        {
            var controller = new CPPValuesController(new CPPValuesRepository(Db));
            int plid = await Scalar("INSERT INTO pricelist (plname) VALUES ('pl') RETURNING plid");
            int other = await Scalar("INSERT INTO pricelist (plname) VALUES ('other') RETURNING plid");
            await controller.CreatePricelistPeriod(plid, new DateTime(2030, 1, 1), new DateTime(2030, 1, 31));
            await controller.CreatePricelistPeriod(other, new DateTime(2030, 1, 1), new DateTime(2030, 12, 31));

            await controller.DeletePricelistPeriodsByPlid(plid);
            // The noon start time and the reversed order are deliberate.
            await controller.CreatePricelistPeriod(plid, new DateTime(2030, 3, 1, 12, 0, 0), new DateTime(2030, 3, 31));
            await controller.CreatePricelistPeriod(plid, new DateTime(2030, 2, 1), new DateTime(2030, 2, 28));

            // The periods come back sorted by start date, and the March start comes back at
            // midnight, so only the date part is kept.
            Assert.Equal(new[] { (new DateTime(2030, 2, 1), new DateTime(2030, 2, 28)), (new DateTime(2030, 3, 1), new DateTime(2030, 3, 31)) },
                await controller.GetPricelistPeriodsByPlid(plid));
            Assert.Single(await controller.GetPricelistPeriodsByPlid(other));
        }

        [Fact]
        public async Task Channel_coefficients_multiply_the_spot_price_and_are_saved_with_the_plan()
        {
            var plan = new MediaPlan { Amrp1 = 2m, PricePerSecond = 3m };
            var term = new MediaPlanTerm { Spotcode = "A" };
            var spot = new SpotDTO(1, "A", "Spot A", 10, false);
            var converter = new MediaPlanConverter();
            // Trace: Amrp1 2 times price per second 3 times a 10-second spot gives 60, with both
            // coefficients at 1.
            Assert.Equal(60m, converter.CalculateTermSpotPrice(plan, term, spot));   // both start at 1

            plan.CoefA = 1.5m;
            plan.CoefB = 0.5m;
            // The coefficients multiply the price: 60 × 1.5 × 0.5 = 45.
            Assert.Equal(45m, converter.CalculateTermSpotPrice(plan, term, spot));

            int cmpid = await NewCampaign(), chid = await NewChannel();
            // The plan is inserted without a version and is still read back under version 1, with
            // both coefficients at 1.
            int xmpid = await Scalar("INSERT INTO mediaplan (cmpid, chid, name) VALUES (@cmpid, @chid, 'program') RETURNING xmpid", new { cmpid, chid });
            var repository = new MediaPlanRepository(Db);
            var stored = Assert.Single(await repository.GetAllMediaPlansByCmpid(cmpid, 1));
            Assert.Equal((1m, 1m), (stored.CoefA, stored.CoefB));

            stored.CoefA = 1.25m;
            stored.CoefB = 0.8m;
            // The coefficients are saved as part of the plan update.
            Assert.True(await repository.UpdateMediaPlan(stored));
            var reread = Assert.Single(await repository.GetAllMediaPlansByCmpid(cmpid, 1));
            Assert.Equal((1.25m, 0.8m), (reread.CoefA, reread.CoefB));
        }
    }
}
