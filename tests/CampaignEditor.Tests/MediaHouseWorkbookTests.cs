/*
 * Builds MediaHouseWorkbook rows from three plans and checks that each airing of a known spot on a
 * campaign channel becomes one row. Each row carries its price, ratings, week start, channel group
 * and day part.
 */
using CampaignEditor.GarveVia;
using Database.DTOs.CampaignDTO;
using Database.DTOs.ChannelDTO;
using Database.DTOs.ChannelGroupDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;
using Xunit;

namespace CampaignEditor.Tests
{
    public class MediaHouseWorkbookTests
    {
        [Fact]
        public void Rows_are_one_per_airing_with_price_ratings_week_group_and_day_part()
        {
            var spotA = new SpotDTO(7, "A", "Thirty", 30, false);
            var spotB = new SpotDTO(7, "B", "Fifteen", 15, false);
            var group = new ChannelGroupDTO { chgrid = 3, chgrname = "Cable" };
            var evening = new DayPartDTO(6, 1, "Evening", "1234567", true);
            var forecastData = new MediaPlanForecastData
            {
                Campaign = new CampaignDTO { cmpid = 7, cmpsdate = "20240301", cmpedate = "20240304" },
                Channels = new List<ChannelDTO> { new ChannelDTO(1, " One ", true), new ChannelDTO(2, "Two", true) },
                Spots = new List<SpotDTO> { spotA, spotB },
                ChidGlobalCHGroupDict = new Dictionary<int, ChannelGroupDTO> { [2] = group }
            };
            // Amrp1 2 at 1 per second: A costs 60, B 30. 2024-03-04 is a Monday.
            MediaPlanTuple Plan(int chid, DayPartDTO? dayPart, params string?[] codes) => new MediaPlanTuple(
                new MediaPlan { chid = chid, Blocktime = "20:00", Amrp1 = 2m, Amrp2 = 1m, Amrpsale = 4m, PricePerSecond = 1m, DayPart = dayPart },
                codes.Select((code, i) => code == null ? null : new MediaPlanTerm { Date = new DateOnly(2024, 3, 1).AddDays(i), Spotcode = code }).ToArray());

            // Channel 1 airs A on 1 March and a term coded B and Z on 4 March; channel 2 airs A on
            // 2 March in the evening part; channel 9 airs A on 1 March.
            var rows = new MediaHouseWorkbook(forecastData, new MediaPlanConverter())
                .GetData(new[] { Plan(1, null, "A", null, null, "B/Z"), Plan(2, evening, null, "A"), Plan(9, null, "A") });

            Assert.Equal(3, rows.Count);   // Z names no spot, channel 9 is none of the campaign's
            var (first, second, third) = (rows[0], rows[1], rows[2]);
            // The channel name is trimmed, and EUR is 30 s × 1 × Amrp1 2 = 60. For a 30 s spot the
            // equivalent values equal the raw ones, and Cpp is 60 / 2 = 30.
            Assert.Equal((new DateOnly(2024, 3, 1), "One", spotA, 60m, 2m, 2m, 4m, 4m, 30m), (first.Date, first.Channel, first.Spot, first.EUR, first.Grp1, first.EqGRP1, first.GrpSale, first.EqGRPSale, first.Cpp));
            // A 15 s B scales equivalents by 15/30, so EqGRP1 is 2 × 0.5 = 1 and EqGRP2 is 1 × 0.5
            // = 0.5.
            Assert.Equal((spotB, 30m, 1m, 0.5m, new DateOnly(2024, 3, 4)), (second.Spot, second.EUR, second.EqGRP1, second.EqGRP2, second.WeekFrom));
            // 1 March 2024 is a Friday, so its week starts on Monday 26 February.
            Assert.Equal(new DateOnly(2024, 2, 26), first.WeekFrom);
            // A plan with no day part gets the forecast's EmptyDayPart, and a channel missing from
            // ChidGlobalCHGroupDict gets a group named Other.
            Assert.Equal((forecastData.EmptyDayPart, "Other"), (first.DayPart, first.ChannelGroup.chgrname));
            Assert.Equal((evening, group), (third.DayPart, third.ChannelGroup));
        }
    }
}
