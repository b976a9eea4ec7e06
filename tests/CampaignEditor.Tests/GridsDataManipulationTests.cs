/*
 * Builds a GridsDataManipulation over a three-day, two-channel media plan and checks the grids it
 * derives. These are per-channel, per-day buckets plus a totals bucket and a total channel with
 * chid -1, narrowed by channel selection and day part. It also checks the realization modes
 * against the plan up to a separation date, and the weekly rows of WeeklyGridsData. Each test
 * calls RecalculateGoals before reading Data or DayPartData, and the realization test calls
 * AddRealizations before switching modes.
 */
using CampaignEditor.Helpers;
using CampaignEditor.UserControls.ForecastGrids;
using CampaignEditor.UserControls.ForecastGrids.VeltaLix;
using Database.DTOs.CampaignDTO;
using Database.DTOs.ChannelDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.DPTimeDTO;
using Database.DTOs.SpotDTO;
using Database.DTOs.TargetDTO;
using Database.Entities;
using Xunit;

namespace CampaignEditor.Tests
{
    public class GridsDataManipulationTests
    {
        // A three-day campaign on two channels with a 30 s spot 'A' and a 15 s spot 'B'.
        private static readonly DateOnly Day1 = new DateOnly(2024, 3, 1);
        private readonly ChannelDTO _ch1 = new ChannelDTO(1, "One", true) { chrdsid = 11 };
        private readonly ChannelDTO _ch2 = new ChannelDTO(2, "Two", true) { chrdsid = 12 };
        private readonly SpotDTO _spotA = new SpotDTO(7, "A", "Thirty", 30, false);
        private readonly SpotDTO _spotB = new SpotDTO(7, "B", "Fifteen", 15, false);
        private readonly DayPartDTO _morning = new DayPartDTO(5, 1, "Morning", "1234567", true);

        /// <summary>
        /// Assembles the forecast data every test shares and selects both channels before
        /// returning, so Data starts with both channels present; selecting fewer later leaves only
        /// those plus the total channel.
        /// </summary>
        private GridsDataManipulation Create(params MediaPlanTuple[] tuples)
        {
            var forecastData = new MediaPlanForecastData
            {
                Campaign = new CampaignDTO { cmpid = 7, cmpsdate = "20240301", cmpedate = "20240303" },
                Channels = new List<ChannelDTO> { _ch1, _ch2 },
                Spots = new List<SpotDTO> { _spotA, _spotB },
                Targets = new List<TargetDTO> { new TargetDTO() },
                DayPartsDict = new Dictionary<DayPartDTO, List<DPTimeDTO>>
                {
                    [_morning] = new List<DPTimeDTO> { new DPTimeDTO { stime = "06:00", etime = "11:59" } }
                }
            };
            var gdm = new GridsDataManipulation(forecastData, new MediaPlanConverter(), new ObservableRangeCollection<MediaPlanTuple>(tuples));
            gdm.SelectedChannelsChanged(new[] { _ch1, _ch2 });
            return gdm;
        }

        // Amrp1 2, 1 per second: spot A costs 60, spot B 30.
        private static MediaPlanTuple Plan(int chid, string blocktime, params string?[] spotcodes)
        {
            // xmpid and chid both take the channel number, and each term reuses it as Xmpid, which
            // ties the term to its plan.
            var plan = new MediaPlan { xmpid = chid, chid = chid, Blocktime = blocktime, Amrp1 = 2m, Amrpsale = 4m, PricePerSecond = 1m };
            // Term i falls on Day1 plus i days; a null code leaves that day with no term, while an
            // empty string still creates a term whose code names no spot.
            var terms = spotcodes.Select((code, i) => code == null ? null : new MediaPlanTerm { Xmpid = chid, Date = Day1.AddDays(i), Spotcode = code }).ToArray();
            return new MediaPlanTuple(plan, terms);
        }

