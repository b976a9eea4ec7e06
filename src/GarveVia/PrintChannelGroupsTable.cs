/*
 * Writes a channel-group split table into an EPPlus worksheet: a title row, a row of channel-group
 * names, a label column of budget and target metric rows, then per-group values, spreadsheet
 * formulas and a TOTAL column. PopulateWorksheet draws the headers first and then the data two
 * rows lower and two columns to the right. The label layout in PopulateHeaders must therefore
 * match the row offsets used by PopulateData, FormatRows and StyleBoldRows. Each channel group
 * takes two merged columns, and a second or third target adds a five-row block.
 */
using Database.DTOs.ChannelGroupDTO;
using Database.DTOs.TargetDTO;
using OfficeOpenXml;
using static OfficeOpenXml.ExcelAddress;
using static OfficeOpenXml.ExcelErrorValue;

namespace CampaignEditor.GarveVia;

public class PrintChannelGroupsTable
{
    /// <summary>
    /// Input for one table: the order of ChannelGroups sets the column order, and Data rows are
    /// split by their ChannelGroup. The number of Targets decides how many target blocks appear.
    /// When Data is non-empty, BuyingTargetsByGroup needs an entry for every group's chgrid,
    /// because it is read with the dictionary indexer.
    /// </summary>
    public class ChannelGroupsTableInfo
    {
        public List<ChannelGroupDTO>                  ChannelGroups       { get; set; }
        public IEnumerable<MHDataEntity>              Data                { get; set; }
        public List<TargetDTO>                        Targets             { get; set; }
        public Dictionary<int, TargetDTO>             BuyingTargetsByGroup { get; set; }
    }

    /// <summary>
    /// Returns the number of rows the table occupies: two header rows plus five rows each for
    /// budget, each target and the buying target. One target gives 15 + 0 + 2 = 17; three targets
    /// give 15 + 10 + 2 = 27.
    /// </summary>
    public static int PopulateWorksheet(ExcelWorksheet worksheet, ChannelGroupsTableInfo tableInfo, int rowOff = 1, int colOff = 1)
    {
        PopulateHeaders(worksheet, tableInfo, rowOff, colOff);
        // Data starts at the Net row (two below the title) and at the first group column (two
        // right of the label columns).
        PopulateData(worksheet, tableInfo,rowOff + 2 , colOff + 2);

        return 15 + Math.Max(0, (tableInfo.Targets.Count() - 1) * 5) + 2;
    }

