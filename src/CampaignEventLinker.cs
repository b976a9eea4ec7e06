/*
 * Routes campaign edit events to whichever of three parts are registered: a validation view, a
 * forecast view and a grid data manipulator. The Add methods store each part in a field, and every
 * event method checks for null and skips parts that are missing. Registration order matters: grids
 * must be added before validation, or validation's channel and group selection handlers are never
 * subscribed. Multi-part events run in a fixed order, such as grids, then forecast, then
 * validation for targets. The file also defines event args carrying a seasonality-rating flag.
 */
using CampaignEditor.Helpers;
using CampaignEditor.UserControls;
using CampaignEditor.UserControls.ForecastGrids;
using Database.DTOs.PricelistDTO;
using Database.Entities;
using Database.Results;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace CampaignEditor
{
    public class CampaignEventLinker
    {
        private CampaignValidation validation;
        private CampaignForecast forecast;
        public GridsDataManipulation gridsDataManipulation;
        /// <summary>
        /// Set by UpdateLatestPlanned; CheckPlanned returns it only when a forecast is registered.
        /// </summary>
        private ObservableRangeCollection<MediaPlanTuple> latestSentVersionData;

        #region registers
        /// <summary>
        /// A null argument returns early, so an earlier registered forecast stays in place.
        /// </summary>
        public void AddForecast(CampaignForecast forecast = null)
        {
            if (forecast == null)
                return;

            this.forecast = forecast;
        }

        public void AddValidation(CampaignValidation validation = null)
        {
            if (validation == null)
                return;

            this.validation = validation;

            // Only grids registered before this call get the selection handlers; a later
            // AddGridsManipulation does not wire them.
            if (gridsDataManipulation != null)
            {
                gridsDataManipulation.LvChannels.SelectionChanged += validation.LvChannels_SelectionChanged;
                gridsDataManipulation.LvGroups.SelectionChanged += validation.LvGroups_SelectionChanged;
            }
        }

        public void AddGridsManipulation(GridsDataManipulation gridsDataManipulation = null)
        {
            if (gridsDataManipulation != null)
                this.gridsDataManipulation = gridsDataManipulation;
        }

        public void AddRealizations(ObservableRangeCollection<MediaPlanRealized> mpRealized, DateOnly lastDateImport)
        {
            // Does nothing when no grid manipulator is registered.
            gridsDataManipulation?.AddRealizations(mpRealized, lastDateImport);
        }

        public async Task AddPlanned(ObservableRangeCollection<MediaPlanTuple> allMpTuples)
        {
            gridsDataManipulation?.AddPlanned();
        }

        public async Task UpdateLatestPlanned(ObservableRangeCollection<MediaPlanTuple> allMpTuples)
        {
            // Keeps the same collection reference, so later changes to it show through
            // CheckPlanned. It is stored even when no validation is registered.
            latestSentVersionData = allMpTuples;

            if (validation != null)
                await validation.AddPlanned(allMpTuples);
        }

        public ObservableRangeCollection<MediaPlanTuple> CheckPlanned()
        {
            // Returns null whenever no forecast is registered, even if data was stored earlier.
            if (forecast != null)
                return latestSentVersionData;
            else
                return null;
        }
        #endregion

        #region events
        public async Task GoalsChanged()
        {
            // Without grids the forecast is skipped too, because this return comes before the
            // forecast step.
            if (gridsDataManipulation == null)
                return;

            await gridsDataManipulation.GoalsChanged();

            if (forecast == null)
                return;

            forecast.GoalsChanged();
        }

        public async Task TargetsChanged()
        {
            if (gridsDataManipulation == null)
                return;

            await gridsDataManipulation.TargetsChanged();

            // The forecast recalculation runs between the validation loading and content pages, so
            // the page switch happens only when both parts exist.
            if (forecast != null)
            {
                if (validation != null)
                    validation.ShowLoadingPage();

                await forecast.TargetsChanged();

                if (validation != null)
                    validation.ShowContentPage();
            }

            // Validation is updated after the forecast, and also runs when there is no forecast.
            if (validation != null)
                await validation.TargetsChanged();
        }

        public void DayPartsChanged(Dictionary<Database.DTOs.DayPartDTO.DayPartDTO, List<Database.DTOs.DPTimeDTO.DPTimeDTO>> DayPartsDict)
        {
            // The dictionary is not passed on; the forecast recomputes from its own state.
            if (forecast == null)
                return;

            forecast.DayPartsChanged();
        }

        public async Task PricelistChanged(PricelistDTO pricelist, bool recalculateAmrs = false)
        {
            // Validation and forecast get the new pricelist before grid goals are recalculated.
            // The recalculation is skipped only when no grids are registered.
            if (validation != null)
                await validation.PricelistChanged(pricelist, recalculateAmrs);

            if (forecast != null)
                await forecast.PricelistChanged(pricelist, recalculateAmrs);

            if (gridsDataManipulation == null)
                return;

            gridsDataManipulation.RecalculateGoals();
        }

        public async Task<bool> CampaignStartTimeChanged(string newTime, string oldTime)
        {
            // With no forecast the change counts as accepted. For example, a start time change
            // with no forecast gives true. Otherwise the result is false only when the forecast
            // reports false.
            if (forecast == null)
                return true;

            if (!await forecast.CampaignStartTimeChanged(newTime, oldTime))
                return false;

            return true;
        }

        public async Task<bool> CampaignEndTimeChanged(string newTime, string oldTime)
        {
            if (forecast == null)
                return true;

            if (!await forecast.CampaignEndTimeChanged(newTime, oldTime))
                return false;

            return true;
        }

        public async Task ActivityChanged()
        {
            if (validation == null)
                return;

            await validation.CheckRealized(true);
        }

        public async Task<OperationResult> CampaignDatesChanged(DateOnly newStartDate, DateOnly newEndDate)
        {
            // With no forecast this returns success, so callers can continue with the date change.
            if (forecast == null)
                return OperationResult.Ok();

            return await forecast.CampaignDatesChanged(newStartDate, newEndDate);
        }

        public async Task CampaignTimesChanged()
        {
            if (forecast == null)
                return;

            await forecast.CampaignTimesChanged();
        }

        public void UpdatedRealization(DateOnly date, Database.DTOs.SpotDTO.SpotDTO spot, int chrdsid)
        {
            if (gridsDataManipulation == null)
                return;

            gridsDataManipulation.UpdatedRealization(date, spot, chrdsid);
        }

        public void SetValidationPresenters()
        {
            if (validation == null)
                return;

            validation.SetContentPresenters();
        }

        public void SetForecastPresenter()
        {
            if (forecast == null)
                return;

            forecast.SetContentPresenters();
        }

        /// <summary>
        /// Forecast is updated before validation, and both receive the same three channel id sets.
        /// </summary>
        public async Task ChannelsChanged(IEnumerable<int> chidsToDelete, IEnumerable<int> chidsToAdd, IEnumerable<int> chidsToUpdate)
        {
            if(forecast != null)
                await forecast.ChannelsChanged(chidsToDelete, chidsToAdd, chidsToUpdate);

            if(validation != null)
                await validation.ChannelsChanged(chidsToDelete, chidsToAdd, chidsToUpdate);
        }

        public async Task DeleteBrands(IEnumerable<int> brbrands)
        {
            // Brand deletion only affects validation; forecast and grids are not told.
            if (validation == null)
                return;

            await validation.DeleteBrands(brbrands);
        }

        public async Task RefreshValidation()
        {
            if(validation == null)
                return;

            await validation.Refresh();
        }

        #endregion


    }

    /// <summary>
    /// Immutable event payload; the flag is set once in the constructor and exposed through a
    /// get-only property.
    /// </summary>
    public class ForecastInitializationEventArgs : EventArgs
    {
        public ForecastInitializationEventArgs(bool calculateSeasonalityRatings)
        {
            CalculateSeasonalityRatings = calculateSeasonalityRatings;
        }

        public bool CalculateSeasonalityRatings { get; }
    }
}
