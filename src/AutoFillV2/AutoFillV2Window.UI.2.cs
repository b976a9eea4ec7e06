#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;

namespace CampaignEditor.AutoFillV2
{
    public partial class AutoFillV2Window
    {
        private sealed partial class RefinementSession
        {
            internal bool RefinePairSwapWithinBudget(IReadOnlyCollection<string> channelKeys, IReadOnlyCollection<DateOnly> bucketDates, string groupKey)
            {
                // A paired swap needs at least two channels, and nothing is tried once the time
                // budget is spent.
                if (refinementStopwatch.Elapsed >= refinementBudget || channelKeys.Count <= 1)
                {
                    return false;
                }

                ResetRefinementAnchor();
                // The weekly cap on low-confidence terms is eased only when refinement has already
                // improved the stats.
                var relaxLowConfidenceWeeklyCap = RefinementMadeMeaningfulImprovement(currentStatsByMetric) ||
                                                  HasMeaningfulIntervalImprovement(currentStatsByMetric);
                var currentBlockIds = currentAssignments.Select(static x => x.ScopedTerm.Term.Xmptermid).ToHashSet();
                // Each candidate's penalty is computed once here against the plan as it stands.
                // Channels with fewer than two bucket counts can't be rebalanced and are dropped.
                // Only the eight with the largest max-minus-mean excess are tried, which keeps the
                // nested search bounded.
                var overConcentrated = channelKeys.Select(channelKey =>
                {
                    List<(DateOnly Date, int Count)> counts = GetBucketCounts(channelKey, bucketDates);
                    if (counts.Count <= 1)
                    {
                        return null;
                    }

                    return new
                    {
                        ChannelKey = channelKey,
                        Counts = counts,
                        Average = counts.Average(static item => (decimal)item.Count),
                        MinCount = counts.Min(static item => item.Count),
                        MaxCount = counts.Max(static item => item.Count),
                        Penalty = GetConcentrationPenalty(currentAssignments, channelKey, bucketDates)
                    };
                }).Where(static item => item is not null).Select(static item => item!).OrderByDescending(static item => item.MaxCount - item.Average).Take(8).ToList();
                foreach (var primary in overConcentrated)
                {
                    // Busy days are those above the mean, plus the maximum day, which keeps at
                    // least one day when counts are tied. The three farthest from the mean come
                    // first, and ties go by count and then by date so the order stays fixed.
                    var overDates = primary.Counts.Where(item => (decimal)item.Count > primary.Average || item.Count == primary.MaxCount).OrderByDescending(item => GetCountDeviation(item.Count, primary.Average, 1m)).ThenByDescending(static item => item.Count).ThenBy(static item => item.Date).Take(3).ToList();
                    // Quiet days mirror the busy ones: below the mean or at the minimum, three at
                    // most, chosen the same way.
                    var underDates = primary.Counts.Where(item => (decimal)item.Count < primary.Average || item.Count == primary.MinCount).OrderByDescending(item => GetCountDeviation(item.Count, primary.Average, 1m)).ThenBy(static x => x.Count).ThenBy(static x => x.Date).Take(3).ToList();
                    foreach (var overDate in overDates)
                    {
                        foreach (var underDate in underDates)
                        {
                            // A gap of one is skipped because moving a spot would only flip which
                            // day is heavier, e.g. counts 4 and 3 become 3 and 4 with no gain.
                            if (overDate.Date == underDate.Date || overDate.Count - underDate.Count <= 1)
                            {
                                continue;
                            }

                            // Locked terms are never moved. The five removals with the highest
                            // removal penalty are tried first.
                            var primaryRemovables = currentAssignments.Where(assignment => assignment.ScopedTerm.ChannelKey == primary.ChannelKey && assignment.ScopedTerm.Date == overDate.Date && !lockedTermIdSet.Contains(assignment.ScopedTerm.Term.Xmptermid)).OrderByDescending(assignment => GetRemovalPenalty(assignment, currentAssignments, currentStatsByMetric)).Take(5).ToList();
                            // A partner must also be heavy on the primary's busy day and light on
                            // its quiet day by more than one, so its opposite move evens out its
                            // own days instead of crowding them.
                            var partners = overConcentrated.Where(other => other.ChannelKey != primary.ChannelKey).Select(other => new { Other = other, OtherOverCount = other.Counts.First(item => item.Date == overDate.Date).Count, OtherUnderCount = other.Counts.First(item => item.Date == underDate.Date).Count }).Where(static item => item.OtherOverCount - item.OtherUnderCount > 1).OrderByDescending(static item => item.OtherOverCount - item.OtherUnderCount).ThenByDescending(static item => item.Other.Penalty).Take(5).ToList();

                            foreach (var partnerPair in partners)
                            {
                                var partner = partnerPair.Other;
                                // The partner removes on the primary's quiet day and replaces on
                                // its busy day, which is the opposite of the primary's move.
                                var partnerRemovable = currentAssignments.Where(assignment => assignment.ScopedTerm.ChannelKey == partner.ChannelKey && assignment.ScopedTerm.Date == underDate.Date && !lockedTermIdSet.Contains(assignment.ScopedTerm.Term.Xmptermid)).OrderByDescending(assignment => GetRemovalPenalty(assignment, currentAssignments, currentStatsByMetric)).Take(5).ToList();
                                foreach (var primaryRemoval in primaryRemovables)
                                {
                                    var primaryRemovalOptions = GetRefinementReplacementOptions(primary.ChannelKey, underDate.Date, primaryRemoval, currentBlockIds, relaxLowConfidenceWeeklyCap);
                                    foreach (var partnerRemoval in partnerRemovable)
                                    {
                                        var partnerReplacementOptions = GetRefinementReplacementOptions(partner.ChannelKey, overDate.Date, partnerRemoval, currentBlockIds, relaxLowConfidenceWeeklyCap);
                                        foreach (var primaryReplacement in primaryRemovalOptions)
                                        {
                                            foreach (var partnerReplacement in partnerReplacementOptions)
                                            {
                                                // Both channels picking the same replacement term
                                                // would place one block twice, so that pairing is
                                                // skipped.
                                                if (primaryReplacement.ScopedTerm.Term.Xmptermid == partnerReplacement.ScopedTerm.Term.Xmptermid)
                                                {
                                                    continue;
                                                }

                                                // Both removed ids count as freed, so a replacement
                                                // may reuse the term the other channel just gave up;
                                                // any other id already in the plan is rejected, so
                                                // no block is placed twice.
                                                var postRemovalIds = new HashSet<int> { primaryRemoval.ScopedTerm.Term.Xmptermid, partnerRemoval.ScopedTerm.Term.Xmptermid };
                                                if ((!postRemovalIds.Contains(primaryReplacement.ScopedTerm.Term.Xmptermid) &&
                                                     currentBlockIds.Contains(primaryReplacement.ScopedTerm.Term.Xmptermid)) ||
                                                    (!postRemovalIds.Contains(partnerReplacement.ScopedTerm.Term.Xmptermid) &&
                                                     currentBlockIds.Contains(partnerReplacement.ScopedTerm.Term.Xmptermid)))
                                                {
                                                    continue;
                                                }

                                                // The current side uses the penalties cached when
                                                // the candidate list was built; this is valid only
                                                // because the loop returns as soon as any swap is
                                                // applied, so the plan never changes under these
                                                // cached values.
                                                var currentPenalty = primary.Penalty + partnerPair.Other.Penalty;
                                                if (!string.IsNullOrWhiteSpace(groupKey))
                                                {
                                                    // The coverage overshoot gets the same 0.20 weight
                                                    // on both sides, so a swap that evens out days but
                                                    // overshoots coverage can still lose.
                                                    currentPenalty += GetChannelWeightCoverageOvershoot(currentAssignments, groupKey, bucketDates) * 0.20m;
                                                }
                                                else
                                                {
                                                    currentPenalty += GetGlobalChannelSpotCoverageOvershoot(currentAssignments, bucketDates) * 0.20m;
                                                }

                                                // Removals match by reference, so only these two
                                                // exact assignment objects leave the plan, even if
                                                // other entries carry equal data.
                                                var candidateAssignments = currentAssignments.Where(assignment => !ReferenceEquals(assignment, primaryRemoval) && !ReferenceEquals(assignment, partnerRemoval)).ToList();
                                                candidateAssignments.Add(BuildRefinementAssignment(primaryReplacement));
                                                candidateAssignments.Add(BuildRefinementAssignment(partnerReplacement));
                                                var candidatePenalty = GetConcentrationPenalty(candidateAssignments, primary.ChannelKey, bucketDates) + GetConcentrationPenalty(candidateAssignments, partner.ChannelKey, bucketDates);
                                                if (!string.IsNullOrWhiteSpace(groupKey))
                                                {
                                                    candidatePenalty += GetChannelWeightCoverageOvershoot(candidateAssignments, groupKey, bucketDates) * 0.20m;
                                                }
                                                else
                                                {
                                                    candidatePenalty += GetGlobalChannelSpotCoverageOvershoot(candidateAssignments, bucketDates) * 0.20m;
                                                }

                                                // The first accepted swap ends the pass. The caller
                                                // can run it again, and each call starts from the
                                                // then current plan.
                                                if (TryApplyRefinementCandidateSet(candidateAssignments, currentPenalty, candidatePenalty, 720m))
                                                {
                                                    return true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return false;
            }
        }
    }
}
