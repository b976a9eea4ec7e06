using System.IO;
using CampaignEditor.Orders.Models;
using OfficeOpenXml;

namespace CampaignEditor.Orders.Services;

/// <summary>
/// Fills the PINK month template. It has the frame of the PINK Cable templates (spots in rows 13
/// to 17, date headers on row 20, slot rows from 21 with their times in column B, days from column
/// E), so the letters are placed as for those channels, merged per cell; the 20 slots are then
/// named and coloured by weekday.
/// </summary>
public class PinkOrderGenerator
{
    private readonly PinkParticularChannelOrderGenerator _slotOrderGenerator;

    public PinkOrderGenerator(MediaHouseOrderExtractionService extractionService)
    {
        _slotOrderGenerator = new PinkParticularChannelOrderGenerator(extractionService);
    }

    public void GenerateOrder(string inputFilePath, string templateFilePath, string outputFilePath, DateTime selectedMonthStart, OrderMediaPlanSource source = OrderMediaPlanSource.Listing)
    {
        _slotOrderGenerator.GenerateOrder(inputFilePath, templateFilePath, outputFilePath, selectedMonthStart, "PINK", source);

        using var package = new ExcelPackage(new FileInfo(outputFilePath));
        PinkMainStylingHelper.ApplyStyling(package.Workbook.Worksheets.First(), selectedMonthStart);
        package.Save();
    }
}
