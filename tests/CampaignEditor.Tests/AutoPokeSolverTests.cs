/*
 * Tests drive the per-channel and per-day-part AutoPoke solver workers against small hand-built
 * term sets. A shared helper builds one configuration spanning five days from D0, with one
 * channel, one weighted spot and two equally weighted day parts. Each test builds terms through
 * Term, drains a worker through TakeAll, and then checks which terms were taken, in what order and
 * with what totals. Term ids rise per test instance, which lets tests compare term sets by id.
 */
using CampaignEditor.AutoPoke;
using Database.DTOs.ChannelDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.SpotDTO;
using Xunit;

namespace CampaignEditor.Tests
{
    // The solver path of AutoPoke.Poke(): a PokeConfiguration from the window's choices and PokeTerms
    // built per media plan term (entities keyed by the spotcode's first character), taken per channel
    // by IterativeSolverChannelWorker.TakeNext as IterativePokeSolver.Solve does.
    public class AutoPokeSolverTests
    {
        /// <summary>
        /// Base day; terms are placed by a day offset from it, and the default configuration covers
        /// D0 through D0+4.
        /// </summary>
        static readonly DateOnly D0 = new DateOnly(2030, 3, 4);
        static readonly ChannelDTO Channel = new ChannelDTO(7, "TV One", true);
        static readonly SpotDTO SpotA = new SpotDTO(1, "A", "Spot A", 30, false);
        static readonly SpotDTO SpotB = new SpotDTO(1, "B", "Spot B", 20, false);
        static readonly DayPartDTO Morning = new DayPartDTO(11, 1, "Morning", "1234567", true);
        static readonly DayPartDTO Evening = new DayPartDTO(12, 1, "Evening", "1234567", true);
        /// <summary>
        /// xUnit creates a new class instance for each test, so term ids restart at 1 in every
        /// test.
        /// </summary>
        int nextTermId = 1;

        /// <summary>
        /// The day-part coefficients Morning 0.5 and Evening 0.5 are always set, but the flag in
        /// DayPartCoefs decides whether the worker is told to use them, with GRP as the goal.
        /// </summary>
        static PokeConfiguration Configuration(bool useDayPartCoefs)
        {
            return new PokeConfiguration
            {
                startDate = D0,
                endDate = D0.AddDays(4),
                channelCoefs = new() { [Channel] = 1m },
                spotCoefs = new() { [SpotA] = 1m },
                dayPartCoefs = new() { [Morning] = 0.5m, [Evening] = 0.5m },
                DayPartCoefs = Tuple.Create(useDayPartCoefs, PokeConfiguration.CoefsGoals.GRP),
            };
        }

        /// <summary>
        /// The spots given become the term's entities, keyed by the first character of each
        /// spotcode; two spots sharing that character would make ToDictionary throw. With no spots
        /// given, SpotA is used.
        /// </summary>
        PokeTerm Term(int day, int dpid, int cpspp, params SpotDTO[] spots)
        {
            var term = new PokeTerm(100, nextTermId++, D0.AddDays(day), dpid, Channel.chid, cpspp);
            // Every entity of a term gets the same values, so the spot choice does not change the
            // numbers; the test totals rest on the 1.5 figure.
            term.SetDictionary((spots.Length == 0 ? new[] { SpotA } : spots)
                .ToDictionary(s => s.spotcode[0], s => new PokeEntity(1.5m, cpspp * 30m, term)));
            return term;
        }

        /// <summary>
        /// Drains the worker until TakeNext returns null; this only ends if the worker eventually
        /// returns null.
        /// </summary>
        static List<PokeEntity> TakeAll(IterativeSolverChannelWorker worker)
        {
            var taken = new List<PokeEntity>();
            for (var entity = worker.TakeNext(); entity != null; entity = worker.TakeNext())
                taken.Add(entity);
            return taken;
        }

        [Fact]
        public void Without_day_part_coefs_every_term_is_taken_once_even_after_one_day_runs_out()
        {
            // Day 0 has costs 500 and 400. Each of days 1 to 4 has four terms costing 300+10k+day,
            // and only the even k have a day part. That gives 2 + 16 = 18 terms.
            var terms = new List<PokeTerm> { Term(0, 11, 500), Term(0, 12, 400) };
            for (int day = 1; day < 5; day++)
                for (int k = 0; k < 4; k++)
                    terms.Add(Term(day, k % 2 == 0 ? 11 : -1, 300 + 10 * k + day));
            // The worker receives the terms sorted by ascending cpspp.
            var worker = new IterativeSolverChannelWorker(Channel, terms.OrderBy(t => t.cpspp).ToList(), Configuration(false));

            var taken = TakeAll(worker);

            Assert.Equal(18, taken.Count);
            Assert.All(terms, t => Assert.Equal(new[] { 'A' }, t.selectedSpotcodes));
            // the first round visits every day once, each at its cheapest term
            Assert.Equal(new[] { 400, 301, 302, 303, 304 }, taken.Take(5).Select(e => e.termParent.cpspp));
            // All 18 terms are taken once, and 18 × 1.5 gives the 27 GRP.
            Assert.Equal(18, worker.PokeStats.Ins);
            Assert.Equal(27m, worker.PokeStats.Grp);
        }

