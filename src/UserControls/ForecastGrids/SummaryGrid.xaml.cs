/*
 * A WPF control that totals spot goals into a five-row summary (Budget, GRP, EqGRP, EqCPP,
 * Airings) per target column, shows it in a grid, and can write the same table to an Excel sheet.
 * ConstructGrid fixes the target count and hides grid columns. AssignDataValues builds the rows
 * into a private list. BindDataValues copies that list into the bound collection, and
 * PopulateWorksheet reads the same list. The rows must be built before either of those two is
 * called. The target count set by ConstructGrid decides which columns are shown and which are
 * exported.
 */
using CampaignEditor.Helpers;
using Database.DTOs.ChannelDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CampaignEditor.UserControls.ForecastGrids
{
    public partial class SummaryGrid : System.Windows.Controls.UserControl
    {
        public MediaPlanForecastData _forecastData;

        /// <summary>
        /// Stays empty until AssignDataValues runs. AddData reads indexes 0 to 4, so exporting
        /// before that call throws.
        /// </summary>
        private List<SummaryGoalsRow> _list = new List<SummaryGoalsRow>();
        /// <summary>
        /// Becomes the grid's ItemsSource in ConstructGrid. BindDataValues refills it in one step
        /// through ReplaceRange.
        /// </summary>
        private ObservableRangeCollection<SummaryGoalsRow> _values = new ObservableRangeCollection<SummaryGoalsRow>();
        public DateTime startDate;
        public DateTime endDate;

        public DateOnly SeparationDate { get; set; }

        /// <summary>
        /// With 1, only the Primary and Buying columns are used. With 2, Secondary is added, and
        /// with 3 or more, Tertiary is also added.
        /// </summary>
        int _numOfTargets;

        public SummaryGrid()
        {
            InitializeComponent();
            ReportGridStyleHelper.ApplyStandardDataGridStyle(dgGrid, false);
            ReportGridStyleHelper.EnableColumnSelection(dgGrid);
            dgGrid.PreviewMouseLeftButtonDown += DgGrid_PreviewMouseLeftButtonDown;
        }

        public void ConstructGrid(DateTime startDate, DateTime endDate, int numOfTargets)
        {
            this.startDate = startDate;
            this.endDate = endDate;
            dgGrid.ItemsSource = _values;
            _numOfTargets = numOfTargets;

            // These checks only collapse columns 3 and 4. A later call with a larger count does
            // not make them visible again.
            if (numOfTargets < 3)
            {
                if (dgGrid.Columns[4].Visibility == Visibility.Visible)
                    dgGrid.Columns[4].Visibility = Visibility.Collapsed;
            }
            if (numOfTargets < 2)
            {
                if (dgGrid.Columns[3].Visibility == Visibility.Visible)
                    dgGrid.Columns[3].Visibility = Visibility.Collapsed;
            }
        }

        public void AssignDataValues(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>> data)
        {
            TransformData(data);
        }

        private void TransformData(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, SpotGoals>>> data)
        {
            // Channels whose chid is -1 are skipped. For each other channel, only the spot goals
            // under its latest date are summed. For example, a channel with dates 1 and 3 adds
            // only date 3's goals. A channel with no dates adds nothing. The seed is a new
            // SpotGoals, so empty input gives the default totals instead of failing.
            var total = data.Where(kvp => kvp.Key.chid != -1)
                            .SelectMany(kvp =>
                            {
                                var datesDict = kvp.Value;
                                if (datesDict.Count == 0)
                                    return Enumerable.Empty<SpotGoals>();
                                var lastDate = datesDict.Keys.Max();
                                return datesDict[lastDate].Values;
                            })
                            .Aggregate(new SpotGoals(), (acc, goal) => acc + goal);


            // Budget and Airings do not depend on the target, so the same value fills all four
            // columns of their rows.
            var ins = total.Insertations;
            var bgt = total.Budget;
            _list = new List<SummaryGoalsRow> { new SummaryGoalsRow { Metric = "Budget", PrimaryTarget = bgt, BuyingTarget = bgt, SecondaryTarget = bgt, TertiaryTarget = bgt },
                                            new SummaryGoalsRow { Metric = "GRP", PrimaryTarget = total.Grp, BuyingTarget = total.GrpSale, SecondaryTarget = total.Grp2, TertiaryTarget = total.Grp3},
                                            new SummaryGoalsRow { Metric = "EqGRP", PrimaryTarget = total.EqGrp1, BuyingTarget = total.EqGrpSale, SecondaryTarget = total.EqGrp2, TertiaryTarget = total.EqGrp3},
                                            new SummaryGoalsRow { Metric = "EqCPP", PrimaryTarget = total.EqGrp1==0?0:(bgt/total.EqGrp1), BuyingTarget = total.EqGrpSale==0?0:(bgt/total.EqGrpSale), SecondaryTarget = total.EqGrp2==0?0:(bgt/total.EqGrp2), TertiaryTarget = total.EqGrp3==0?0:(bgt/total.EqGrp3)},
                                            new SummaryGoalsRow { Metric = "Airings", PrimaryTarget = ins, BuyingTarget = ins, SecondaryTarget = ins, TertiaryTarget = ins},
                                            };
        }

        public void BindDataValues()
        {
            _values.ReplaceRange(_list);
        }


        /// <summary>
        /// The header goes on row rowOff and the five data rows go directly below it, starting at
        /// column colOff.
        /// </summary>
        public void PopulateWorksheet(ExcelWorksheet worksheet, int rowOff = 1, int colOff = 1, bool showAllDecimals = false)
        {
            AddHeader(worksheet, rowOff, colOff);
            AddData(worksheet, _list, rowOff + 1, colOff, showAllDecimals);

            // Worksheet.Dimension covers the sheet's whole used range, so columns to the left of
            // colOff are auto-fitted as well.
            for (int i = 1; i <= worksheet.Dimension.End.Column; i++)
            {
                worksheet.Column(i).AutoFit();
            }
        }

        private void AddHeader(ExcelWorksheet worksheet, int rowOff = 1, int colOff = 1)
        {
            var headers = new List<ExcelRange>();

            // The first header cell is left blank because that column holds the metric names.
            var metricHeader = worksheet.Cells[rowOff, colOff];
            metricHeader.Value = "";
            headers.Add(metricHeader);

            var primaryTargetHeader = worksheet.Cells[rowOff, colOff + 1];
            primaryTargetHeader.Value = "Primary Target";
            headers.Add(primaryTargetHeader);
            // The number format is applied to the whole column, so it also formats the data cells
            // written later by AddData.
            worksheet.Column(colOff + 1).Style.Numberformat.Format = "#,##0.00";

            var buyingTargetHeader = worksheet.Cells[rowOff, colOff + 2];
            buyingTargetHeader.Value = "Buying Target";
            headers.Add(buyingTargetHeader);
            worksheet.Column(colOff + 2).Style.Numberformat.Format = "#,##0.00";

            // The nesting matches the target-count rule in ConstructGrid, so the export shows the
            // same columns as the grid.
            if (_numOfTargets > 1)
            {
                var secondaryTargetHeader = worksheet.Cells[rowOff, colOff + 3];
                secondaryTargetHeader.Value = "Secondary Target";
                headers.Add(secondaryTargetHeader);
                worksheet.Column(colOff + 3).Style.Numberformat.Format = "#,##0.00";

                if (_numOfTargets > 2)
                {
                    var tertiaryTargetHeader = worksheet.Cells[rowOff, colOff + 4];
                    tertiaryTargetHeader.Value = "Tertiary Target";
                    headers.Add(tertiaryTargetHeader);
                    worksheet.Column(colOff + 4).Style.Numberformat.Format = "#,##0.00";
                }
            }

            // Only the header cells created above get the centred, bordered and filled style.
            foreach (var header in headers)
            {
                header.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                header.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Medium;
                header.Style.Border.Left.Color.SetColor(System.Drawing.Color.Black);
                header.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Medium;
                header.Style.Border.Right.Color.SetColor(System.Drawing.Color.Black);
                header.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                header.Style.Fill.BackgroundColor.SetColor(ColorTranslator.FromHtml("#DAA520"));
            }
        }

        private void AddData(ExcelWorksheet worksheet, List<SummaryGoalsRow> list, int rowOff = 1, int colOff = 1, bool showAllDecimals = false)
        {
            // Loops a fixed five times, matching the five rows that TransformData always builds.
            for (int i = 0; i < 5; i++)
            {
                var primaryTarget = list[i].PrimaryTarget;
                var buyingTarget = list[i].BuyingTarget;
                var secondaryTarget = list[i].SecondaryTarget;
                var tertiaryTarget = list[i].TertiaryTarget;
                worksheet.Cells[rowOff + i, colOff].Value = list[i].Metric;
                worksheet.Cells[rowOff + i, colOff + 1].Value = primaryTarget;
                worksheet.Cells[rowOff + i, colOff + 2].Value = buyingTarget;

                // Secondary and Tertiary values are written only when their headers were written,
                // so the data and header columns stay aligned.
                if (_numOfTargets > 1)
                {
                    worksheet.Cells[rowOff + i, colOff + 3].Value = secondaryTarget;

                    if (_numOfTargets > 2)
                    {
                        worksheet.Cells[rowOff + i, colOff + 4].Value = tertiaryTarget;
                    }
                }
            }
        }

        /// <summary>
        /// A positive Delta (wheel turned away from the user) lowers the offset and scrolls up.
        /// Marking the event handled stops the grid's own scrolling from also acting on it.
        /// </summary>
        private void dgGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = svGrid;
            if (scrollViewer != null)
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }

        /// <summary>
        /// A left click in the first (metric) column selects the whole row through the helper.
        /// Clicks in any other column keep the grid's normal behaviour.
        /// </summary>
        private void DgGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(e.OriginalSource is DependencyObject dep))
                return;

            var cell = FindParent<DataGridCell>(dep);
            if (cell == null || cell.Column == null)
                return;

            // The column index is read from the grid's own column list, so it follows the grid's
            // column order.
            var colIndex = dgGrid.Columns.IndexOf(cell.Column);
            if (colIndex != 0) return;

            var rowIndex = dgGrid.Items.IndexOf(cell.DataContext);
            ReportGridStyleHelper.SelectRow(dgGrid, rowIndex);
            // Setting Handled stops the grid from then applying its own single-cell selection on
            // top of the row selection.
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual tree from the given element, checking the element itself first.
        /// Returns null if no ancestor of type T exists up to the root.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject d = child;
            while (d != null)
            {
                if (d is T t) return t;
                d = VisualTreeHelper.GetParent(d);
            }
            return null;
        }
    }
}