    private static void PopulateHeaders(ExcelWorksheet worksheet, ChannelGroupsTableInfo tableInfo, int rowOff = 1, int colOff = 1)
    {
        var channelGroupCount = tableInfo.ChannelGroups.Count();

        // Full header
        worksheet.Cells[rowOff, colOff, rowOff, colOff + 2 * channelGroupCount + 2 + 1].Merge = true;
        // The merged title spans 2n+4 columns: two label columns, two per group and two for TOTAL.
        // With 3 groups and colOff 1 that is columns 1 through 10.
        worksheet.Cells[rowOff, colOff].Value = "Channels Split";
        MHTableTheme.SetMainHeaderStyle(worksheet, rowOff, colOff, rowOff + 1, colOff + 2 * channelGroupCount + 2 + 1);
        rowOff++;

        // First column
        // Second row of the header
        worksheet.Cells[rowOff, colOff, rowOff, colOff + 1].Merge = true;

        // Channel Groups
        for (int i = 0; i < channelGroupCount; i++)
        {
            // Group i starts at colOff+2i+2, so each name sits on the first of its two columns.
            // PopulateData later merges each pair from this row down.
            worksheet.Cells[rowOff, colOff + 2 * i + 2].Value = tableInfo.ChannelGroups[i].chgrname.Trim().ToUpper();
        }

        // Total
        worksheet.Cells[rowOff, colOff + 2 + 2 * channelGroupCount, rowOff, colOff + 2 + 2 * channelGroupCount + 1].Merge = true;
        worksheet.Cells[rowOff, colOff + 2 + 2 * channelGroupCount].Value = "TOTAL";
        MHTableTheme.SetInnerBorderColor(worksheet, rowOff - 1, colOff, rowOff, colOff + 2 + 2 * channelGroupCount + 1);

        // tableRow is the group-name row; the label-styling loop below counts its rows relative to
        // it.
        int tableRow = rowOff;

        rowOff++;

        var targetCount = tableInfo.Targets.Count();

        // First Column
        worksheet.Cells[rowOff, colOff, rowOff + 4, colOff].Merge = true;
        // The Net row here is the same row as the rowOff that PopulateData receives, so the data
        // rows line up with these labels.
        worksheet.Cells[rowOff, colOff].Value = "Budget";
        worksheet.Cells[rowOff, colOff + 1].Value = "Net";
        worksheet.Cells[rowOff + 1, colOff + 1].Value = "Share";
        worksheet.Cells[rowOff + 2, colOff + 1].Value = "Agency Fee";
        worksheet.Cells[rowOff + 3, colOff + 1].Value = "With Fee";
        worksheet.Cells[rowOff + 4, colOff + 1].Value = "Total With VAT";
        rowOff += 5;

        // First target
        worksheet.Cells[rowOff, colOff, rowOff + 4, colOff].Merge = true;
        worksheet.Cells[rowOff, colOff].Value = "Primary TG";
        worksheet.Cells[rowOff,   colOff + 1].Value = "GRPs";
        worksheet.Cells[rowOff + 1, colOff + 1].Value = "Share";
        worksheet.Cells[rowOff + 2, colOff + 1].Value = "EqGRPs";
        worksheet.Cells[rowOff + 3, colOff + 1].Value = "Share";
        worksheet.Cells[rowOff + 4, colOff + 1].Value = "CPP 30\"";
        rowOff += 5;

        // Only up to three target blocks are labelled; each adds five rows in the same
        // GRPs/Share/EqGRPs/Share/CPP order that PopulateData writes.
        if (targetCount > 1)
        {
            // Second target
            worksheet.Cells[rowOff, colOff, rowOff + 4, colOff].Merge = true;
            worksheet.Cells[rowOff, colOff].Value = "Secondary TG";
            worksheet.Cells[rowOff,   colOff + 1].Value = "GRPs";
            worksheet.Cells[rowOff + 1, colOff + 1].Value = "Share";
            worksheet.Cells[rowOff + 2, colOff + 1].Value = "EqGRPs";
            worksheet.Cells[rowOff + 3, colOff + 1].Value = "Share";
            worksheet.Cells[rowOff + 4, colOff + 1].Value = "CPP 30\"";

            rowOff += 5;
        }

        if (targetCount > 2)
        {
            // Third target
            worksheet.Cells[rowOff, colOff, rowOff + 4, colOff].Merge = true;
            worksheet.Cells[rowOff, colOff].Value = "Tertiary TG";
            worksheet.Cells[rowOff,   colOff + 1].Value = "GRPs";
            worksheet.Cells[rowOff + 1, colOff + 1].Value = "Share";
            worksheet.Cells[rowOff + 2, colOff + 1].Value = "EqGRPs";
            worksheet.Cells[rowOff + 3, colOff + 1].Value = "Share";
            worksheet.Cells[rowOff + 4, colOff + 1].Value = "CPP 30\"";
            rowOff += 5;
        }

        // Buying Target
        worksheet.Cells[rowOff, colOff, rowOff + 4, colOff].Merge = true;
        worksheet.Cells[rowOff, colOff].Value = "Buying TG";
        worksheet.Cells[rowOff, colOff + 1].Value = "Definition";
        worksheet.Cells[rowOff + 1, colOff + 1].Value = "GRPs";
        worksheet.Cells[rowOff + 2, colOff + 1].Value = "EqGRPs";
        worksheet.Cells[rowOff + 3, colOff + 1].Value = "CPP 30\"";
        worksheet.Cells[rowOff + 4, colOff + 1].Value = "Airings";
        // Advancing by four instead of five leaves rowOff on the Airings row, which serves as the
        // inclusive last row for the styling below.
        rowOff += 4;

        MHTableTheme.SetCellPopStyle(worksheet, tableRow + 1, colOff, rowOff, colOff);
        // row counts from the group-name row. Rows 1, 2, 6, 7 and 10 are Net, budget Share,
        // primary GRPs, primary Share and primary CPP, the same rows StyleBoldRows makes bold.
        for (int row = 1; row < rowOff - tableRow + 1; row++)
        {
            if (row - 1 == 0 || row - 1 == 1 || row - 6 == 0 || row - 6 == 1 || row - 10 == 0)
            {
                MHTableTheme.SetCellPopStyle(worksheet, tableRow + row, colOff + 1);
            }
            else
            {
                MHTableTheme.SetCellSecondaryPopStyle(worksheet, tableRow + row, colOff + 1);
            }
        }
    }

