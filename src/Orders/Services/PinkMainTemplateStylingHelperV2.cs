/*
 * Provides an ApplyStyling entry point taking a worksheet and month, whose body makes no changes.
 */
using System;
using OfficeOpenXml;

namespace CampaignEditor.Orders.Services;

internal static class PinkMainTemplateStylingHelperV2
{
    public static void ApplyStyling(ExcelWorksheet worksheet, DateTime monthStart)
    {
    }
}
