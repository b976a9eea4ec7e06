/*
 * Unit tests of forecast helpers that need no database: spot prices and plan totals from
 * MediaPlanConverter, range updates of ObservableRangeCollection, lookups in
 * MediaPlanForecastData, and the time and week conversions of TimeFormat.
 */
using CampaignEditor.Helpers;
using Database.DTOs.ChannelDTO;
using Database.DTOs.ChannelGroupDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;
using System.Collections.Specialized;
using Xunit;

namespace CampaignEditor.Tests
{
    public class ForecastTests
    {
        /// <summary>
        /// Spots of 20 and 30 seconds used by the price tests.
        /// </summary>
        private static readonly SpotDTO SpotA = new SpotDTO(1, "A", "Spot A", 20, false);
        private static readonly SpotDTO SpotB = new SpotDTO(1, "B", "Spot B", 30, false);

        [Fact]
        public void Spot_price_is_amr_times_price_per_second_times_length_and_follows_Amrp1()
        {
            var converter = new MediaPlanConverter();
            var plan = new MediaPlan { Amrp1 = 2.5m, PricePerSecond = 4m };
            var term = new MediaPlanTerm { Date = new DateOnly(2025, 3, 1) };

            // 2.5 AMR times 4 per second times the 20 seconds of spot A gives 200.
            Assert.Equal(200m, converter.CalculateTermSpotPrice(plan, term, SpotA));
            plan.Amrp1 = 3m;   // AutoPoke raises Amrp1 to its minimum AMR before asking
            // 3 times 4 times the 30 seconds of spot B gives 360, so the price reads Amrp1 on each
            // call and does not change it.
            Assert.Equal(360m, converter.CalculateTermSpotPrice(plan, term, SpotB));
            Assert.Equal(3m, plan.Amrp1);
        }

        [Fact]
        public void Plan_airings_and_budget_come_from_the_codes_in_its_terms()
        {
            // Insertations and Price start at 99 to show that ComputeExtraProperties overwrites
            // them rather than adding to them.
            var plan = new MediaPlan { Amrp1 = 1m, PricePerSecond = 10m, Insertations = 99, Price = 99m };
            // The codes in "A/B" and "A$, C" are read as A, B, A and C. The null entry and the
            // term with no code add nothing.
            var tuple = new MediaPlanTuple(plan, new MediaPlanTerm?[]
            {
                new MediaPlanTerm { Spotcode = "A/B" }, null, new MediaPlanTerm { Spotcode = "A$, C" }, new MediaPlanTerm()
            });

            new MediaPlanConverter().ComputeExtraProperties(tuple, new[] { SpotA, SpotB });

            // A, B, A and C are four airings; C names no spot of the campaign and adds no price.
            Assert.Equal(4, plan.Insertations);
            // With AMR 1 and 10 per second, spot A costs 1 × 10 × 20 = 200 and spot B costs 1 × 10
            // × 30 = 300.
            Assert.Equal(200m + 300m + 200m, plan.Price);
        }

        [Fact]
        public void Range_updates_copy_the_items_and_raise_one_reset()
        {
            var collection = new ObservableRangeCollection<int>(new[] { 1 });
            var actions = new List<NotifyCollectionChangedAction>();
            collection.CollectionChanged += (_, e) => actions.Add(e.Action);
            var source = new List<int> { 2, 3 };

            // Clearing source after AddRange leaves the collection unchanged, so the items were
            // copied. Each range call raises one Reset rather than one event per item.
            collection.AddRange(source);
            source.Clear();
            Assert.Equal(new[] { 1, 2, 3 }, collection);

            collection.ReplaceRange(new[] { 7, 8, 9 });
            Assert.Equal(new[] { 7, 8, 9 }, collection);
            Assert.Equal(new[] { NotifyCollectionChangedAction.Reset, NotifyCollectionChangedAction.Reset }, actions);
        }

        [Fact]
        public void Forecast_data_lookups_fall_back_and_link_channels_of_non_national_groups()
        {
            var cable = new ChannelGroupDTO { chgrid = 1, chgrname = "Cable", IsNational = false };
            var national = new ChannelGroupDTO { chgrid = 2, chgrname = "National", IsNational = true };
            var data = new MediaPlanForecastData
            {
                ChidGlobalCHGroupDict = new() { [10] = cable, [11] = cable, [20] = national, [21] = national },
                ChidZeroMajorityDict = new() { [10] = 55 }
            };

            Assert.Equal(55, data.GetZeroMajorityPercent(10));
            // Channel 11 has no entry, so the default of 70 is used.
            Assert.Equal(70, data.GetZeroMajorityPercent(11));
            // Channels 10 and 11 share the non-national Cable group, so each links to the other
            // but not to itself. Channels of the national group are not linked.
            Assert.Equal(new[] { 11 }, data.GetLinkedChids(10));
            Assert.False(data.IsChannelLinked(20));
            // A channel with no group entry gets a group with chgrid -1 instead of an error.
            Assert.Equal(-1, data.GetChannelGroup(new ChannelDTO(30, "Other", true)).chgrid);
        }

        /// <summary>
        /// Hours alone get :00, three digits split as H:MM, and a comma or dot separates hours from
        /// minutes. A one-digit minute part is padded, spaces are trimmed, and hours past 23 stay
        /// as typed.
        /// </summary>
        [Theory]
        [InlineData("9", "09:00")]
        [InlineData("930", "09:30")]
        [InlineData("25,5", "25:05")]
        [InlineData(" 7.45 ", "07:45")]
        public void Typed_times_become_fixed_width(string typed, string expected)
        {
            Assert.Equal(expected, TimeFormat.ReturnGoodTimeFormat(typed));
        }

        [Fact]
        public void Bad_times_throw_and_times_outside_the_broadcast_day_are_invalid()
        {
            // Minutes over 59 and non-digit input throw ArgumentException.
            Assert.Throws<ArgumentException>(() => TimeFormat.ReturnGoodTimeFormat("9:75"));
            Assert.Throws<ArgumentException>(() => TimeFormat.ReturnGoodTimeFormat("ab"));
            // 25:30 is valid only when the second argument is true, and 05:59 is invalid even
            // then.
            Assert.True(TimeFormat.IsValidTimeFormat("25:30", true));
            Assert.False(TimeFormat.IsValidTimeFormat("25:30", false));
            Assert.False(TimeFormat.IsValidTimeFormat("05:59", true));
        }

        [Fact]
        public void Weeks_are_iso_weeks()
        {
            // ISO weeks: a Monday at the very end of December falls in week 1 of the next year,
            // and a Friday on the first of January falls in week 53 of the year before.
            Assert.Equal(1, TimeFormat.GetWeekOfYear(new DateOnly(2024, 12, 30)));
            Assert.Equal(53, TimeFormat.GetWeekOfYear(new DateTime(2021, 1, 1)));
            // Eight-digit year-month-day text is parsed into a DateOnly.
            Assert.Equal(new DateOnly(2025, 3, 1), TimeFormat.YMDStringToDateOnly("20250301"));
        }
    }
}
