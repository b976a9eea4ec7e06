/*
 * Colors one month's program grid on a worksheet and writes the program labels beside it. The grid
 * is twenty rows starting at row 21, with one column per day of the month starting at column 5.
 * Each grid cell's fill is chosen from its row offset and the weekday of its date. Column 1 of the
 * same rows then gets a label, and parts of a label are colored to match that row's grid fills.
 * ApplyStyling normalizes the month first and then runs the grid pass before the label pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using OfficeOpenXml;

namespace CampaignEditor.Orders.Services;

internal static class PinkMainTemplateStylingHelper
{
    /// <summary>
    /// Worksheet row for row offset 0, so offset 19 lands on row 40.
    /// </summary>
    private const int FirstProgramRow = 21;
    /// <summary>
    /// Column for the 1st of the month, so a 31-day month fills columns 5 through 35.
    /// </summary>
    private const int FirstDateColumn = 5;
    /// <summary>
    /// Number of grid rows the matrix pass walks. The label list also has 20 entries, so both
    /// passes cover rows 21 to 40.
    /// </summary>
    private const int StyledProgramCount = 20;

    /// <summary>
    /// Fill for one cell. When ShouldOverride is false, ApplyFill leaves the cell's current fill as
    /// it is.
    /// </summary>
    private readonly record struct FillDefinition(bool ShouldOverride, OfficeOpenXml.Style.ExcelFillStyle PatternType, Color? PatternColor, Color? BackgroundColor)
    {
        public static FillDefinition KeepExisting() => new(false, OfficeOpenXml.Style.ExcelFillStyle.None, null, null);

        /// <summary>
        /// A solid fill sets the pattern color and the background color to the same value.
        /// </summary>
        public static FillDefinition Solid(Color color) => new(true, OfficeOpenXml.Style.ExcelFillStyle.Solid, color, color);

        public static FillDefinition Pattern(OfficeOpenXml.Style.ExcelFillStyle patternType, Color patternColor, Color backgroundColor) => new(true, patternType, patternColor, backgroundColor);
    }

    /// <summary>
    /// One run of a label. A null Color marks uncolored text.
    /// </summary>
    private readonly record struct TextSegment(string Text, Color? Color, bool Bold)
    {
        public static TextSegment Plain(string text) => new(text, null, false);

        /// <summary>
        /// Colored segments are always bold, and plain segments are never bold and carry no color.
        /// </summary>
        public static TextSegment Colored(string text, Color color) => new(text, color, true);
    }

    private static readonly Color White = ColorTranslator.FromHtml("#FFFFFF");
    private static readonly Color LightGray = ColorTranslator.FromHtml("#D9D9D9");
    private static readonly Color Green = ColorTranslator.FromHtml("#92D051");
    private static readonly Color Red = ColorTranslator.FromHtml("#FF0000");
    private static readonly Color DarkGray = ColorTranslator.FromHtml("#7B7B7B");
    private static readonly Color LightBlue = ColorTranslator.FromHtml("#A0C8FF");
    private static readonly Color Purple = ColorTranslator.FromHtml("#9E5ECE");
    private static readonly Color Yellow = ColorTranslator.FromHtml("#FFFF00");
    private static readonly Color Orange = ColorTranslator.FromHtml("#ED7D32");
    private static readonly Color DarkRed = ColorTranslator.FromHtml("#C00000");
    private static readonly Color Blue = ColorTranslator.FromHtml("#0070C0");
    private static readonly Color Black = ColorTranslator.FromHtml("#000000");

    public static void ApplyStyling(ExcelWorksheet worksheet, DateTime monthStart)
    {
        // Moving the date to day 1 means a monthStart such as the 15th still starts the grid on
        // the 1st, and any time of day is dropped.
        var firstDayOfMonth = new DateTime(monthStart.Year, monthStart.Month, 1);
        // For example, February 2024 gives 29, so columns 5 to 33 are styled and any later columns
        // are left untouched.
        var daysInMonth = DateTime.DaysInMonth(firstDayOfMonth.Year, firstDayOfMonth.Month);

        ApplyProgramMatrixColors(worksheet, firstDayOfMonth, daysInMonth);
        ApplyProgramNameColors(worksheet);
    }

    private static void ApplyProgramMatrixColors(ExcelWorksheet worksheet, DateTime firstDayOfMonth, int daysInMonth)
    {
        for (int rowOffset = 0; rowOffset < StyledProgramCount; rowOffset++)
        {
            for (int dayOffset = 0; dayOffset < daysInMonth; dayOffset++)
            {
                var date = firstDayOfMonth.AddDays(dayOffset);
                // For example, if the 1st falls on a Sunday, dayOffset 0 in row offset 7 resolves
                // to Red.
                var fill = ResolveProgramFill(rowOffset, date.DayOfWeek);
                var cell = worksheet.Cells[FirstProgramRow + rowOffset, FirstDateColumn + dayOffset];
                ApplyFill(cell, fill);
            }
        }
    }

    /// <summary>
    /// Offsets 0 to 3, 13 and 14 fall to the default arm and keep their existing fill. Offset 12 is
    /// red and offset 19 is light gray on every day. The other offsets vary mainly on Saturday and
    /// Sunday, and offsets 16 and 17 also single out Tuesday, Wednesday or Thursday.
    /// </summary>
    private static FillDefinition ResolveProgramFill(int rowOffset, DayOfWeek dayOfWeek)
    {
        return rowOffset switch
        {
            4 => IsWeekend(dayOfWeek) ? FillDefinition.Solid(White) : FillDefinition.Solid(Green),
            5 => IsWeekend(dayOfWeek) ? FillDefinition.Solid(White) : FillDefinition.Solid(Red),
            6 => dayOfWeek == DayOfWeek.Saturday ? FillDefinition.Solid(DarkGray) : FillDefinition.Solid(LightGray),
            7 => dayOfWeek switch
            {
                DayOfWeek.Sunday => FillDefinition.Solid(Red),
                DayOfWeek.Saturday => FillDefinition.Solid(DarkGray),
                _ => FillDefinition.Solid(LightGray)
            },
            8 => dayOfWeek switch
            {
                DayOfWeek.Sunday => FillDefinition.Solid(LightBlue),
                DayOfWeek.Saturday => FillDefinition.Solid(LightGray),
                _ => FillDefinition.Solid(White)
            },
            9 => dayOfWeek == DayOfWeek.Sunday ? FillDefinition.Solid(LightBlue) : FillDefinition.Solid(LightGray),
            10 => dayOfWeek switch
            {
                DayOfWeek.Sunday => FillDefinition.Solid(LightBlue),
                DayOfWeek.Saturday => FillDefinition.Solid(Purple),
                _ => FillDefinition.Solid(LightGray)
            },
            11 => dayOfWeek == DayOfWeek.Saturday ? FillDefinition.Solid(Purple) : FillDefinition.Pattern(OfficeOpenXml.Style.ExcelFillStyle.Gray125, White, Black),
            12 => FillDefinition.Solid(Red),
            15 => dayOfWeek switch
            {
                DayOfWeek.Sunday => FillDefinition.Solid(Yellow),
                DayOfWeek.Saturday => FillDefinition.Solid(DarkGray),
                _ => FillDefinition.Solid(White)
            },
            16 => dayOfWeek switch
            {
                DayOfWeek.Tuesday => FillDefinition.Solid(Orange),
                DayOfWeek.Saturday => FillDefinition.Solid(DarkGray),
                DayOfWeek.Sunday => FillDefinition.Solid(Yellow),
                _ => FillDefinition.Solid(White)
            },
            17 => dayOfWeek switch
            {
                DayOfWeek.Tuesday => FillDefinition.Solid(Orange),
                DayOfWeek.Wednesday => FillDefinition.Solid(DarkRed),
                DayOfWeek.Thursday => FillDefinition.Solid(Blue),
                DayOfWeek.Saturday => FillDefinition.Solid(DarkGray),
                _ => FillDefinition.Solid(LightGray)
            },
            18 => dayOfWeek == DayOfWeek.Saturday ? FillDefinition.Solid(DarkGray) : FillDefinition.Solid(LightGray),
            19 => FillDefinition.Solid(LightGray),
            _ => FillDefinition.KeepExisting()
        };
    }

    /// <summary>
    /// A label made of a single uncolored segment is written as a plain value. Any other label is
    /// written as rich text with one run per segment.
    /// </summary>
    private static void ApplyProgramNameColors(ExcelWorksheet worksheet)
    {
        var programDefinitions = BuildProgramNameDefinitions();

        for (int rowOffset = 0; rowOffset < programDefinitions.Count; rowOffset++)
        {
            var cell = worksheet.Cells[FirstProgramRow + rowOffset, 1];
            var segments = programDefinitions[rowOffset];

            if (segments.Count == 1 && segments[0].Color is null)
            {
                // Switching rich text off before assigning the value turns a cell that held runs
                // into a plain string.
                cell.IsRichText = false;
                cell.Value = segments[0].Text;
                continue;
            }

            // The value is cleared and the existing runs removed before adding new ones, so runs
            // from an earlier write don't remain ahead of the new text.
            cell.Value = string.Empty;
            cell.IsRichText = true;
            cell.RichText.Clear();

            foreach (var segment in segments)
            {
                var richText = cell.RichText.Add(segment.Text);
                richText.Bold = segment.Bold;

                // A run with no color keeps the cell's default text color.
                if (segment.Color.HasValue)
                {
                    richText.Color = segment.Color.Value;
                }
            }
        }
    }

    /// <summary>
    /// Index i goes to row 21+i. Each colored segment uses a color that also appears in that row's
    /// grid fills. For example, index 17's orange, dark red, blue and dark gray match offset 17's
    /// Tuesday, Wednesday, Thursday and Saturday cells.
    /// </summary>
    private static List<List<TextSegment>> BuildProgramNameDefinitions()
    {
        return new List<List<TextSegment>>
        {
            Plain("Novo Jutro 07:00"),
            Plain("Novo Jutro 08:00"),
            Plain("Novo Jutro 09:00"),
            Plain("Novo Jutro 10:00"),
            new() { TextSegment.Plain("Novo Jutro 11:00 ∫ "), TextSegment.Colored("Practicna Zena", Green) },
            new() { TextSegment.Colored("Dnevnik 12:00-Before", Red), TextSegment.Plain(" ∫ Novo Jutro 12:00") },
            new() { TextSegment.Plain("Elita 13:00 ∫ "), TextSegment.Colored("ZvezdeGranada-Specijal1", DarkGray) },
            new() { TextSegment.Plain("Elita 14:00 ∫ "), TextSegment.Colored("Dnevnik 12:00-Before", Red), TextSegment.Plain(" ∫ "), TextSegment.Colored("ZvezdeGranada-Specijal2", DarkGray) },
            new() { TextSegment.Plain("Serija 15:00 ∫ Elita 15:00 ∫ "), TextSegment.Colored("VikendPremijera-1", LightBlue) },
            new() { TextSegment.Plain("Elita 16:00 ∫ "), TextSegment.Colored("VikendPremijera-2", LightBlue) },
            new() { TextSegment.Plain("Elita 17:00 ∫ "), TextSegment.Colored("Magazin In-1", Purple), TextSegment.Plain(" ∫ "), TextSegment.Colored("VikendPremijera-3", LightBlue) },
            new() { TextSegment.Colored("Magazin In-2", Purple) },
            new() { TextSegment.Colored("NACIONALNI DNEVNIK 18:30", Red) },
            Plain("Serija 19:00"),
            Plain("Serija 20:00"),
            new() { TextSegment.Plain("Serija 21:00 ∫ "), TextSegment.Colored("Hit Tvit - 1", Yellow), TextSegment.Plain(" ∫ "), TextSegment.Colored("ZvezdeGranda-1", DarkGray) },
            new() { TextSegment.Colored("AmiGS-1", Orange), TextSegment.Plain(" ∫ "), TextSegment.Colored("Hit Tvit-2", Yellow), TextSegment.Plain(" ∫ "), TextSegment.Colored("ZvezdeGr-2", DarkGray), TextSegment.Plain(" ∫ Serija 22:00") },
            new() { TextSegment.Colored("AmiG Show-2", Orange), TextSegment.Plain(" ∫ Elita 23:00 ∫ "), TextSegment.Colored("ZvezdeGr-3", DarkGray), TextSegment.Plain(" ∫ "), TextSegment.Colored("Paparazzo", DarkRed), TextSegment.Plain(" ∫ "), TextSegment.Colored("BrakNN", Blue) },
            new() { TextSegment.Plain("Elita 00:00 ∫ "), TextSegment.Colored("ZvezdeGranda-4", DarkGray) },
            Plain("Elita 01:00")
        };
    }

    /// <summary>
    /// Wraps a single uncolored segment, which ApplyProgramNameColors writes as a plain value
    /// rather than rich text.
    /// </summary>
    private static List<TextSegment> Plain(string text) => new() { TextSegment.Plain(text) };

    /// <summary>
    /// Used only by row offsets 4 and 5, which are white on weekends and colored on weekdays.
    /// </summary>
    private static bool IsWeekend(DayOfWeek dayOfWeek)
    {
        return dayOfWeek == DayOfWeek.Saturday || dayOfWeek == DayOfWeek.Sunday;
    }

    private static void ApplyFill(ExcelRange cell, FillDefinition fill)
    {
        // A KeepExisting fill skips every write, so whatever fill the cell already has is kept.
        if (!fill.ShouldOverride)
        {
            return;
        }

        // For row offset 11 on days other than Saturday, this is Gray125 with a white pattern
        // color over a black background. Every other fill used here is solid.
        cell.Style.Fill.PatternType = fill.PatternType;

        if (fill.PatternColor.HasValue)
        {
            cell.Style.Fill.PatternColor.SetColor(fill.PatternColor.Value);
        }

        if (fill.BackgroundColor.HasValue)
        {
            cell.Style.Fill.BackgroundColor.SetColor(fill.BackgroundColor.Value);
        }
    }
}