        [Fact]
        public void With_day_part_coefs_the_terms_run_out_without_error_and_terms_without_day_part_stay()
        {
            var terms = new List<PokeTerm>
            {
                Term(0, 11, 300), Term(0, 12, 310), Term(0, 12, 320), Term(0, 12, 330),
                Term(1, 12, 200), Term(1, 12, 210),
                Term(2, -1, 100), Term(2, -1, 110), // a day whose only terms have no day part
            };
            var worker = new IterativeSolverChannelWorker(Channel, terms.OrderBy(t => t.cpspp).ToList(), Configuration(true));

            var taken = TakeAll(worker);

            // Both sides are ordered by xmptermId, so only which terms were taken is compared, not
            // the order of taking.
            Assert.Equal(terms.Where(t => t.dpid != -1).OrderBy(t => t.xmptermId),
                taken.Select(e => e.termParent).OrderBy(t => t.xmptermId));
            Assert.All(terms.Where(t => t.dpid == -1), t => Assert.Empty(t.selectedSpotcodes));
            // A further call after the worker has run dry must still return null.
            Assert.Null(worker.TakeNext());
        }

        [Fact]
        public void A_day_that_falls_in_no_spot_window_still_takes_its_terms()
        {
            // 100 days and spot shares 0.3/0.3/0.1/0.3 by descending length leave day 66 between
            // the second and third spot's windows
            var spotC = new SpotDTO(1, "C", "Spot C", 25, false);
            var spotD = new SpotDTO(1, "D", "Spot D", 15, false);
            var configuration = Configuration(false);
            configuration.endDate = D0.AddDays(99);
            configuration.spotCoefs = new() { [SpotA] = 0.3m, [spotC] = 0.3m, [SpotB] = 0.1m, [spotD] = 0.3m };
            configuration.SpotCoefs = Tuple.Create(true, PokeConfiguration.CoefsGoals.GRP);
            // All three terms sit on day 66 and offer all four spots.
            var terms = Enumerable.Range(0, 3).Select(k => Term(66, 11, 300 + k, SpotA, SpotB, spotC, spotD)).ToList();

            var taken = TakeAll(new IterativeSolverChannelWorker(Channel, terms, configuration));

            Assert.Equal(3, taken.Count);
            // Each term ends up with exactly one selected spot.
            Assert.All(terms, t => Assert.Single(t.selectedSpotcodes));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void A_selected_channel_without_terms_gives_nothing(bool useDayPartCoefs)
        {
            var worker = new IterativeSolverChannelWorker(Channel, new List<PokeTerm>(), Configuration(useDayPartCoefs));

            Assert.Null(worker.TakeNext());
        }

        [Theory]
        [InlineData("AAB")]
        [InlineData("ABA")] // B's share drops when A is taken after it
        public void Spot_shares_count_each_take_once(string takes)
        {
            // Four terms share day 0 and the Morning day part, and each offers A and B.
            var terms = Enumerable.Range(0, 4).Select(k => Term(0, 11, 300 + k, SpotA, SpotB)).ToList();
            var worker = new IterativeSolverDayPartsWorker(D0, terms, Configuration(false), new List<DayPartDTO> { Morning, Evening },
                new Dictionary<SpotDTO, decimal> { [SpotA] = 0.5m, [SpotB] = 0.5m });

            foreach (var take in takes)
                worker.TakeNext(Morning, take == 'A' ? SpotA : SpotB);

            // A holds 2 of 3 GRP and B 1 of 3; one more B brings B to exactly its half
            Assert.Equal(Tuple.Create(true, (SpotDTO?)SpotB), worker.HasStrongSpotPreference(Morning));
            // Each take lands on the next unused term in list order, so the fourth term stays
            // empty.
            Assert.Equal(takes.ToCharArray(), terms.Take(3).SelectMany(t => t.selectedSpotcodes));
        }
    }
}