    private static void PopulateData(ExcelWorksheet worksheet, ChannelGroupsTableInfo tableInfo, int rowOff, int colOff)
    {
        // With no data, only the labels remain: no values, merges, totals or formats are written.
        if (tableInfo.Data.Count() == 0)
        {
            return;
        }

        // Absolute rows that get share formulas: budget share (rowOff+1) and the primary GRP and
        // EqGRP shares (+6, +8).
        var shareCellIndexList  = new List<int> { rowOff + 1, rowOff + 6, rowOff + 8};
        // CPP rows are kept as offsets from rowOff; 9 is the primary CPP row. The TOTAL loop
        // matches its index r against these offsets.
        var cppCellIndexList    = new HashSet<int>{ 9 };

        // Channel groups
        int tmpRowOff = rowOff;
        for (int c = 0; c < tableInfo.ChannelGroups.Count(); c++)
        {
            var chGroup = tableInfo.ChannelGroups[c];
            tmpRowOff = rowOff;
            var groupEntities = tableInfo.Data
                .Where(e => e.ChannelGroup == chGroup)
                .OrderBy(e => e.Date)
                .ToList();

            foreach (var entity in groupEntities)
            {
                // Every iteration writes the same EUR total into the Net cell, so a group with no
                // matching rows leaves its Net cell empty.
                worksheet.Cells[tmpRowOff, colOff + 2*c].Value = groupEntities.Sum(e => e.EUR);
            }

            string colLetter = ExcelCellAddress.GetColumnLetter((colOff + 2 * c));
            // The agency fee is Net times Summary!C14, so the workbook needs a sheet named
            // Summary. With Net in C3 the cell holds C3*Summary!$C$14.
            worksheet.Cells[tmpRowOff + 2, colOff + 2*c].Formula = $"{colLetter}{tmpRowOff}*Summary!$C$14";
            worksheet.Cells[tmpRowOff + 3, colOff + 2*c].Formula = $"{colLetter}{tmpRowOff}+{colLetter}{rowOff + 2}";
            // Total with VAT is the With Fee row times 1.2.
            worksheet.Cells[tmpRowOff + 4, colOff + 2*c].Formula = $"{colLetter}{tmpRowOff + 3}*1.2";
            worksheet.Cells[tmpRowOff + 5, colOff + 2*c].Value = groupEntities.Sum(e => e.Grp1);
            worksheet.Cells[tmpRowOff + 7, colOff + 2*c].Value = groupEntities.Sum(e => e.EqGRP1);
            // Primary CPP is Net divided by primary EqGRPs, which sits two rows above the CPP
            // cell.
            AddCPPCell(worksheet, tmpRowOff + 9, rowOff, tmpRowOff + 7, colOff + 2 * c);
            tmpRowOff += 10;

            if (tableInfo.Targets.Count() > 1)
            {
                worksheet.Cells[tmpRowOff, colOff + 2*c].Value = groupEntities.Sum(e => e.Grp2);
                // The share rows are added once per group, so the list repeats them; AddShareRow
                // then rewrites the same formulas.
                shareCellIndexList.Add(tmpRowOff + 1);
                worksheet.Cells[tmpRowOff + 2, colOff + 2*c].Value = groupEntities.Sum(e => e.EqGRP2);
                shareCellIndexList.Add(tmpRowOff + 3);
                cppCellIndexList.Add(tmpRowOff + 4 - rowOff);
                AddCPPCell(worksheet, tmpRowOff + 4, rowOff, tmpRowOff + 2, colOff + 2 * c);
                tmpRowOff += 5;
            }

            if (tableInfo.Targets.Count() > 2)
            {
                worksheet.Cells[tmpRowOff, colOff + 2*c].Value = groupEntities.Sum(e => e.Grp3);
                shareCellIndexList.Add(tmpRowOff + 1);
                worksheet.Cells[tmpRowOff + 2, colOff + 2*c].Value = groupEntities.Sum(e => e.EqGRP3);
                shareCellIndexList.Add(tmpRowOff + 3);
                cppCellIndexList.Add(tmpRowOff + 4 - rowOff);
                AddCPPCell(worksheet, tmpRowOff + 4, rowOff, tmpRowOff + 2, colOff + 2 * c);
                tmpRowOff += 5;
            }

            // The buying block starts with the target name for this group rather than a number.
            worksheet.Cells[tmpRowOff, colOff + 2*c].Value = tableInfo.BuyingTargetsByGroup[chGroup.chgrid].targname;
            worksheet.Cells[tmpRowOff + 1, colOff + 2*c].Value = groupEntities.Sum(e => e.GrpSale);
            worksheet.Cells[tmpRowOff + 2, colOff + 2*c].Value = groupEntities.Sum(e => e.EqGRPSale);
            cppCellIndexList.Add(tmpRowOff + 3 - rowOff);
            AddCPPCell(worksheet, tmpRowOff + 3, rowOff, tmpRowOff + 2, colOff + 2 * c);
            // Airings is the count of this group's data rows.
            worksheet.Cells[tmpRowOff + 4, colOff + 2*c].Value = groupEntities.Count();
        }
        int tableOff = colOff + 2 * tableInfo.ChannelGroups.Count();

        // Merges each group's column pair from the group-name row (rowOff-1) through the Airings
        // row.
        for (int r = rowOff - 1; r <= tmpRowOff + 4; r++)
        {
            for (int c = colOff; c < tableOff; c += 2)
            {
                worksheet.Cells[r, c, r, c + 1].Merge = true;
            }
        }

        foreach (var row in shareCellIndexList)
        {
            // Share formulas cover every column from the first group column to the last column
            // before TOTAL.
            AddShareRow(worksheet, row, colOff, tableOff-1);
            MHTableTheme.SetCellPercentFormat(worksheet, row, colOff, row, tableOff + 1);
        }

        // TOTAL Cells
        string lastCol = ExcelCellAddress.GetColumnLetter(tableOff - 1);
        string tableOffCol = ExcelCellAddress.GetColumnLetter(tableOff);
        string totalIndexLetter = ExcelCellAddress.GetColumnLetter(colOff);
        // Number of data rows in the TOTAL column: 15 for one target and 25 for three, matching
        // PopulateWorksheet.
        int roffTotalSpan = 15 + Math.Max(0, (tableInfo.Targets.Count() - 1) * 5);
        for (int r = 0; r < roffTotalSpan; r++)
        {
            worksheet.Cells[rowOff + r, tableOff, rowOff + r, tableOff + 1].Merge = true;
            // span-5 is the buying Definition row, which holds text, so it gets no total.
            if(r == roffTotalSpan - 5)
            {
                continue;
            }

            if (cppCellIndexList.Contains(r))
            {
                // The buying CPP row has its EqGRPs one row above; the target CPP rows have a
                // Share row between, so they look two rows up. With rowOff 3, groups in C–F and
                // TOTAL in G, r=9 gives G12 = G3/G10 and r=13 gives G16 = G3/G15.
                var offset = r == cppCellIndexList.Last() ? 1 : 2;
                string cppFormulaTotal = $"{tableOffCol}{rowOff}/{tableOffCol}{rowOff + r - offset}";
                worksheet.Cells[rowOff + r, tableOff].Formula = cppFormulaTotal;
            }
            else
            {
                // Other rows total the group columns, for example SUM(C5:F5).
                string formulaTotal = $"SUM({totalIndexLetter}{rowOff + r}:{lastCol}{rowOff + r})";
                worksheet.Cells[rowOff + r, tableOff].Formula = formulaTotal;
            }
        }

        FormatRows(worksheet, rowOff, colOff, tableOff + 1, tableInfo.Targets.Count());
        MHTableTheme.SetCellDefaultStyleWithHAlignment(worksheet, rowOff, colOff, tmpRowOff + 4 , tableOff + 1);

        StyleBoldRows(worksheet, rowOff, colOff, tableOff + 1);
    }

