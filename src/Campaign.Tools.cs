/*
 * Applies the campaign tools to the current selection. Each dialog's result is written into the
 * selected media plans or terms, and ApplyToolChanges then recomputes the touched plans, marks
 * them as changed and saves them through SaveAsync. Channel coefficients cover all plans of the
 * channels selected in the channel list, not the grid selection. Zero-majority changes only update
 * ForecastData's dictionary and redraw the grid. New or edited segment groups and CPP values are
 * passed on through EventLinker, so the other joined parts can reload. The editing tools return
 * early when the window is read-only.
 */
using CampaignEditor.Helpers;
using Database.DTOs.PricelistDTO;
using Database.DTOs.TargetDTO;
using Database.Entities;
using Microsoft.Extensions.DependencyInjection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CampaignEditor
{
    /// <summary>
    /// The campaign tools: each dialog's result is applied to the selected programs (plans) or day
    /// cells (terms), the plans are recalculated through MediaPlanConverter, saved and shown again.
    /// </summary>
    public partial class Campaign
    {
        // Segment groups made in this window: they can be edited and combined further.
        private readonly List<TargetDTO> _segmentTargets = new List<TargetDTO>();

        /// <summary>
        /// Recomputes the given plans with the spots of the forecast and queues them in
        /// _changedTuples. The terms go through TermsChanged, which recomputes their own plans,
        /// queues them and redraws the grid. SaveAsync then writes everything pending, including
        /// edits made before this tool ran.
        /// </summary>
        private async Task ApplyToolChanges(IEnumerable<MediaPlanTuple> tuples, IEnumerable<MediaPlanTerm> terms)
        {
            var calculating = new AutoPoke.CalculatingWindow { Owner = this };
            calculating.Show();
            // Yielding at background priority lets the calculating window render before the
            // synchronous recomputation below occupies the UI thread.
            await Dispatcher.Yield(DispatcherPriority.Background);
            foreach (var tuple in tuples)
            {
                MpConverter.ComputeExtraProperties(tuple, ForecastData.Spots);
                _changedTuples.Add(tuple);
            }
            TermsChanged(terms);
            calculating.Close();

            var saving = new LabelWindow("Saving changes...") { Owner = this };
            saving.Show();
            try
            {
                await SaveAsync();
            }
            finally
            {
                // The saving window is closed even when SaveAsync throws, so it is never left
                // open.
                saving.Close();
            }
        }

        private async void miExactRTG_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied once, so the count in the prompt and the plans that are
            // changed are the same set.
            var tuples = SelectedTuples.ToList();
            if (IsReadOnly || tuples.Count == 0)
                return;
            var exactRTG = new ExactRTG();
            // With one program its current Amrp1 is offered as the start value; with several
            // programs none is offered.
            exactRTG.Initialize($"RTG of {tuples.Count} selected program(s):", tuples.Count == 1 ? tuples[0].MediaPlan.Amrp1 : null);
            DialogHelper.ShowDialog(exactRTG, this);
            if (!exactRTG.changed)
                return;

            // The flags at indexes 0 to 3 select Amrp1, Amrp2, Amrp3 and Amrpsale, and each chosen
            // field gets the same new value.
            foreach (var mediaPlan in tuples.Select(tuple => tuple.MediaPlan))
            {
                if (exactRTG.attributesToSet[0]) mediaPlan.Amrp1 = exactRTG.newValue;
                if (exactRTG.attributesToSet[1]) mediaPlan.Amrp2 = exactRTG.newValue;
                if (exactRTG.attributesToSet[2]) mediaPlan.Amrp3 = exactRTG.newValue;
                if (exactRTG.attributesToSet[3]) mediaPlan.Amrpsale = exactRTG.newValue;
            }
            await ApplyToolChanges(tuples, Enumerable.Empty<MediaPlanTerm>());
        }

        private async void miChannelCoef_Click(object sender, RoutedEventArgs e)
        {
            var chids = SelectedChannels.Select(channel => channel.chid).ToHashSet();
            // The channel ids go into a HashSet, so each plan's channel is looked up in constant
            // time.
            var tuples = MediaPlanTuples.Where(tuple => chids.Contains(tuple.MediaPlan.chid)).ToList();
            if (IsReadOnly || tuples.Count == 0)
                return;
            // A start value is offered only when all plans share one CoefA. For example, values
            // 1.0 and 1.2 give two distinct entries, and so no start value.
            var current = tuples.Select(tuple => tuple.MediaPlan.CoefA).Distinct().ToList();
            var coefEdit = new ChannelCoefEdit();
            coefEdit.Initialize($"Coefficient of the programs of {string.Join(", ", SelectedChannels.Select(channel => channel.chname.Trim()))}:",
                true, current.Count == 1 ? current[0] : null);
            DialogHelper.ShowDialog(coefEdit, this);
            if (!coefEdit.Changed)
                return;

            foreach (var mediaPlan in tuples.Select(tuple => tuple.MediaPlan))
            {
                // Each run sets only one of the two coefficients, chosen by UseCoefA.
                if (coefEdit.UseCoefA)
                    mediaPlan.CoefA = coefEdit.NewValue;
                else
                    mediaPlan.CoefB = coefEdit.NewValue;
            }
            await ApplyToolChanges(tuples, Enumerable.Empty<MediaPlanTerm>());
        }

        private async void miReplaceSpots_Click(object sender, RoutedEventArgs e)
        {
            var terms = SelectedTerms.ToList();
            if (IsReadOnly || terms.Count == 0)
                return;
            var replaceSpots = new ReplaceSpots();
            // The dialog receives the set of upper-cased first letters of the non-empty spot
            // codes. For example, the codes "a1", "A2" and "b" give the letters A and B.
            replaceSpots.Initialize(ForecastData.Spots.Select(spot => spot.spotcode.Trim()).Where(code => code.Length > 0)
                .Select(code => char.ToUpper(code[0])).ToHashSet());
            DialogHelper.ShowDialog(replaceSpots, this);
            // When the dialog returns no original codes, nothing is replaced.
            if (replaceSpots.OriginalSpotcodes.Length == 0)
                return;

            var changed = new List<MediaPlanTerm>();
            // Only terms that contain the original substring are changed. Replace acts on every
            // occurrence, so "AAB" with "A" replaced by "C" becomes "CCB".
            foreach (var term in terms.Where(term => term.Spotcode != null && term.Spotcode.Contains(replaceSpots.OriginalSpotcodes)))
            {
                var spotcode = term.Spotcode!.Replace(replaceSpots.OriginalSpotcodes, replaceSpots.NewSpotcodes);
                // A term emptied by the replacement is stored as null rather than as an empty
                // string.
                term.Spotcode = spotcode.Length == 0 ? null : spotcode;
                changed.Add(term);
            }
            await ApplyToolChanges(Enumerable.Empty<MediaPlanTuple>(), changed);
        }

        private async void miZeroMajority_Click(object sender, RoutedEventArgs e)
        {
            if (IsReadOnly)
                return;
            var confidenceWindow = App.Services.GetRequiredService<CmpChnConfidenceWindow>();
            await confidenceWindow.Initialize(CurrentCampaign, ForecastData.Channels, ForecastData);
            DialogHelper.ShowDialog(confidenceWindow, this);
            if (!confidenceWindow.IsSaved)
                return;

            // A channel at the default keeps no stored row, and so none here.
            foreach (var row in confidenceWindow.Rows.Where(row => confidenceWindow.ChangedChannelIds.Contains(row.Chid)))
            {
                if (row.Confidence == MediaPlanForecastData.DefaultZeroMajorityPercent)
                    ForecastData.ChidZeroMajorityDict.Remove(row.Chid);
                else
                    ForecastData.ChidZeroMajorityDict[row.Chid] = row.Confidence;
            }
            // Nothing is saved or recalculated here; only the grid is redrawn so it shows the new
            // percentages.
            MediaPlanGrid.Refresh();
        }

        private void miNewSegmentGroup_Click(object sender, RoutedEventArgs e)
        {
            OpenSegmentGroup(null);
        }

        // Lists the segment groups (targets described as "(A)OPERATION(B)") that can be edited.
        private void miEditSegmentGroup_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            var menuItem = (MenuItem)sender;
            menuItem.Items.Clear();
            // The forecast's targets and those made in this window are joined and made distinct by
            // targid, so a target held in both lists shows once. The pattern accepts descriptions
            // such as "(x)OR(y)".
            foreach (var target in ForecastData.Targets.Concat(_segmentTargets).DistinctBy(t => t.targid)
                         .Where(target => Regex.IsMatch(target.targdesc.Trim(), @"^\((.*?)\)(AND|OR|COHABITANT)\((.*?)\)$")))
            {
                var item = new MenuItem { Header = target.targname.Trim() };
                item.Click += (_, _) => OpenSegmentGroup(target);
                menuItem.Items.Add(item);
            }
            // A disabled placeholder keeps the submenu from opening empty.
            if (menuItem.Items.Count == 0)
                menuItem.Items.Add(new MenuItem { Header = "(none)", IsEnabled = false });
        }

        private async void OpenSegmentGroup(TargetDTO? target)
        {
            if (IsReadOnly)
                return;
            // The four editable fields are copied before the dialog runs. Anonymous types compare
            // by value, so Equals below tells whether the dialog changed the target in place.
            var before = target == null ? null : new { target.targname, target.targown, target.targdesc, target.targdefp };
            var segmentGroup = App.Services.GetRequiredService<SegmentGroup>();
            segmentGroup.Initialize(CurrentCampaign, ForecastData.Targets.Concat(_segmentTargets).DistinctBy(t => t.targid), target);
            DialogHelper.ShowDialog(segmentGroup, this);
            // An edited target is changed in place by Save only.
            if (segmentGroup.NewTarget == null
                || target != null && Equals(before, new { target.targname, target.targown, target.targdesc, target.targdefp }))
                return;

            // Only new groups are kept in _segmentTargets; an edited group is already in one of
            // the two lists.
            if (target == null)
                _segmentTargets.Add(segmentGroup.NewTarget);
            tbStatus.Text = $"Target {segmentGroup.NewTarget.targname.Trim()} saved.";
            // The other parts joined to the campaign reload their targets before the report grids
            // are told.
            await EventLinker.TargetsChanged();
            // The Reach tab of each report grid filled so far; the others read the targets when first shown.
            foreach (var reportGrids in _reports.Keys)
                reportGrids.TargetsChanged();
        }

        private async void miCPPValues_Click(object sender, RoutedEventArgs e)
        {
            if (IsReadOnly)
                return;
            var cppValues = App.Services.GetRequiredService<CPPValues>();
            cppValues.Initialize(CurrentCampaign.tv);
            DialogHelper.ShowDialog(cppValues, this);
            if (!cppValues.IsSaved)
                return;

            // Only plid is set on the DTO passed on; its other fields stay at their defaults.
            await EventLinker.PricelistChanged(new PricelistDTO { plid = cppValues.Plid });
        }

        private void miCustomTable_Click(object sender, RoutedEventArgs e)
        {
            new CustomTableMaker.CustomTableMaker { Owner = this }.Show();
        }
    }
}