        [Fact]
        public void Planned_data_has_daily_buckets_a_totals_bucket_and_a_total_channel()
        {
            // Channel 1 airs A on day 0 and A plus B on day 2; channel 2 airs B on day 0, an
            // empty-coded term on day 1 and nothing on day 2.
            var gdm = Create(Plan(1, "08:00", "A", null, "AB"), Plan(2, "20:00", "B", "", null));

            gdm.RecalculateGoals();

            var data = gdm.Data;
            Assert.Equal(new[] { 1, 2, -1 }, data.Keys.Select(c => c.chid));
            var ch1 = data[_ch1];
            // Day1.AddDays(3) lies past the campaign's last day and is the bucket that sums all
            // three days.
            Assert.Equal(new[] { Day1, Day1.AddDays(1), Day1.AddDays(2), Day1.AddDays(3) }, ch1.Keys);
            Assert.Equal(1, ch1[Day1][_spotA].Insertations);
            Assert.Equal(60m, ch1[Day1][_spotA].Budget);
            // Channel 1's totals bucket holds two A airings, so Grp is 2 × Amrp1 2 = 4 and GrpSale
            // is 2 × Amrpsale 4 = 8.
            Assert.Equal(2, ch1[Day1.AddDays(3)][_spotA].Insertations);
            Assert.Equal(4m, ch1[Day1.AddDays(3)][_spotA].Grp);
            Assert.Equal(8m, ch1[Day1.AddDays(3)][_spotA].GrpSale);
            // A 15 s airing counts half an equivalent GRP.
            Assert.Equal(1m, ch1[Day1.AddDays(3)][_spotB].EqGrp1);

            var total = data.Single(kv => kv.Key.chid == -1).Value;
            // The total channel adds channel 1's day-2 B to channel 2's day-0 B, giving 2 airings
            // at 30 each; the empty-coded term adds nothing.
            Assert.Equal(2, total[Day1.AddDays(3)][_spotB].Insertations);
            Assert.Equal(60m, total[Day1.AddDays(3)][_spotB].Budget);
            Assert.Equal(1, total[Day1][_spotB].Insertations);

            // Plans are split into the client day part their block time falls in.
            var dayParts = gdm.DayPartData.Single(kv => kv.Key.chid == -1).Value[Day1.AddDays(3)][_spotB];
            // Channel 1's B at 08:00 falls inside the 06:00–11:59 morning part, while channel 2's
            // B at 20:00 lands in the entry with dpid -1.
            Assert.Equal(1, dayParts[_morning].Insertations);
            Assert.Equal(1, dayParts.Single(kv => kv.Key.dpid == -1).Value.Insertations);
        }

        [Fact]
        public void Selection_and_day_part_filter_narrow_the_data()
        {
            // Channel 1 carries three A airings and channel 2 one, so the total bucket holds 4
            // with both selected.
            var gdm = Create(Plan(1, "08:00", "A", "A", "A"), Plan(2, "08:00", "A", null, null));
            gdm.RecalculateGoals();
            int raised = 0;
            // The handler is attached after RecalculateGoals, so only the four calls below are
            // counted, one event each.
            gdm.DataChanged += (_, _) => raised++;

            gdm.SelectedChannelsChanged(new[] { _ch2 });
            Assert.Equal(new[] { 2, -1 }, gdm.Data.Keys.Select(c => c.chid));
            // With only channel 2 selected, the total channel holds just its single airing.
            Assert.Equal(1, gdm.Data.Single(kv => kv.Key.chid == -1).Value[Day1.AddDays(3)][_spotA].Insertations);

            gdm.SelectedChannelsChanged(new[] { _ch1, _ch2 });
            gdm.ChangeDayPartForShowing(new DayPartDTO(-1, 1, "", "1234567", true));
            // Every plan airs at 08:00 inside the morning part, so the dpid -1 filter leaves
            // nothing.
            Assert.Equal(0, gdm.Data.Single(kv => kv.Key.chid == -1).Value[Day1.AddDays(3)][_spotA].Insertations);

            gdm.ChangeDayPartForShowing(new DayPartDTO(-2, 1, "All day parts", "1234567", true));
            // dpid -2 lifts the filter and all 4 airings return.
            Assert.Equal(4, gdm.Data.Single(kv => kv.Key.chid == -1).Value[Day1.AddDays(3)][_spotA].Insertations);
            Assert.Equal(4, raised);
        }

