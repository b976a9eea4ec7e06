/*
 * Shows forecast totals broken down by day part in a WPF grid and writes the same figures to an
 * EPPlus worksheet. ConstructGrid must run first: it binds the grid to _values and stores the
 * target count that both the grid columns and the Excel layout depend on. AssignDataValues
 * computes rows into _list, BindDataValues pushes them to the screen, and PopulateWorksheet
 * exports whatever _list currently holds. So the grid and the export can differ until
 * BindDataValues is called. Two radio buttons only raise DayPartCalculationChanged, and clicking a
 * first-column cell selects that whole row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Database.DTOs.ChannelDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;
using CampaignEditor.Helpers;
using OfficeOpenXml;
using Color = System.Drawing.Color;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;

namespace CampaignEditor.UserControls.ForecastGrids.VeltaLix;

public partial class DayPartsOverviewGrid : UserControl
{
    public MediaPlanForecastData? _forecastData;


    /// <summary>
    /// Raised with true when the client day-part option is clicked and false for the pricelist
    /// option; this control itself does not recalculate.
    /// </summary>
    public event EventHandler<BoolValueEventArgs>? DayPartCalculationChanged;

    public DateOnly SeparationDate { get; set; }
    /// <summary>
    /// Rows produced by the last TransformData, including the trailing Total row; read by both
    /// BindDataValues and PopulateWorksheet.
    /// </summary>
    private List<DayPartsOverviewRow> _list = new();
    /// <summary>
    /// The grid's ItemsSource after ConstructGrid; it only changes when BindDataValues copies _list
    /// into it.
    /// </summary>
    private readonly ObservableRangeCollection<DayPartsOverviewRow> _values = new();

    public DateTime startDate;

    public DateTime endDate;
    /// <summary>
    /// Number of targets (1 to 3 are handled), used to choose visible grid columns and which target
    /// blocks the export writes.
    /// </summary>
    private int _numOfTargets;

    public DayPartsOverviewGrid()
    {
        // Style helpers need the columns from InitializeComponent, so they run after it.
        InitializeComponent();
        ReportGridStyleHelper.ApplyStandardDataGridStyle(dgGrid, false);

        // Allow multi-cell selection for copy in column 0
        ReportGridStyleHelper.EnableColumnSelection(dgGrid);

        // highlight on first column click
        dgGrid.PreviewMouseLeftButtonDown += DgGrid_PreviewMouseLeftButtonDown;
    }

    /// <summary>
    /// Intended to be called once before data is bound; each call inserts the extra header borders
    /// again.
    /// </summary>
    public void ConstructGrid(DateTime startDate, DateTime endDate, int numOfTargets)
    {
        this.startDate = startDate;
        this.endDate   = endDate;

        dgGrid.ItemsSource = _values;
        _numOfTargets = numOfTargets;

        // Show/insert the right number of target columns (0-based indices)
        if (_numOfTargets > 1)
        {
            // Grid columns 5 and 6 are the secondary target pair; the header is inserted at
            // position 3 so it follows the existing header cells in ugHeaders.
            dgGrid.Columns[5].Visibility = Visibility.Visible;
            dgGrid.Columns[6].Visibility = Visibility.Visible;
            ugHeaders.Children.Insert(3, CreateTargetHeader("Secondary Target"));
        }

        if (_numOfTargets > 2)
        {
            dgGrid.Columns[7].Visibility = Visibility.Visible;
            dgGrid.Columns[8].Visibility = Visibility.Visible;
            ugHeaders.Children.Insert(4, CreateTargetHeader("Tertiary Target"));
        }

        // hide columns you shouldn't see
        if (_numOfTargets < 3)
        {
            // The collapse branches set visibility explicitly, so the grid matches the target
            // count whatever the XAML default is.
            dgGrid.Columns[7].Visibility = Visibility.Collapsed;
            dgGrid.Columns[8].Visibility = Visibility.Collapsed;
        }
        if (_numOfTargets < 2)
        {
            dgGrid.Columns[5].Visibility = Visibility.Collapsed;
            dgGrid.Columns[6].Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Creates a styled border with a single header cell matching the grid's column header style.
    /// </summary>
    private static Border CreateTargetHeader(string text)
    {
        var border = new Border
        {
            Background = ReportGridStyleHelper.HeaderBackgroundBrush,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(1, 1, 1, 2)
        };
        border.Child = new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.Black,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 4, 6, 4)
        };
        return border;
    }

    /// <summary>
    /// Client day-part mode is reported as true.
    /// </summary>
    private void rbClientDP_Click(object sender, RoutedEventArgs e)
    {
        DayPartCalculationChanged?.Invoke(this, new BoolValueEventArgs(true));
    }

    private void rbPricelistDP_Click(object sender, RoutedEventArgs e)
    {
        DayPartCalculationChanged?.Invoke(this, new BoolValueEventArgs(false));
    }
    

    /// <summary>
    /// Only computes rows into _list; nothing appears on screen until BindDataValues is called.
    /// </summary>
    public void AssignDataValues(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, Dictionary<DayPartDTO, SpotGoals>>>>? data, bool useDelta = false)
    {
        TransformData(data, useDelta);
    }

    /// <summary>
    /// Throws if data is null, if no channel has chid -1, or if that channel has no dates. Only the
    /// combined channel is read; individual channels are ignored.
    /// </summary>
    private void TransformData(Dictionary<ChannelDTO, Dictionary<DateOnly, Dictionary<SpotDTO, Dictionary<DayPartDTO, SpotGoals>>>>? data, bool useDelta = false)
    {
        // use the combined-row (chid == -1)
        var byDate = data!.First(kv => kv.Key.chid == -1).Value;

        // find the latest date partition
        var latestDate = byDate.Keys.Max();
        // Only the latest date partition is used; earlier dates are ignored.
        var spotDict   = byDate[latestDate];

        // flatten all day-part entries
        var entries = spotDict.SelectMany(spotKv => spotKv.Value);

        // group by day-part name
        var grouped = entries
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Key?.name?.Trim()))
            .GroupBy(kv => kv.Key.name.Trim());

        // Each distinct trimmed day-part name becomes one row, summed over every spot of that
        // date. Entries with a null or blank name are dropped, and " Prime" and "Prime" merge into
        // one row.
        var result = new List<DayPartsOverviewRow>();

        // totals accumulators
        decimal grp1Sum=0, grp2Sum=0, grp3Sum=0, grpSaleSum=0, inSum=0, budgetSum=0;
        decimal grp1PSum=0, grp2PSum=0, grp3PSum=0, grpSalePSum=0, inPSum=0, budgetPSum=0;

        foreach (var grp in grouped)
        {
            // Fields ending in P start as sums of the comparison values from SpotGoals. INSP and
            // BudgetP are later overwritten with percentages, whereas the GRP shares go to
            // separate GRPP fields.
            var row = new DayPartsOverviewRow
            {
                DayPartName = grp.Key,
                GRP1     = grp.Sum(x => x.Value.Grp),
                GRP2     = grp.Sum(x => x.Value.Grp2),
                GRP3     = grp.Sum(x => x.Value.Grp3),
                GRPSale  = grp.Sum(x => x.Value.GrpSale),
                INS      = grp.Sum(x => x.Value.Insertations),
                Budget   = grp.Sum(x => x.Value.Budget),

                GRP1P    = grp.Sum(x => x.Value.GrpP),
                GRP2P    = grp.Sum(x => x.Value.Grp2P),
                GRP3P    = grp.Sum(x => x.Value.Grp3P),
                GRPSaleP = grp.Sum(x => x.Value.GrpSaleP),
                INSP     = grp.Sum(x => x.Value.InsertationsP),
                BudgetP  = grp.Sum(x => x.Value.BudgetP)
            };

            // accumulate totals
            grp1Sum     += row.GRP1;
            grp2Sum     += row.GRP2;
            grp3Sum     += row.GRP3;
            grpSaleSum  += row.GRPSale;
            inSum       += row.INS;
            budgetSum   += row.Budget;

            grp1PSum    += row.GRP1P;
            grp2PSum    += row.GRP2P;
            grp3PSum    += row.GRP3P;
            grpSalePSum += row.GRPSaleP;
            inPSum      += row.INSP;
            budgetPSum  += row.BudgetP;

            // Row order follows GroupBy, which is the order in which each name is first met.
            result.Add(row);
        }

        // calculate shares and derive mark-up flags
        if (useDelta)
        {
            // Delta mode expresses each value as a percentage of its comparison value. For
            // example, GRP1 50 against GRP1P 40 gives 125; a zero comparison value gives 0 instead
            // of dividing.
            foreach (var r in result)
            {
                r.GRPP1    = r.GRP1P    == 0 ? 0 : r.GRP1    / r.GRP1P   * 100;
                r.GRPP2    = r.GRP2P    == 0 ? 0 : r.GRP2    / r.GRP2P   * 100;
                r.GRPP3    = r.GRP3P    == 0 ? 0 : r.GRP3    / r.GRP3P   * 100;
                r.GRPPSale = r.GRPSaleP == 0 ? 0 : r.GRPSale / r.GRPSaleP* 100;
                // INSP is read as the divisor before it is replaced, so this line and the BudgetP
                // line must keep this single-assignment form.
                r.INSP     = r.INSP     == 0 ? 0 : r.INS     / r.INSP    * 100;
                r.BudgetP  = r.BudgetP  == 0 ? 0 : r.Budget  / r.BudgetP * 100;
            }

            // The Total row uses the same ratio applied to the summed values. Its P comparison
            // sums themselves are not stored, so the row carries only the percentages.
            result.Add(new DayPartsOverviewRow
            {
                DayPartName = "Total",
                GRP1 = grp1Sum,
                GRP2 = grp2Sum,
                GRP3 = grp3Sum,
                GRPSale = grpSaleSum,
                INS = inSum,
                Budget = budgetSum,
                GRPP1 = grp1PSum == 0 ? 0 : grp1Sum / grp1PSum * 100,
                GRPP2 = grp2PSum == 0 ? 0 : grp2Sum / grp2PSum * 100,
                GRPP3 = grp3PSum == 0 ? 0 : grp3Sum / grp3PSum * 100,
                GRPPSale = grpSalePSum == 0 ? 0 : grpSaleSum / grpSalePSum * 100,
                INSP = inPSum == 0 ? 0 : inSum / inPSum * 100,
                BudgetP = budgetPSum == 0 ? 0 : budgetSum / budgetPSum * 100
            });
        }
        else
        {
            // Otherwise each row's value is its share of the column total. For example, day parts
            // with GRP1 30 and 70 get 30 and 70; a zero total gives 0 shares.
            foreach (var r in result)
            {
                r.GRPP1    = grp1Sum == 0 ? 0 : r.GRP1 / grp1Sum * 100;
                r.GRPP2    = grp2Sum == 0 ? 0 : r.GRP2 / grp2Sum * 100;
                r.GRPP3    = grp3Sum == 0 ? 0 : r.GRP3 / grp3Sum * 100;
                r.GRPPSale = grpSaleSum == 0 ? 0 : r.GRPSale / grpSaleSum * 100;
                r.INSP     = inSum == 0 ? 0 : r.INS / inSum * 100;
                r.BudgetP  = budgetSum == 0 ? 0 : r.Budget / budgetSum * 100;
            }

            // The shares of all rows add up to the whole, so the Total row shows 100, or 0 when
            // the column sums to zero.
            result.Add(new DayPartsOverviewRow
            {
                DayPartName = "Total",
                GRP1 = grp1Sum,
                GRP2 = grp2Sum,
                GRP3 = grp3Sum,
                GRPSale = grpSaleSum,
                INS = inSum,
                Budget = budgetSum,
                GRPP1 = grp1Sum == 0 ? 0 : 100,
                GRPP2 = grp2Sum == 0 ? 0 : 100,
                GRPP3 = grp3Sum == 0 ? 0 : 100,
                GRPPSale = grpSaleSum == 0 ? 0 : 100,
                INSP = inSum == 0 ? 0 : 100,
                BudgetP = budgetSum == 0 ? 0 : 100
            });
        }

        // Replaces the previous result completely; the Total row is always the last entry.
        _list = result;
    }
    /// <summary>
    /// Hands the rows from the last AssignDataValues to the bound collection; it does nothing
    /// useful before data has been assigned.
    /// </summary>
    public void BindDataValues()
    {
        _values.ReplaceRange(_list);
    }

    /// <summary>
    /// Uses two header rows starting at rowOff, with the data directly below them. Afterwards it
    /// auto-fits every used column of the sheet, not just those written here.
    /// </summary>
    public void PopulateWorksheet(ExcelWorksheet worksheet, int rowOff = 1, int colOff = 1, bool showAllDecimals = false)
    {
        AddHeader(worksheet, rowOff, colOff);
        AddData(worksheet, _list, rowOff + 2, colOff, showAllDecimals);

        for (int x = 1; x <= worksheet.Dimension.End.Column; x++)
        {
            worksheet.Column(x).AutoFit();
        }
    }

    /// <summary>
    /// Row rowOff holds merged two-column target titles and the next row holds the per-column
    /// labels. The column order must match AddData: primary, buying, secondary, tertiary, then INS
    /// and Budget.
    /// </summary>
    private void AddHeader(ExcelWorksheet worksheet, int rowOff = 1, int colOff = 1)
    {
        List<ExcelRange> headerCells = new();
        // Starts at 1 because column colOff holds the row labels, which have no target title above
        // them.
        int off = 1;

        // Primary Target
        worksheet.Cells[rowOff, colOff + off, rowOff, colOff + off + 1].Merge = true;
        worksheet.Cells[rowOff, colOff + off].Value = "Primary Target";
        headerCells.Add(worksheet.Cells[rowOff, colOff + off]);
        
        // Buying Target
        off += 2;
        worksheet.Cells[rowOff, colOff + off, rowOff, colOff + off + 1].Merge = true;
        worksheet.Cells[rowOff, colOff + off].Value = "Buying Target";
        headerCells.Add(worksheet.Cells[rowOff, colOff + off]);

        if (_numOfTargets > 1)
        {
            // Secondary Target
            off += 2;
            worksheet.Cells[rowOff, colOff + off, rowOff, colOff + off + 1].Merge = true;
            worksheet.Cells[rowOff, colOff + off].Value = "Secondary Target";
            headerCells.Add(worksheet.Cells[rowOff, colOff + off]);
            
            if (_numOfTargets > 2)
            {
                // Tertiary Target
                off += 2;
                worksheet.Cells[rowOff, colOff + off, rowOff, colOff + off + 1].Merge = true;
                worksheet.Cells[rowOff, colOff + off].Value = "Tertiary Target";
                headerCells.Add(worksheet.Cells[rowOff, colOff + off]);
            }
        }

        // Moves to the second header row and resets off so the labels start at the label column.
        rowOff++;
        off = 0;
        worksheet.Cells[rowOff, colOff + off].Value = "Channel Groups";
        headerCells.Add(worksheet.Cells[rowOff, colOff + off]);
        
        // Primary Target
        off++;
        worksheet.Cells[rowOff, colOff + off].Value = "GRP";
        // The number format is set on the whole sheet column, so the data cells written later by
        // AddData inherit it.
        worksheet.Column(colOff + off).Style.Numberformat.Format = "#,##0.00";
        headerCells.Add(worksheet.Cells[rowOff, colOff + off]);
        off++;
        worksheet.Cells[rowOff, colOff + off].Value = "GRP Share";
        // A percent format shows the stored fraction times 100, which is why AddData divides the
        // shares by 100.
        worksheet.Column(colOff + off).Style.Numberformat.Format = "0%";
        headerCells.Add(worksheet.Cells[rowOff, colOff + off]);
        
        // Buying Target
        off++;
        worksheet.Cells[rowOff, colOff + off].Value = "GRP";
        worksheet.Column(colOff + off).Style.Numberformat.Format = "#,##0.00";
        headerCells.Add(worksheet.Cells[rowOff, colOff + off]);
        off++;
        worksheet.Cells[rowOff, colOff + off].Value = "GRP Share";
        worksheet.Column(colOff + off).Style.Numberformat.Format = "0%";
        headerCells.Add(worksheet.Cells[rowOff, colOff + off]);

        if (_numOfTargets > 1)
        {
            // Secondary Target
            off++;
            worksheet.Cells[rowOff, colOff + off].Value = "GRP";
            worksheet.Column(colOff + off).Style.Numberformat.Format = "#,##0.00";
            headerCells.Add(worksheet.Cells[rowOff, colOff + off]);
            off++;
            worksheet.Cells[rowOff, colOff + off].Value = "GRP Share";
            worksheet.Column(colOff + off).Style.Numberformat.Format = "0%";
            headerCells.Add(worksheet.Cells[rowOff, colOff + off]);

            if (_numOfTargets > 2)
            {
                // Tertiary Target
                off++;
                worksheet.Cells[rowOff, colOff + off].Value = "GRP";
                worksheet.Column(colOff + off).Style.Numberformat.Format = "#,##0.00";
                headerCells.Add(worksheet.Cells[rowOff, colOff + off]);
                off++;
                worksheet.Cells[rowOff, colOff + off].Value = "GRP Share";
                worksheet.Column(colOff + off).Style.Numberformat.Format = "0%";
                headerCells.Add(worksheet.Cells[rowOff, colOff + off]);
            }
        }

        // INS
        off++;
        // INS and Budget always follow the last target block written, so their position shifts
        // with _numOfTargets.
        worksheet.Cells[rowOff, colOff + off].Value = "INS";
        worksheet.Column(colOff + off).Style.Numberformat.Format = "0";
        headerCells.Add(worksheet.Cells[rowOff, colOff + off]);
        off++;
        worksheet.Cells[rowOff, colOff + off].Value = "INS Share";
        worksheet.Column(colOff + off).Style.Numberformat.Format = "0%";
        headerCells.Add(worksheet.Cells[rowOff, colOff + off]);
        
        // Budget
        off++;
        worksheet.Cells[rowOff, colOff + off].Value = "Budget";
        worksheet.Column(colOff + off).Style.Numberformat.Format = "#,##0.00";
        headerCells.Add(worksheet.Cells[rowOff, colOff + off]);
        off++;
        worksheet.Cells[rowOff, colOff + off].Value = "Budget Share";
        worksheet.Column(colOff + off).Style.Numberformat.Format = "0%";
        headerCells.Add(worksheet.Cells[rowOff, colOff + off]);

        // Every collected label cell gets the same centering, thin side borders and solid fill.
        // For the merged titles, only the first cell of each merge is styled.
        foreach (var item in headerCells)
        {
            item.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            item.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            item.Style.Border.Left.Color.SetColor(Color.Black);
            item.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            item.Style.Border.Right.Color.SetColor(Color.Black);
            item.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            item.Style.Fill.BackgroundColor.SetColor(System.Drawing.ColorTranslator.FromHtml("#DAA520"));
        }
    }

    /// <summary>
    /// Writes one sheet row per list entry, advancing curColOff after each cell so that the
    /// optional target blocks shift the later columns. The conditions must stay identical to those
    /// in AddHeader.
    /// </summary>
    private void AddData(ExcelWorksheet worksheet, List<DayPartsOverviewRow> list, int rowOff = 1, int colOff = 1, bool showAllDecimals = false)
    {
        for (int i = 0; i < list.Count(); i++)
        {
            var curColOff = colOff;
            #region DayPart
            worksheet.Cells[rowOff + i, curColOff++].Value = list[i].DayPartName;
            #endregion

            #region Demo
            worksheet.Cells[rowOff + i, curColOff++].Value = list[i].GRP1;
            // Dividing by 100 turns a share of 25 into 0.25, which the 0% column format shows as
            // 25%.
            worksheet.Cells[rowOff + i, curColOff++].Value = list[i].GRPP1 / 100;
            // The buying target uses the sale figures and comes second, matching its header block.
            worksheet.Cells[rowOff + i, curColOff++].Value = list[i].GRPSale;
            worksheet.Cells[rowOff + i, curColOff++].Value = list[i].GRPPSale / 100;
            
            if (_numOfTargets > 1)
            {
                worksheet.Cells[rowOff + i, curColOff++].Value = list[i].GRP2;
                worksheet.Cells[rowOff + i, curColOff++].Value = list[i].GRPP2 / 100;

                if (_numOfTargets > 2)
                {
                    worksheet.Cells[rowOff + i, curColOff++].Value = list[i].GRP3;
                    worksheet.Cells[rowOff + i, curColOff++].Value = list[i].GRPP3 / 100;
                }
            }

            // In delta mode INSP and BudgetP hold percentages of the comparison values, so these
            // cells show those percentages, not shares.
            worksheet.Cells[rowOff + i, curColOff++].Value = list[i].INS;
            worksheet.Cells[rowOff + i, curColOff++].Value = list[i].INSP / 100;
            worksheet.Cells[rowOff + i, curColOff++].Value = list[i].Budget;
            worksheet.Cells[rowOff + i, curColOff++].Value = list[i].BudgetP / 100;
                
            #endregion   
        }
    }
    
    #region Event Handlers

    /// <summary>
    /// Handles clicks that land on a first-column cell: it selects that row and marks the event
    /// handled so the grid's own cell selection does not also run.
    /// </summary>
    private void DgGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject d)
            return;

        var cell = FindParent<DataGridCell>(d);
        // Clicks outside a cell or in any other column fall through to normal grid handling.
        if (cell == null || cell.Column == null || dgGrid.Columns.IndexOf(cell.Column) != 0)
            return;

        // The row is found by its data item, which gives the row's position in the grid's items.
        int rowIndex = dgGrid.Items.IndexOf(cell.DataContext);
        ReportGridStyleHelper.SelectRow(dgGrid, rowIndex);
        e.Handled = true;
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element and returns the nearest ancestor of type
    /// T, or the element itself if it matches. Returns null if no such ancestor exists.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? child)
        where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T dep)
                return dep;

            child = VisualTreeHelper.GetParent(child);
        }
        return null;
    }
    #endregion

}
