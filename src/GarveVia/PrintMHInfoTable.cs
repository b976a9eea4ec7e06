/*
 * Writes a campaign information block into an EPPlus worksheet as label/value pairs. The block
 * shows client, brands, campaign name, start and end dates, and up to three target groups.
 * PopulateWorksheet styles the block and returns how many rows it spans, so callers can place the
 * next table below it. PopulateWorksheetShorten writes just the first three rows, without styling.
 */
using Database.DTOs.BrandDTO;
using Database.DTOs.CampaignDTO;
using Database.DTOs.ClientDTO;
using Database.DTOs.TargetDTO;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace CampaignEditor.GarveVia
{
    public class PrintMHInfoTable
    {

        /// <summary>
        /// Brands and Targets are read by index, so their order decides which brand comes first and
        /// which target counts as primary.
        /// </summary>
        public class MHInfoTable
        {
            public ClientDTO Client { get; set; }
            public List<BrandDTO> Brands { get; set; }
            public CampaignDTO Campaign { get; set; }
            public List<TargetDTO> Targets { get; set; }
        }

        public static int PopulateWorksheet(ExcelWorksheet worksheet, MHInfoTable tableInfo, int rowOff, int colOff)
        {
            var start = TimeFormat.YMDStringToDateTime(tableInfo.Campaign.cmpsdate);
            var end = TimeFormat.YMDStringToDateTime(tableInfo.Campaign.cmpedate);
            var targets = tableInfo.Targets;

            worksheet.Cells[rowOff, colOff].Value = "Client";
            worksheet.Cells[rowOff, colOff + 1].Value = tableInfo.Client.clname.Trim();

            worksheet.Cells[rowOff + 1, colOff].Value = "Brand";

            // Brands go rightward along one row, one column each, rather than down.
            for (int i = 0; i < tableInfo.Brands.Count(); i++)
            {
                worksheet.Cells[rowOff + 1, colOff + 1 + i].Value = tableInfo.Brands[i].brand.Trim();
            }

            worksheet.Cells[rowOff + 2, colOff].Value = "Campaign";
            worksheet.Cells[rowOff + 2, colOff + 1].Value = tableInfo.Campaign.cmpname.Trim();

            worksheet.Cells[rowOff + 3, colOff].Value = "Start date";
            worksheet.Cells[rowOff + 3, colOff + 1].Value = start;
            // The format shows the full month name, then day and year.
            worksheet.Cells[rowOff + 3, colOff + 1].Style.Numberformat.Format = "mmmm d, yyyy";

            worksheet.Cells[rowOff + 4, colOff].Value = "End date";
            worksheet.Cells[rowOff + 4, colOff + 1].Value = end;
            worksheet.Cells[rowOff + 4, colOff + 1].Style.Numberformat.Format = "mmmm d, yyyy";

            // Each label is written only when that many targets exist. Targets past the third get
            // no row.
            if (targets.Count > 0)
            {
                worksheet.Cells[rowOff + 5, colOff].Value = "Primary TG";
                worksheet.Cells[rowOff + 5, colOff + 1].Value = targets[0].targname.Trim();
            }

            if (targets.Count > 1)
            {
                worksheet.Cells[rowOff + 6, colOff].Value = "Secondary TG";
                worksheet.Cells[rowOff + 6, colOff + 1].Value = targets[1].targname.Trim();
            }

            if (targets.Count > 2)
            {
                worksheet.Cells[rowOff + 7, colOff].Value = "Tertiary TG";
                worksheet.Cells[rowOff + 7, colOff + 1].Value = targets[2].targname.Trim();
            }

            // The styled range and the returned count both grow by the full target count. The
            // styling covers only the first two columns, so brands from the second one onward are
            // left unstyled.
            MHTableTheme.FillCellBoldPopStyle(worksheet, rowOff, colOff, rowOff + 4 + targets.Count(), colOff + 1);
            worksheet.Cells[rowOff, colOff, rowOff + 4 + targets.Count(), colOff + 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;

            // With two targets the block covers 5 + 2 = 7 rows: five fixed rows and one per
            // target.
            return 5 + targets.Count();
        }

        /// <summary>
        /// The short form writes only client, brands and campaign, and returns the three rows it
        /// fills.
        /// </summary>
        public static int PopulateWorksheetShorten(ExcelWorksheet worksheet, MHInfoTable tableInfo, int rowOff, int colOff)
        {
            worksheet.Cells[rowOff, colOff].Value = "Client";
            worksheet.Cells[rowOff, colOff + 1].Value = tableInfo.Client.clname.Trim();

            worksheet.Cells[rowOff + 1, colOff].Value = "Brand";

            // No theme or alignment is applied here, unlike in PopulateWorksheet.
            for (int i = 0; i < tableInfo.Brands.Count(); i++)
            {
                worksheet.Cells[rowOff + 1, colOff + 1 + i].Value = tableInfo.Brands[i].brand.Trim();
            }

            worksheet.Cells[rowOff + 2, colOff].Value = "Campaign";
            worksheet.Cells[rowOff + 2, colOff + 1].Value = tableInfo.Campaign.cmpname.Trim();

            return 3;
        }
    }
}
