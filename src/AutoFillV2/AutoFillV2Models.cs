/*
 * Defines the plain data objects passed through the auto-fill. A scoped term ties a media plan
 * term to its date, group, channel and day part, and holds one metric bag of budget, GRP and
 * insertions per spotcode. Candidates and assignments pair a scoped term with a spotcode and its
 * metrics. A proposal carries the resulting operations, each naming a plan id, a term id and a
 * spotcode, together with its settings, the ids involved and string-keyed running totals.
 */
using Database.DTOs.ChannelDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;
using System;
using System.Collections.Generic;

namespace CampaignEditor.AutoFillV2
{
    public sealed class AutoFillV2MetricBag
    {
        public decimal Budget { get; init; } = decimal.Zero;
        public decimal Grp { get; init; } = decimal.Zero;
        /// <summary>
        /// Insertations defaults to one, so a bag built without values counts as a single insertion
        /// while budget and GRP count as zero.
        /// </summary>
        public decimal Insertations { get; init; } = decimal.One;

        public decimal GetValue(AutoFillV2MetricType metricType)
        {
            // Any metric other than Budget or Insertations falls through to the GRP value,
            // including GRP itself and any other enum value.
            return metricType switch
            {
                AutoFillV2MetricType.Budget => this.Budget,
                AutoFillV2MetricType.Insertations => this.Insertations,
                _ => this.Grp
            };
        }
    }

    public sealed class AutoFillV2ScopedTerm
    {
        public MediaPlanTuple Tuple { get; init; } = null!;
        public MediaPlanTerm Term { get; init; } = null!;
        public DateOnly Date { get; init; }
        public int TermIndex { get; init; }
        public string GroupKey { get; init; } = string.Empty;
        public string GroupName { get; init; } = string.Empty;
        public string ChannelKey { get; init; } = string.Empty;
        public string ChannelName { get; init; } = string.Empty;
        public string DayPartKey { get; init; } = string.Empty;
        public string DayPartName { get; init; } = string.Empty;
        public bool IsEditable { get; init; }
        public decimal PricePerSecond { get; init; }
        public decimal Amrp1 { get; init; }
        public int AmrConfidence { get; init; }
        /// <summary>
        /// Metrics keyed by spotcode character; each instance gets its own empty dictionary unless
        /// one is supplied at init.
        /// </summary>
        public Dictionary<char, AutoFillV2MetricBag> SpotMetrics { get; init; } = new Dictionary<char, AutoFillV2MetricBag>();

        /// <summary>
        /// Removes every dollar sign from the term's spotcode string, e.g. "A$B" gives "AB". A
        /// null, empty or whitespace spotcode gives an empty string.
        /// </summary>
        public string ExistingSpotcodes => string.IsNullOrWhiteSpace(this.Term.Spotcode) ? string.Empty : this.Term.Spotcode.Replace("$", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// Has the same shape as AutoFillV2Assignment: a scoped term, a spotcode and its metrics. The
    /// spotcode defaults to the null character.
    /// </summary>
    public sealed class AutoFillV2Candidate
    {
        public AutoFillV2ScopedTerm ScopedTerm { get; init; } = null!;
        public char Spotcode { get; init; } = '\0';
        public AutoFillV2MetricBag Metrics { get; init; } = new AutoFillV2MetricBag();
    }

    public sealed class AutoFillV2Assignment
    {
        public AutoFillV2ScopedTerm ScopedTerm { get; init; } = null!;
        public char Spotcode { get; init; } = '\0';
        public AutoFillV2MetricBag Metrics { get; init; } = new AutoFillV2MetricBag();
    }

    public sealed class AutoFillV2ProposalOperation
    {
        public int Xmpid { get; init; }
        public int Xmptermid { get; init; }
        public char Spotcode { get; init; }
    }

    public sealed class AutoFillV2Stats
    {
        public decimal TotalValue { get; set; }
        /// <summary>
        /// Each dictionary maps a string key to an accumulated value. The dictionaries are created
        /// once and exposed through getter-only properties, so callers fill them in place rather
        /// than replacing them.
        /// </summary>
        public Dictionary<string, decimal> GroupValues { get; } = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> ChannelValues { get; } = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> DayValues { get; } = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> ChannelDateValues { get; } = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> DayPartValues { get; } = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> ChannelDayPartValues { get; } = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> IntervalValues { get; } = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> SpotValues { get; } = new Dictionary<string, decimal>();
        public Dictionary<string, decimal> IntervalSpotValues { get; } = new Dictionary<string, decimal>();
    }

    public sealed class AutoFillV2Proposal
    {
        public AutoFillV2MetricType MetricType { get; init; }
        public AutoFillV2IntervalMode IntervalMode { get; init; }
        public decimal DesiredValue { get; init; }
        public bool OverwriteExisting { get; init; }
        public bool StoppedEarly { get; init; }
        /// <summary>
        /// These collections default to empty arrays, so an unset proposal reads as having no
        /// operations or ids rather than null.
        /// </summary>
        public IReadOnlyList<AutoFillV2ProposalOperation> Operations { get; init; } = Array.Empty<AutoFillV2ProposalOperation>();
        public IReadOnlyCollection<int> TargetTupleIds { get; init; } = Array.Empty<int>();
        public IReadOnlyCollection<int> ScopedTermIds { get; init; } = Array.Empty<int>();
        public AutoFillV2Stats Stats { get; init; } = new AutoFillV2Stats();
    }
}
