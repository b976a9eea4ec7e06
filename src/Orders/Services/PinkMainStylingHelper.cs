/*
 * Colors a monthly worksheet grid and labels its rows. For 20 program rows starting at row 21,
 * each day of the month gets a fill chosen by the row's position and the weekday, and column A of
 * the same rows gets the program label, with some parts written as bold, colored rich text.
 * ApplyStyling is the only entry point: it reduces the given date to its month, then runs the
 * matrix pass and the label pass. The label list's index lines up with the matrix row offset, and
 * each colored label part uses a color field that also fills some of that row's day cells. Rows
 * with no matrix rule keep whatever fill the sheet already has.
 */
using System.Drawing;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace CampaignEditor.Orders.Services;

internal static class PinkMainStylingHelper
{
    /// <summary>
    /// This is a 1-based row. Matrix row offsets and label list indexes are added to it, so rows 21
    /// through 40 are touched.
    /// </summary>
    private const int FirstProgramRow = 21;
    /// <summary>
    /// Day n of the month lands in column 4 + n, so a 31-day month fills columns 5 through 35.
    /// </summary>
    private const int FirstDateColumn = 5;
    /// <summary>
    /// Matches the 20 entries BuildProgramNameDefinitions returns, and ResolveProgramFill's cases
    /// only reach offset 19.
    /// </summary>
    private const int StyledProgramCount = 20;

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
        // Any day inside the month is accepted. Only the year and month are kept, so the grid
        // always starts at day 1 and the time of day is dropped.
        var firstDayOfMonth = new DateTime(monthStart.Year, monthStart.Month, 1);
        // Gives 28 to 31 date columns, so columns past the month's last day are left alone.
        var daysInMonth = DateTime.DaysInMonth(firstDayOfMonth.Year, firstDayOfMonth.Month);