    private static void FormatRows(ExcelWorksheet worksheet, int rowOff, int firstCol, int lastCol, int numTargets)
    {
        // Money format goes on Net and on rows +2 to +4 (agency fee, with fee, VAT); the share row
        // +1 is skipped because it is a percentage.
        MHTableTheme.SetCellMoneyFormat(worksheet, rowOff, firstCol, rowOff, lastCol);
        MHTableTheme.SetCellMoneyFormat(worksheet, rowOff + 2, firstCol, rowOff + 4, lastCol);
        
        int tmpRowOff = rowOff + 5;
        List<int> roundedRows = new List<int> { tmpRowOff, tmpRowOff + 2 };
        List<int> moneyRows = new List<int> { tmpRowOff + 4 };

        if (numTargets > 1)
        {
            tmpRowOff += 5;
            roundedRows.Add(tmpRowOff);
            roundedRows.Add(tmpRowOff + 2);
            moneyRows.Add(tmpRowOff + 4);
        }

        if (numTargets > 2)
        {
            tmpRowOff += 5;
            roundedRows.Add(tmpRowOff);
            roundedRows.Add(tmpRowOff + 2);
            moneyRows.Add(tmpRowOff + 4);
        }
        // After this step tmpRowOff is the buying Definition row. Its GRPs and EqGRPs are rounded
        // and its CPP is money; Airings gets neither format.
        tmpRowOff += 5;
        roundedRows.Add(tmpRowOff + 1);
        roundedRows.Add(tmpRowOff + 2);
        moneyRows.Add(tmpRowOff + 3);

        foreach(var roundedRow in roundedRows)
        {
            MHTableTheme.SetCellRoundedFormat(worksheet, roundedRow, firstCol, roundedRow, lastCol);
        }

        foreach(var moneyRow in moneyRows)
        {
            MHTableTheme.SetCellMoneyFormat(worksheet, moneyRow, firstCol, moneyRow, lastCol);
        }

        
    }