        [Fact]
        public void Modes_compare_realizations_with_the_plan_up_to_the_separation_date()
        {
            // One A airing a day on channel 1, so the plan totals 3 airings, Grp 6 and budget 180.
            var gdm = Create(Plan(1, "08:00", "A", "A", "A"));
            gdm.RecalculateGoals();
            var realized = new ObservableRangeCollection<MediaPlanRealized>
            {
                new MediaPlanRealized { chid = 11, date = Day1, spotcode = "A", status = 1, amrp1 = 3m, price = 50m, stime = "08:10" },
                new MediaPlanRealized { chid = 11, date = Day1, spotcode = "A", status = 3, amrp1 = 1m, price = 40m, stime = "08:20" },
                new MediaPlanRealized { chid = 11, date = Day1, spotcode = "A", status = 5, amrp1 = 9m, price = 90m, stime = "08:30" },
            };
            DateOnly? announced = null;
            gdm.RealizationsAdded += (_, e) => announced = e.Date;

            // The date passed here becomes SeparationDate and is handed to RealizationsAdded
            // handlers; the plan is compared only up to it, which here covers just day 0.
            gdm.AddRealizations(realized, Day1);
            Assert.Equal(Day1, announced);
            Assert.Equal(Day1, gdm.SeparationDate);

            SpotGoals Totals() => gdm.Data[_ch1][Day1.AddDays(3)][_spotA];

            gdm.ChangeDataForShowing("realized");
            // Status 3 rates but is not paid, status 5 counts nothing.
            Assert.Equal((2, 4m, 50m), (Totals().Insertations, Totals().Grp, Totals().Budget));
            Assert.False(gdm.UseDelta);

            gdm.ChangeDataForShowing("difference");
            // Realized minus plan through Day1 gives 2 − 1 = 1 airing, 4 − 2 = 2 Grp and 50 − 60 =
            // −10 budget.
            Assert.Equal((1, 2m, -10m), (Totals().Insertations, Totals().Grp, Totals().Budget));

            gdm.ChangeDataForShowing("togo");
            // Whole plan minus realized gives 3 − 2 = 1, 6 − 4 = 2 and 180 − 50 = 130.
            Assert.Equal((1, 2m, 130m), (Totals().Insertations, Totals().Grp, Totals().Budget));

            gdm.ChangeDataForShowing("realizedplanned");
            Assert.True(gdm.UseDelta);
            // This mode keeps the realized values, puts the plan through the separation date in
            // the P fields and sets UseDelta for the weekly rows.
            Assert.Equal((2, 1, 4m, 2m), (Totals().Insertations, Totals().InsertationsP, Totals().Grp, Totals().GrpP));

            gdm.ChangeDataForShowing("differenceapproved");
            // The difference goes into Insertations while the P fields still hold the plan through
            // Day1, one airing costing 60.
            Assert.Equal((1, 1, 60m), (Totals().Insertations, Totals().InsertationsP, Totals().BudgetP));

            gdm.ChangeDataForShowing("planned");
            // Planned mode shows the whole plan again, three airings at 60, ignoring the
            // separation date.
            Assert.Equal((3, 180m), (Totals().Insertations, Totals().Budget));
        }

        [Fact]
        public void Weekly_rows_give_values_with_a_total_row_then_shares()
        {
            // Two weeks of two spots each, with Grp as the metric read below.
            var weeks = new List<List<SpotGoals>>
            {
                new() { new SpotGoals { Grp = 3m }, new SpotGoals { Grp = 1m } },
                new() { new SpotGoals { Grp = 1m }, new SpotGoals { Grp = 3m } },
            };

            var rows = new WeeklyGridsData(1, weeks).GetRows(WeeklyGridsData.Metric.GRP);

            // Six rows: one per week, the total row, one share row per week, then the total share
            // row.
            Assert.Equal(6, rows.Count);
            // A value row lists each spot's value and then their sum, 3 + 1 = 4.
            Assert.Equal(new[] { "3", "1", "4" }, rows[0].Values);
            Assert.Equal(new[] { "4", "4", "8" }, rows[2].Values);
            // Each share divides by the total row's column, giving 3/4, 1/4 and 4/8.
            Assert.Equal(new[] { "75%", "25%", "50%" }, rows[3].Values);
            Assert.Equal(new[] { "100%", "100%", "100%" }, rows[5].Values);
        }

        [Fact]
        public void Weekly_rows_in_delta_mode_divide_by_the_planned_values()
        {
            var weeks = new List<List<SpotGoals>> { new() { new SpotGoals { Budget = 120m, BudgetP = 100m }, new SpotGoals { Budget = 5m } } };

            var rows = new WeeklyGridsData(1, weeks, useDelta: true).GetRows(WeeklyGridsData.Metric.Budget);

            // With one week, row 2 is that week's share row, and in delta mode it divides each
            // value by its planned counterpart. That gives 120/100 = 120%, 0% for 5 against a zero
            // plan, and 125/100 = 125% for the sum.
            Assert.Equal(new[] { "120%", "0%", "125%" }, rows[2].Values);
        }
    }
}