        // The two passes write different columns (E onward versus A), so their order does not
        // change the result.
        ApplyProgramMatrixColors(worksheet, firstDayOfMonth, daysInMonth);
        ApplyProgramNameColors(worksheet);
    }

    private static void ApplyProgramMatrixColors(ExcelWorksheet worksheet, DateTime firstDayOfMonth, int daysInMonth)
    {
        for (var rowOffset = 0; rowOffset < StyledProgramCount; rowOffset++)
        {
            for (var columnOffset = 0; columnOffset < daysInMonth; columnOffset++)
            {
                // Column offset 0 is day 1. In a 30-day month, offset 29 is day 30 in column 34,
                // and this date's weekday picks the fill.
                var date = firstDayOfMonth.AddDays(columnOffset);
                var cell = worksheet.Cells[FirstProgramRow + rowOffset, FirstDateColumn + columnOffset];
                ApplyFill(cell, ResolveProgramFill(rowOffset, date.DayOfWeek));
            }
        }
    }

    /// <summary>
    /// Maps a row offset and weekday to a fill. Offsets 0 to 3, 13 and 14, and anything past 19
    /// return KeepExisting, so those cells keep the sheet's current fill. Example: offset 7 gives
    /// solid Red on a Sunday, DarkGray on a Saturday and LightGray on a Wednesday.
    /// </summary>
    private static FillDefinition ResolveProgramFill(int rowOffset, DayOfWeek dayOfWeek)
    {
        // Offset 11 is the only patterned case: black Gray125 dots over white on every day but
        // Saturday, which is solid Purple. Offsets 12 and 19 ignore the weekday entirely.
        return rowOffset switch
        {
            4 => IsWeekend(dayOfWeek) ? FillDefinition.Solid(White) : FillDefinition.Solid(Green),
            5 => IsWeekend(dayOfWeek) ? FillDefinition.Solid(White) : FillDefinition.Solid(Red),
            6 => dayOfWeek switch
            {
                DayOfWeek.Saturday => FillDefinition.Solid(DarkGray),
                _ => FillDefinition.Solid(LightGray)
            },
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
            11 => dayOfWeek == DayOfWeek.Saturday
                ? FillDefinition.Solid(Purple)
                : FillDefinition.Pattern(ExcelFillStyle.Gray125, White, Black),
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

    private static void ApplyProgramNameColors(ExcelWorksheet worksheet)
    {
        // The list position is the row offset, so reordering entries moves labels to other rows
        // without changing the matrix colors.
        var definitions = BuildProgramNameDefinitions();
        for (var index = 0; index < definitions.Count; index++)
        {
            var cell = worksheet.Cells[FirstProgramRow + index, 1];
            var segments = definitions[index];
            // A single uncolored segment is stored as a plain string value. IsRichText is turned
            // off first, so a cell that held rich text becomes a normal text cell.
            if (segments.Count == 1 && !segments[0].Color.HasValue)
            {
                cell.IsRichText = false;
                cell.Value = segments[0].Text;
                continue;
            }

            // The value is blanked and existing runs are cleared before adding, so runs from an
            // earlier call are not kept alongside the new ones.
            cell.Value = string.Empty;
            cell.IsRichText = true;
            cell.RichText.Clear();
            foreach (var segment in segments)
            {
                // Runs are appended in list order, so the cell text is the segment texts joined.
                // Colored segments are bold because TextSegment.Colored sets Bold.
                var richText = cell.RichText.Add(segment.Text);
                richText.Bold = segment.Bold;
                if (segment.Color.HasValue)
                {
                    richText.Color = segment.Color.Value;
                }
                else
                {
                    // Uncolored runs get an explicit Black, so every run in the cell has a set
                    // color.
                    richText.Color = Black;
                }
            }
        }
    }

    /// <summary>
    /// Returns 20 entries, one per program row. A one-element uncolored list becomes a plain cell,
    /// and any list with a colored segment becomes rich text. Entries 11 and 12 each hold a single
    /// colored segment, so they still take the rich-text route to keep color and bold.
    /// </summary>
    private static List<List<TextSegment>> BuildProgramNameDefinitions()
    {
        return new List<List<TextSegment>>
        {
            Plain("Novo Jutro 07:00"),
            Plain("Novo Jutro 08:00"),
            Plain("Novo Jutro 09:00"),
            Plain("Novo Jutro 10:00"),
            new()
            {
                TextSegment.Plain("Novo Jutro 11:00 ∫ "),
                TextSegment.Colored("Practicna Zena", Green)
            },
            new()
            {
                TextSegment.Colored("Dnevnik 12:00-Before", Red),
                TextSegment.Plain(" ∫ Novo Jutro 12:00")
            },
            new()
            {
                TextSegment.Plain("Elita 13:00 ∫ "),
                TextSegment.Colored("ZvezdeGranada-Specijal1", DarkGray)
            },
            new()
            {
                TextSegment.Plain("Elita 14:00 ∫ "),
                TextSegment.Colored("Dnevnik 12:00-Before", Red),
                TextSegment.Plain(" ∫ "),
                TextSegment.Colored("ZvezdeGranada-Specijal2", DarkGray)
            },
            new()
            {
                TextSegment.Plain("Serija 15:00 ∫ Elita 15:00 ∫ "),
                TextSegment.Colored("VikendPremijera-1", LightBlue)
            },
            new()
            {
                TextSegment.Plain("Elita 16:00 ∫ "),
                TextSegment.Colored("VikendPremijera-2", LightBlue)
            },
            new()
            {
                TextSegment.Plain("Elita 17:00 ∫ "),
                TextSegment.Colored("Magazin In-1", Purple),
                TextSegment.Plain(" ∫ "),
                TextSegment.Colored("VikendPremijera-3", LightBlue)
            },
            new()
            {
                TextSegment.Colored("Magaizn In-2", Purple)
            },
            new()
            {
                TextSegment.Colored("NACIONALNI DNEVNIK 18:30", Red)
            },
            Plain("Serija 19:00"),
            Plain("Serija 20:00"),
            new()
            {
                TextSegment.Plain("Serija 21:00 ∫ "),
                TextSegment.Colored("Hit Tvit - 1", Yellow),
                TextSegment.Plain(" ∫ "),
                TextSegment.Colored("ZvezdeGranda-1", DarkGray)
            },
            new()
            {
                TextSegment.Colored("AmiGS-1", Orange),
                TextSegment.Plain(" ∫ "),
                TextSegment.Colored("Hit Tvit-2", Yellow),
                TextSegment.Plain(" ∫ "),
                TextSegment.Colored("ZvezdeGr-2", DarkGray),
                TextSegment.Plain(" ∫ Serija 22:00")
            },
            new()
            {
                TextSegment.Colored("AmiG Show-2", Orange),
                TextSegment.Plain(" ∫ Elita 23:00 ∫ "),
                TextSegment.Colored("ZvezdeGr-3", DarkGray),
                TextSegment.Plain(" ∫ "),
                TextSegment.Colored("Paparazzo", DarkRed),
                TextSegment.Plain(" ∫ "),
                TextSegment.Colored("BrakNN", Blue)
            },
            new()
            {
                TextSegment.Plain("Elita 00:00 ∫ "),
                TextSegment.Colored("ZvezdeGranda-4", DarkGray)
            },
            Plain("Elita 01:00")
        };
    }

    /// <summary>
    /// Wraps one uncolored segment, which is the shape ApplyProgramNameColors writes as a plain
    /// value.
    /// </summary>
    private static List<TextSegment> Plain(string text) => new() { TextSegment.Plain(text) };

    /// <summary>
    /// Used only by offsets 4 and 5, which turn white on both weekend days.
    /// </summary>
    private static bool IsWeekend(DayOfWeek dayOfWeek)
        => dayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    /// <summary>
    /// Does nothing for KeepExisting. Otherwise the pattern type is set before either color, since
    /// EPPlus needs a pattern type in place before a fill color can be set.
    /// </summary>
    private static void ApplyFill(ExcelRange cell, FillDefinition fill)
    {
        if (!fill.ShouldOverride)
        {
            return;
        }

        cell.Style.Fill.PatternType = fill.PatternType;
        if (fill.BackgroundColor.HasValue)
        {
            cell.Style.Fill.BackgroundColor.SetColor(fill.BackgroundColor.Value);
        }

        if (fill.PatternColor.HasValue)
        {
            cell.Style.Fill.PatternColor.SetColor(fill.PatternColor.Value);
        }
    }

    /// <summary>
    /// Describes one cell fill. When ShouldOverride is false, ApplyFill ignores the other fields
    /// and leaves the cell untouched.
    /// </summary>
    private readonly record struct FillDefinition(
        bool ShouldOverride,
        ExcelFillStyle PatternType,
        Color? BackgroundColor,
        Color? PatternColor)
    {
        public static FillDefinition KeepExisting() => new(false, ExcelFillStyle.None, null, null);

        /// <summary>
        /// Passes the same color as both background and pattern color, so both fill color slots
        /// carry it.
        /// </summary>
        public static FillDefinition Solid(Color color) => new(true, ExcelFillStyle.Solid, color, color);

        /// <summary>
        /// Keeps the two colors separate. Offset 11 uses it for black Gray125 dots over white.
        /// </summary>
        public static FillDefinition Pattern(ExcelFillStyle patternType, Color backgroundColor, Color patternColor)
            => new(true, patternType, backgroundColor, patternColor);
    }

    /// <summary>
    /// One run of label text, where a null Color is written as black. The factories tie bold to
    /// color: Plain is never bold and Colored is always bold.
    /// </summary>
    private readonly record struct TextSegment(string Text, Color? Color, bool Bold)
    {
        public static TextSegment Plain(string text) => new(text, null, false);

        public static TextSegment Colored(string text, Color color) => new(text, color, true);
    }
}