    /// <summary>
    /// The positions count from 1 at rowOff: Net, budget Share, primary GRPs, primary Share and
    /// primary CPP.
    /// </summary>
    private static void StyleBoldRows(ExcelWorksheet worksheet, int rowOff, int firstCol, int lastCol)
    {
        var rowsToStyle = new List<int>();
        rowsToStyle.Add(1);
        rowsToStyle.Add(2);
        rowsToStyle.Add(6);
        rowsToStyle.Add(7);
        rowsToStyle.Add(10);

        foreach(var i in rowsToStyle)
        {
            worksheet.Cells[rowOff + i- 1, firstCol, rowOff + i - 1, lastCol].Style.Font.Bold = true;
        }
    }

    /// <summary>
    /// Each cell divides the value directly above it by the sum of that row across the group
    /// columns. With columns C–F and row 4, C4 holds C3/SUM(C3:F3).
    /// </summary>
    private static void AddShareRow(ExcelWorksheet worksheet, int row, int firstCol, int lastCol)
    {
        string firstChgrpIndexLetter = ExcelCellAddress.GetColumnLetter(firstCol);
        string lastChgrpIndexLetter = ExcelCellAddress.GetColumnLetter(lastCol);

        for (int col = firstCol; col <= lastCol; col++)
        {
            string currentChgrpIndexLetter = ExcelCellAddress.GetColumnLetter(col);
            string formulaShare = $"{currentChgrpIndexLetter}{row - 1}/SUM({firstChgrpIndexLetter}{row - 1}:{lastChgrpIndexLetter}{row - 1})";
            worksheet.Cells[row, col].Formula = formulaShare;
        }
    }
    /// <summary>
    /// Writes Net divided by EqGRPs in the same column. Column C, netRow 3 and eqGrpRow 10 give
    /// C3/C10.
    /// </summary>
    private static void AddCPPCell(ExcelWorksheet worksheet, int row, int netRow, int eqGrpRow, int column)
    {
        string columnIndexLetter = ExcelCellAddress.GetColumnLetter(column);
        string cppFormula = $"{columnIndexLetter}{netRow}/{columnIndexLetter}{eqGrpRow}";
        worksheet.Cells[row, column].Formula = cppFormula;
    }
}
