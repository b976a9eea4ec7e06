using CampaignEditor.AutoFillV2;
using CampaignEditor.Helpers;
using Database.Entities;
using System.Windows;

namespace CampaignEditor
{
    public partial class Campaign
    {
        /// <summary>
        /// Opens Auto fill on the selected day cells of the media plan (their plans and days), or on
        /// every shown plan and day when no day cell is selected.
        /// </summary>
        private async void miAutoFill_Click(object sender, RoutedEventArgs e)
        {
            if (IsReadOnly)
                return;

            var selectedTerms = SelectedTerms.ToList();
            var selectedTuples = selectedTerms.Count == 0 ? null : SelectedTuples.ToList();
            var termIndices = selectedTuples == null
                ? new List<int>()
                : selectedTuples.SelectMany(tuple => selectedTerms.Select(term => Array.IndexOf(tuple.Terms, term)))
                    .Where(index => index >= 0).Distinct().ToList();
            var request = new AutoFillV2RequestedEventArgs(termIndices, selectedTuples);

            var autoFill = new AutoFillV2Window();
            autoFill.Initialize(ForecastData, request.SelectedTuples ?? VisibleTuples, SelectedChannels, MpConverter,
                request.SelectedTermIndices, null, false, false, false);
            if (DialogHelper.ShowDialog(autoFill, this) == true && autoFill.AcceptedProposal is { } proposal)
                await ApplyAutoFill(proposal);
        }

        /// <summary>
        /// Writes an accepted proposal into the plans: with overwrite the editable (future) terms of
        /// its scope lose their spots first, then each operation adds its spot code to its term. The
        /// terms are saved at once with their recalculated plans.
        /// </summary>
        private async Task ApplyAutoFill(AutoFillV2Proposal proposal)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            var tuples = MediaPlanTuples.Where(tuple => proposal.TargetTupleIds.Contains(tuple.MediaPlan.xmpid)).ToList();
            var changedTerms = new HashSet<MediaPlanTerm>();

            if (proposal.OverwriteExisting)
            {
                foreach (var term in tuples.SelectMany(tuple => tuple.Terms).OfType<MediaPlanTerm>()
                             .Where(term => term.Date > today && proposal.ScopedTermIds.Contains(term.Xmptermid) && !string.IsNullOrEmpty(term.Spotcode)))
                {
                    term.Spotcode = null;
                    changedTerms.Add(term);
                }
            }

            foreach (var operation in proposal.Operations)
            {
                var term = tuples.FirstOrDefault(tuple => tuple.MediaPlan.xmpid == operation.Xmpid)?.Terms
                    .FirstOrDefault(item => item?.Xmptermid == operation.Xmptermid);
                if (term == null)
                    continue;
                term.Spotcode = (term.Spotcode ?? string.Empty) + operation.Spotcode;
                changedTerms.Add(term);
            }

            await ApplyToolChanges(Enumerable.Empty<MediaPlanTuple>(), changedTerms);
        }
    }
}
