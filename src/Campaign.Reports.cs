using CampaignEditor.Helpers;
using CampaignEditor.UserControls;
using CampaignEditor.UserControls.ForecastGrids;
using Database.Entities;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using System.IO;
using System.Windows;

namespace CampaignEditor
{
    /// <summary>
    /// The report grids of the forecast (the shown version) and of the validation (the latest sent
    /// version against the realizations), each filled by its own GridsDataManipulation for the
    /// channels selected in the channel list; the validation's print, legends and misrealizations.
    /// </summary>
    public partial class Campaign
    {
        private readonly Dictionary<ReportGrids, GridsDataManipulation> _reports = new Dictionary<ReportGrids, GridsDataManipulation>();
        private PrintValidation? _printValidation;

        // The plans of the latest sent version, whichever collection holds them at the time.
        private IEnumerable<MediaPlanTuple> SentTuples()
        {
            foreach (var tuple in LatestSentTuples ?? MediaPlanTuples)
                yield return tuple;
        }

        private GridsDataManipulation InitializeReports(ReportGrids reportGrids)
        {
            bool validation = reportGrids == rgValidation;
            var gridsData = new GridsDataManipulation(ForecastData, MpConverter, validation ? SentTuples() : MediaPlanTuples)
            {
                LvChannels = lvChannelsItem.LvChannels,
                LvGroups = lvChannelsItem.LvGroups
            };
            gridsData.DataChanged += (_, _) =>
            {
                reportGrids.AssignDataValues(gridsData.Data, gridsData.UseDelta);
                reportGrids.AssignDayPartDataValues(gridsData.DayPartData, gridsData.UseDelta);
                SetReportsDescription(reportGrids, gridsData);
            };
            gridsData.PlannedAdded += (_, _) => reportGrids.AddPlanned();
            gridsData.RealizationsAdded += (_, e) => reportGrids.AddRealizations(e.Date);

            reportGrids.Initialize(CurrentCampaign, gridsData, ForecastData);
            reportGrids.SetRadioButtonsVisibility(validation ? "validation" : "forecast");
            _reports[reportGrids] = gridsData;

            // The window's own handlers run first and set SelectedChannels.
            lvChannelsItem.LvChannels.SelectionChanged += (_, _) => ReportsChannelsChanged(reportGrids, gridsData);
            lvChannelsItem.LvGroups.SelectionChanged += (_, _) => ReportsChannelsChanged(reportGrids, gridsData);
            ReportsChannelsChanged(reportGrids, gridsData);
            return gridsData;
        }

        // The line above the grids: the shown data, the version it is planned in (for the
        // validation the one it compares against) and the days the figures cover.
        private void SetReportsDescription(ReportGrids reportGrids, GridsDataManipulation gridsData)
        {
            int version = reportGrids == rgValidation ? SentVersion ?? Forecast.Version : Forecast.Version;
            var sDate = TimeFormat.YMDStringToDateOnly(CurrentCampaign.cmpsdate);
            var eDate = TimeFormat.YMDStringToDateOnly(CurrentCampaign.cmpedate);
            // Realized figures reach only up to the last imported day.
            if (gridsData.Mode != "planned" && gridsData.Mode != "togo" && gridsData.SeparationDate >= sDate && gridsData.SeparationDate < eDate)
                eDate = gridsData.SeparationDate;
            reportGrids.SetDescriptionText(gridsData.Mode, version, sDate, eDate);
        }

        private void ReportsChannelsChanged(ReportGrids reportGrids, GridsDataManipulation gridsData)
        {
            reportGrids.cgGrid.SelectedChannelsChanged(SelectedChannels);
            gridsData.SelectedChannelsChanged(SelectedChannels);
        }

        /// <summary>
        /// Figures are computed anew each time the reports are shown, so they follow every edit.
        /// </summary>
        private void UpdateReports(ReportGrids reportGrids)
        {
            if (!_reports.TryGetValue(reportGrids, out var gridsData))
                gridsData = InitializeReports(reportGrids);

            gridsData.AddPlanned();
            if (Validation != null && Validation.Realized.Count > 0)
                gridsData.AddRealizations(Validation.Realized, Validation.Realized.Max(realized => realized.date));
        }

        private void ReportGrids_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
                UpdateReports((ReportGrids)sender);
        }

        private void miPrintValidation_Click(object sender, RoutedEventArgs e)
        {
            if (_printValidation == null)
            {
                _printValidation = new PrintValidation();
                Closed += (_, _) => { _printValidation.shouldWindowClose = true; _printValidation.Close(); };
            }
            DialogHelper.ShowDialog(_printValidation, this);
            if (!_printValidation.ShouldPrint)
                return;

            var saveDialog = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = CurrentCampaign.cmpname.Trim() + ".xlsx" };
            if (saveDialog.ShowDialog(this) != true)
                return;

            UpdateReports(rgValidation);
            var gridsData = _reports[rgValidation];
            var shownMode = gridsData.Mode;
            var printed = new List<(bool print, string mode)> { (_printValidation.PrintPlanned, "planned"), (_printValidation.PrintRealized, "realized") };
            // Planned and realized go to a file each (they share sheet names); reach alone gets one.
            bool reachOnly = !printed.Any(p => p.print);
            if (reachOnly)
                printed.Add((true, shownMode));
            foreach (var (_, mode) in printed.Where(p => p.print))
            {
                gridsData.ChangeDataForShowing(mode);
                using var package = new ExcelPackage();
                rgValidation.PopulateWorksheets(package, new[] { !reachOnly, !reachOnly, !reachOnly, !reachOnly, _printValidation.PrintDataReach }, false);
                var path = Path.Combine(Path.GetDirectoryName(saveDialog.FileName)!, $"{Path.GetFileNameWithoutExtension(saveDialog.FileName)} {mode}.xlsx");
                package.SaveAs(new FileInfo(path));
            }
            gridsData.ChangeDataForShowing(shownMode);
        }

        private void miValidationLegend_Click(object sender, RoutedEventArgs e)
        {
            var legend = new ValidationLegend { Owner = this };
            // The first six rows are the statuses 1 to 6.
            for (int status = 1; status <= 6; status++)
                legend.Statuses[status - 1].Count = Validation?.Realized.Count(realized => realized.status == status) ?? 0;
            legend.Show();
        }

        private void miAmrConfidenceLegend_Click(object sender, RoutedEventArgs e)
        {
            new AmrConfidenceLegend { Owner = this }.Show();
        }

        private async void miMisrealizations_Click(object sender, RoutedEventArgs e)
        {
            var misrealizations = App.Services.GetRequiredService<Misrealizations>();
            misrealizations.Owner = this;
            // Wrong airings and warnings (statuses 5 and 6, see ValidationLegend).
            await misrealizations.Initialize(Validation?.Realized.Where(realized => realized.status == 5 || realized.status == 6).ToList()
                                             ?? new List<MediaPlanRealized>());
            misrealizations.Show();
        }
    }
}
