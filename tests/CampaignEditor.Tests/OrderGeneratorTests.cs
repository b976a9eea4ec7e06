/*
 * Generates each media house's order from a Listing plan and a template built here, then reopens
 * the output with EPPlus. It checks header cells, TVC rows, where each scheduled letter lands, the
 * count formulas and which rows or sheets end up hidden. Plan and Book are shared with the other
 * order test classes, and Plan lays out Campaign Info and Program Schema the way the listing
 * extraction reads them. Every generator writes out/order.xlsx under the per-test directory.
 */
using CampaignEditor.Orders.Models;
using CampaignEditor.Orders.Services;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Xunit;

namespace CampaignEditor.Tests;

/// <summary>
/// Each generator on a Listing plan for March 2025 (day 0 is Saturday 01.03) and a template made
/// here, read back with EPPlus.
/// </summary>
public sealed class OrderGeneratorTests : IDisposable
{
    /// <summary>
    /// 1 March 2025 is a Saturday, the day-0 column of every plan.
    /// </summary>
    private static readonly DateTime March = new(2025, 3, 1);
    private readonly string _dir = Directory.CreateTempSubdirectory("orders").FullName;
    private readonly MediaHouseOrderExtractionService _extraction = new();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A plan in the layout PrintForecastOrders exports. Letters[i] is the spot of day i, '.' none.
    /// </summary>
    internal static string Plan(string dir, params (string Station, string Show, string Time, string Letters)[] rows)
    {
        // Always plan.xlsx, so a second call in the same directory replaces the first.
        var path = Path.Combine(dir, "plan.xlsx");
        using var package = new ExcelPackage();
        var info = package.Workbook.Worksheets.Add("Campaign Info");
        info.Cells["B2"].Value = "Client";
        info.Cells["B3"].Value = "Spring";
        info.Cells["B4"].Value = "01.03.2025";
        info.Cells["B5"].Value = "31.03.2025";
        // Two TVCs, A for 20 s and B for 30 s, in columns G to I.
        info.Cells["G2"].Value = "A"; info.Cells["H2"].Value = "Spot A"; info.Cells["I2"].Value = 20;
        info.Cells["G3"].Value = "B"; info.Cells["H3"].Value = "Spot B"; info.Cells["I3"].Value = 30;
        var schema = package.Workbook.Worksheets.Add("Program Schema");
        // The listing extraction rejects a Program Schema without this header.
        schema.Cells["H1"].Value = "BUDGET";
        for (var i = 0; i < rows.Length; i++)
        {
            // Program rows start at row 2, below the header.
            var row = i + 2;
            schema.Cells[row, 1].Value = rows[i].Station;
            schema.Cells[row, 2].Value = rows[i].Show;
            schema.Cells[row, 3].Value = "Prime";
            schema.Cells[row, 4].Value = "Break inside";
            schema.Cells[row, 5].Value = rows[i].Time;
            // The time goes into both column 5 and column 7.
            schema.Cells[row, 7].Value = rows[i].Time;
            // Day i goes to column 10 + i, which is J for day 0, and '.' leaves the cell empty.
            for (var day = 0; day < rows[i].Letters.Length; day++)
                if (rows[i].Letters[day] != '.')
                    schema.Cells[row, 10 + day].Value = rows[i].Letters[day].ToString();
        }

        package.SaveAs(new FileInfo(path));
        return path;
    }

    internal static string Book(string dir, string name, Action<ExcelWorkbook> fill)
    {
        var path = Path.Combine(dir, name + ".xlsx");
        using var package = new ExcelPackage();
        fill(package.Workbook);
        package.SaveAs(new FileInfo(path));
        return path;
    }

    private string Plan(params (string, string, string, string)[] rows) => Plan(_dir, rows);

    /// <summary>
    /// Each named sheet gets Z1 set and is otherwise left empty for the generator.
    /// </summary>
    private string Template(params string[] sheets) => Book(_dir, "template", book =>
    {
        foreach (var sheet in sheets)
            book.Worksheets.Add(sheet).Cells["Z1"].Value = "template";
    });

    private string Template(Action<ExcelWorksheet> fill) => Book(_dir, "template", book => fill(book.Worksheets.Add("Order")));

    /// <summary>
    /// Reopens the generated file and returns the named sheet, Order by default.
    /// </summary>
    private ExcelWorksheet Output(string name = "Order")
    {
        var package = new ExcelPackage(new FileInfo(Path.Combine(_dir, "out", "order.xlsx")));
        return package.Workbook.Worksheets[name];
    }

    private string OutFile => Path.Combine(_dir, "out", "order.xlsx");

    /// <summary>
    /// Writes time labels down one column from firstRow; these are the slot rows the time-based
    /// generators match against.
    /// </summary>
    private static void Times(ExcelWorksheet ws, int column, int firstRow, params string[] times)
    {
        for (var i = 0; i < times.Length; i++)
            ws.Cells[firstRow + i, column].Value = times[i];
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void Rts_order_packs_the_month_programs_and_hides_unused_rows(int channel)
    {
        // Dnevnik airs A on day 0 and B on day 2, and Film has no letters.
        var plan = Plan(($"RTS {channel}", "Dnevnik", "19:30", "A.B"), ($"RTS {channel}", "Film", "21:00", ""));
        // B20 holds a value the generator is expected to clear.
        var template = Template(ws => ws.Cells["B20"].Value = "old");

        if (channel == 1)
            new Rts1OrderGenerator(_extraction).GenerateMediaHouseOrder(plan, template, OutFile, March);
        else
            new Rts2OrderGenerator(_extraction).GenerateMediaHouseOrder(plan, template, OutFile, March);

        var ws = Output();
        Assert.Equal("Client", ws.Cells["C1"].Text);
        Assert.Equal(("Spot A", "20", "Spot B"), (ws.Cells["B6"].Text, ws.Cells["E6"].Text, ws.Cells["B7"].Text));
        // Programs start on row 13, and D13 holds the break type as written for this channel.
        Assert.Equal(("Dnevnik", "19:30", "SECA"), (ws.Cells["B13"].Text, ws.Cells["C13"].Text, ws.Cells["D13"].Text));
        // Day columns run from F to AJ, 31 columns for March.
        Assert.Equal(("A", "", "B"), (ws.Cells["F13"].Text, ws.Cells["G13"].Text, ws.Cells["H13"].Text));
        // AK counts the letters in a program row, and F67 counts one day over rows 13 to 66.
        Assert.Equal("SUMPRODUCT(LEN(F13:AJ13))", ws.Cells["AK13"].Formula);
        Assert.Equal("SUMPRODUCT(LEN(F13:F66))", ws.Cells["F67"].Formula);
        Assert.Equal("", ws.Cells["B20"].Text);
        // Row 14 has Film, which airs nothing, so it is hidden.
        Assert.True(ws.Row(14).Hidden);
        // U10 and X10 hold the month and year, and E76 holds the channel number.
        Assert.Equal((3, 2025, channel), (Convert.ToInt32(ws.Cells["U10"].Value), Convert.ToInt32(ws.Cells["X10"].Value), Convert.ToInt32(ws.Cells["E76"].Value)));
    }

    [Fact]
    public void Prva_order_runs_fourteen_days_a_sheet_from_the_week_start()
    {
        // A is on day 2, 3 March, the week start passed below. B is on day 17, 18 March, which is
        // day 1 of the second fourteen-day sheet.
        var plan = Plan(("PRVA", "Jutro", "07:10", "..A" + new string('.', 14) + "B"), ("PRVA", "Film", "21:00", ""));

        new PrvaParticularChannelOrderGenerator(_extraction).GenerateOrder(plan, Template("W1", "W2"), OutFile, new DateTime(2025, 3, 3), "PRVA");

        var first = Output("W1");
        var second = Output("W2");
        // E37 holds the week start the order runs from.
        Assert.Equal(("Client", "Spring", "03.03.2025"), (first.Cells["C1"].Text, first.Cells["C2"].Text, first.Cells["E37"].Text));
        Assert.Equal(("Spot A", "20", "A"), (first.Cells["B6"].Text, first.Cells["C6"].Text, first.Cells["D6"].Text));
        // Program rows start at 40, the station is written in lower case, and day 0 is column E.
        Assert.Equal(("prva", "Jutro", "07:10", "A"), (first.Cells["A40"].Text, first.Cells["B40"].Text, first.Cells["C40"].Text, first.Cells["E40"].Text));
        Assert.Equal("B", second.Cells["F40"].Text);
        // Each sheet counts fourteen day columns, E to R.
        Assert.Equal("SUMPRODUCT(LEN(E40:R40))", second.Cells["S40"].Formula);
        // Film airs nothing, so its row is hidden on the first sheet, while the second sheet keeps
        // row 40 visible for B.
        Assert.True(first.Row(41).Hidden);
        Assert.False(second.Row(40).Hidden);
    }

    [Fact]
    public void Pink_cable_order_places_letters_by_time_merged_or_spread()
    {
        // Show 1 airs A on 1 March and B on 2 March at 19:29; Show 2 airs C on 1 March at 19:30.
        var plan = Plan(("PINK Comedy", "Show 1", "19:29", "AB"), ("PINK Comedy", "Show 2", "19:30", "C"));
        // Slot rows 21–23 hold 19:00, 19:30 and 20:00.
        var template = Template(ws => Times(ws, 2, 21, "19:00", "19:30", "20:00"));
        var generator = new PinkParticularChannelOrderGenerator(_extraction);

        generator.GenerateOrder(plan, template, OutFile, March, "PINK_COMEDY");
        var ws = Output();
        Assert.Equal(("Client", "Spring"), (ws.Cells["B4"].Text, ws.Cells["B5"].Text));
        Assert.Equal(("Spot A", "20", "A"), (ws.Cells["A13"].Text, ws.Cells["B13"].Text, ws.Cells["D13"].Text));
        // Row 20 heads each day column with its date and a day name.
        Assert.Equal("01.03.2025\nSatur.", ws.Cells["E20"].Text);
        // Both shows land on the 19:30 row. On 1 March, A and C share E22 joined by a slash, B is
        // alone in F22, and the next row stays empty.
        Assert.Equal(("A/C", "B", ""), (ws.Cells["E22"].Text, ws.Cells["F22"].Text, ws.Cells["E23"].Text));
        // B8 and B9 are the first and last days with letters, 1 and 2 March, not the campaign's 31
        // March end.
        Assert.Equal(("01.03.2025", "02.03.2025"), (ws.Cells["B8"].Text, ws.Cells["B9"].Text));
        // The row count drops slashes so that A/C counts as two spots, and AJ24 sums the three
        // slot rows.
        Assert.Equal("SUMPRODUCT(LEN(SUBSTITUTE(E22:AI22,\"/\",\"\")))", ws.Cells["AJ22"].Formula);
        Assert.Equal("SUM(AJ21:AJ23)", ws.Cells["AJ24"].Formula);

        // Spreading moves the second spot of a shared cell to the same day in the next row.
        generator.GenerateOrder(plan, template, OutFile, March, "PINK_COMEDY", OrderMediaPlanSource.Listing, spreadMultipleSpots: true);
        ws = Output();
        Assert.Equal(("A", "C"), (ws.Cells["E22"].Text, ws.Cells["E23"].Text));
    }

    [Fact]
    public void Pink_order_fills_the_slots_then_names_and_colours_them_by_weekday()
    {
        var plan = Plan(("PINK", "Jutro", "08:00", "A"));
        // Twenty slot rows, 21 to 40, labeled 07:00 up to 26:00.
        var template = Template(ws => Times(ws, 2, 21, Enumerable.Range(7, 20).Select(hour => $"{hour:00}:00").ToArray()));

        new PinkOrderGenerator(_extraction).GenerateOrder(plan, template, OutFile, March);

        var ws = Output();
        // 08:00 is the second slot, row 22, and day 0 is column E.
        Assert.Equal(("A", "Client"), (ws.Cells["E22"].Text, ws.Cells["B4"].Text));
        Assert.Equal("SUMPRODUCT(LEN(SUBSTITUTE(E22:AI22,\"/\",\"\")))", ws.Cells["AJ22"].Formula);
        // Column A gets program names written over the slot labels.
        Assert.Equal("Novo Jutro 11:00 ∫ Practicna Zena", ws.Cells["A25"].Value.ToString());
        Assert.Equal("Elita 01:00", ws.Cells["A40"].Text);
        // Row 25 is white at the weekend and green on weekdays; row 32 is purple on Saturday and
        // black dots on white otherwise.
        Assert.Equal("FFFFFFFF", ws.Cells["E25"].Style.Fill.BackgroundColor.Rgb);
        // Column E is day 0, Saturday, and G is day 2, Monday.
        Assert.Equal("FF92D051", ws.Cells["G25"].Style.Fill.BackgroundColor.Rgb);
        Assert.Equal("FF9E5ECE", ws.Cells["E32"].Style.Fill.BackgroundColor.Rgb);
        // Column F is Sunday, drawn as a Gray125 pattern of black on white.
        Assert.Equal(ExcelFillStyle.Gray125, ws.Cells["F32"].Style.Fill.PatternType);
        Assert.Equal(("FFFFFFFF", "FF000000"), (ws.Cells["F32"].Style.Fill.BackgroundColor.Rgb, ws.Cells["F32"].Style.Fill.PatternColor.Rgb));
    }

    [Fact]
    public void Happy_order_moves_a_letter_off_a_taken_cell()
    {
        // A start time that is no time matches no row, and that program is left out.
        var plan = Plan(("HAPPY", "S1", "20:00", "A"), ("HAPPY", "S2", "20:00", ".B"), ("HAPPY", "S3", "20:00", ".C"), ("HAPPY", "S4", "Live", "D"));
        // Slots 20:00, 20:05 and 20:10 sit on rows 29–31, and F30, the 20:05 cell of 2 March, is
        // filled red.
        var template = Template(ws =>
        {
            Times(ws, 2, 29, "20:00", "20:05", "20:10");
            ws.Cells["F30"].Style.Fill.PatternType = ExcelFillStyle.Solid;
            ws.Cells["F30"].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Red);
        });

        new HappyOrderGenerator(_extraction).GenerateOrder(plan, template, OutFile, March);

        var ws = Output();
        Assert.Equal(("Spot A", "20", "Spring", "A"), (ws.Cells["A13"].Text, ws.Cells["B13"].Text, ws.Cells["C13"].Text, ws.Cells["D13"].Text));
        // A takes E29 and B takes F29, so C, on the same day and time, moves down past the red F30
        // to F31.
        Assert.Equal(("A", "B", "", "C"), (ws.Cells["E29"].Text, ws.Cells["F29"].Text, ws.Cells["F30"].Text, ws.Cells["F31"].Text));
        Assert.Equal(("01.03.2025", "02.03.2025"), (ws.Cells["B8"].Text, ws.Cells["B9"].Text));
    }

    [Fact]
    public void Superstar_order_keeps_only_the_month_block_and_counts_its_spots()
    {
        // S airs A on day 0 and B on day 2 at 20:00; T airs C on day 0 at 20:10.
        var plan = Plan(("Superstar TV", "S", "20:00", "A.B"), ("Superstar TV", "T", "20:10", "C"));
        var template = Template(ws =>
        {
            // The template has a February block from row 10 and a March block from row 20, each
            // with day numbers from column G, two slot rows and a Total row, then a note at row
            // 30.
            ws.Cells["G10"].Value = "FEBRUAR";
            for (var day = 1; day <= 28; day++) ws.Cells[11, 6 + day].Value = day;
            Times(ws, 5, 12, "19:00", "20:00");
            ws.Cells["C14"].Value = "Total";
            ws.Cells["G20"].Value = "MART";
            for (var day = 1; day <= 31; day++) ws.Cells[21, 6 + day].Value = day;
            Times(ws, 5, 22, "19:00", "20:00");
            ws.Cells["C24"].Value = "Total";
            ws.Cells["C30"].Value = "Napomena";
        });

        new SuperstarOrderGenerator(_extraction).GenerateOrder(plan, template, OutFile, March);

        var ws = Output();
        Assert.Equal(("Client", "Spring", "MAR"), (ws.Cells["D3"].Text, ws.Cells["D4"].Text, ws.Cells["D5"].Text));
        Assert.Equal(("Spot A", "20", "A"), (ws.Cells["G3"].Text, ws.Cells["H3"].Text, ws.Cells["I3"].Text));
        // Only the March block remains, moved up to row 10, with days from G to AK and a header in
        // AL.
        Assert.Equal(("MART", "1", "31", "Argins"), (ws.Cells["G10"].Text, ws.Cells["G11"].Text, ws.Cells["AK11"].Text, ws.Cells["AL11"].Text));
        // Both 20:00 and 20:10 fill the 20:00 row, so day 0 holds A/C; everything below moves up
        // ten rows, bringing the note from C30 to C20.
        Assert.Equal(("20:00", "A/C", "B", "Total", "Napomena"), (ws.Cells["E13"].Text, ws.Cells["G13"].Text, ws.Cells["I13"].Text, ws.Cells["C14"].Text, ws.Cells["C20"].Text));
        // G14 counts the day's spots with slashes removed, and AL14 sums the per-row counts.
        Assert.Equal("SUMPRODUCT(LEN(SUBSTITUTE(G12:G13,\"/\",\"\")))", ws.Cells["G14"].Formula);
        Assert.Equal("SUM(AL12:AL13)", ws.Cells["AL14"].Formula);
    }

    [Fact]
    public void Kurir_order_matches_the_row_by_day_group_and_interval()
    {
        // A airs on Saturday 1 March and B on Monday 3 March, both at 19:40.
        var plan = Plan(("Kurir TV", "K", "19:40", "A.B"));
        var template = Template(ws =>
        {
            // Two rows cover the same 19:00–20:00 interval, one labeled pon-pet and one sub-ned.
            ws.Cells["C24"].Value = "pon-pet"; ws.Cells["D24"].Value = "19:00-20:00"; ws.Cells["E24"].Value = "19:30";
            ws.Cells["C25"].Value = "sub-ned"; ws.Cells["D25"].Value = "19:00-20:00"; ws.Cells["E25"].Value = "19:30";
        });

        new KurirTvOrderGenerator(_extraction).GenerateOrder(plan, template, OutFile, March);

        var ws = Output();
        Assert.Equal(("Client", "01.03.2025-31.03.2025"), (ws.Cells["C5"].Text, ws.Cells["C7"].Text));
        Assert.Equal(("Spot A", "A", "20", "C"), (ws.Cells["B10"].Text, ws.Cells["C10"].Text, ws.Cells["D10"].Text, ws.Cells["C12"].Text));
        // Day columns start at F with 1 March, so H is 3 March.
        Assert.Equal(new DateTime(2025, 3, 3), ws.Cells["H23"].GetValue<DateTime>());
        // Saturday's A goes to the sub-ned row 25, and Monday's B goes to the pon-pet row 24.
        Assert.Equal(("A", "", "B"), (ws.Cells["F25"].Text, ws.Cells["F24"].Text, ws.Cells["H24"].Text));
    }

    [Fact]
    public void Disney_order_writes_one_block_a_station_over_the_whole_campaign()
    {
        // The first station airs A on day 0, and the second airs B on day 30, 31 March.
        var plan = Plan(("Star Crime", "Movie", "21:00", "A"), ("24 Kitchen", "Cook", "10:00", new string('.', 30) + "B"));

        new DisneyOrderGenerator(_extraction).GenerateOrder(plan, Template("Order"), OutFile);

        var ws = Output();
        Assert.Equal(("Client", "MAR", "01.03.2025", "31.03.2025"), (ws.Cells["C2"].Text, ws.Cells["C5"].Text, ws.Cells["C6"].Text, ws.Cells["C7"].Text));
        Assert.Equal(("A", "Spot A", "20"), (ws.Cells["C8"].Text, ws.Cells["D8"].Text, ws.Cells["G8"].Text));
        // Row 20 names the weekday over each day column, with H being 1 March.
        Assert.Equal(("Sa", "Mo"), (ws.Cells["H20"].Text, ws.Cells["J20"].Text));
        Assert.Equal(ExcelFillStyle.None, ws.Cells["J2"].Style.Fill.PatternType);
        // A station block puts the name on its first row and the program two rows lower, with day
        // 0 in column H.
        Assert.Equal(("Star Crime", "Movie", "21:00", "A"), (ws.Cells["B23"].Text, ws.Cells["B25"].Text, ws.Cells["D25"].Text, ws.Cells["H25"].Text));
        // The next block starts five rows on, and AL is thirty columns past H.
        Assert.Equal(("24 Kitchen", "Cook", "B"), (ws.Cells["B28"].Text, ws.Cells["B30"].Text, ws.Cells["AL30"].Text));
        Assert.Equal("FIC", ws.Cells["A22"].Text);
    }

    [Fact]
    public void Cas_order_fills_each_station_sheet_and_hides_the_others()
    {
        // Both programs air A on day 1, 2 March.
        var plan = Plan(("Nova S", "Serija", "21:00", ".A"), ("Nova S", "Film", "20:29", ".A"));
        var template = Book(_dir, "template", book =>
        {
            book.Worksheets.Add("INTRO");
            var sheet = book.Worksheets.Add("Nova S");
            sheet.Cells["A33"].Value = "x"; sheet.Cells["A34"].Value = "y"; sheet.Cells["A35"].Value = "z"; sheet.Cells["A36"].Value = "w";
            // Four slot rows, 33 to 36, hold 20:00, 21:00, 22:00 and 20:30.
            Times(sheet, 2, 33, "20:00", "21:00", "22:00", "20:30");
            book.Worksheets.Add("HGTV");
        });

        new CasOrderGenerator(_extraction).GenerateOrder(plan, template, OutFile, March);

        var intro = Output("INTRO");
        Assert.Equal(("Client", "Spot A", "20"), (intro.Cells["C2"].Text, intro.Cells["B26"].Text, intro.Cells["C26"].Text));
        // C4 and C5 are the first and last airing days, both 2 March.
        Assert.Equal(("02.03.2025", "02.03.2025", "0"), (intro.Cells["C4"].Text, intro.Cells["C5"].Text, intro.Cells["C6"].Text));
        // Serija at 21:00 goes to row 34 and Film at 20:29 to the 20:30 row 36; column F is 2
        // March.
        Assert.Equal(("A", "A"), (Output("Nova S").Cells["F34"].Text, Output("Nova S").Cells["F36"].Text));
        // A station sheet with programs stays visible, and one without is hidden.
        Assert.Equal((eWorkSheetHidden.Visible, eWorkSheetHidden.Hidden), (Output("Nova S").Hidden, Output("HGTV").Hidden));
    }

    [Fact]
    public void Una_order_fills_the_month_sheet_by_time_range()
    {
        // A airs at 20:30 on 1 March.
        var plan = Plan(("UNA TV", "U", "20:30", "A"));
        var template = Book(_dir, "template", book =>
        {
            // The March sheet has day numbers from column E on row 10 and time ranges in column C.
            var sheet = book.Worksheets.Add("UNA .03.");
            for (var day = 1; day <= 31; day++) sheet.Cells[10, 4 + day].Value = day;
            Times(sheet, 3, 11, "19:00-20:00", "20:00-21:00");
            book.Worksheets.Add("UNA .04.");
        });

        new UnaTvOrderGenerator(_extraction).GenerateOrder(plan, template, OutFile, March);

        var ws = Output("UNA .03.");
        Assert.Equal(("Client", "01.03.2025 - 31.03.2025"), (ws.Cells["D1"].Text, ws.Cells["D2"].Text));
        Assert.Equal(("A- Spot A", "20"), (ws.Cells["C5"].Text, ws.Cells["D5"].Text));
        // 20:30 falls in the 20:00-21:00 range on row 12, not in 19:00-20:00.
        Assert.Equal(("", "A"), (ws.Cells["E11"].Text, ws.Cells["E12"].Text));
        // The April sheet is hidden for a March order.
        Assert.Equal(eWorkSheetHidden.Hidden, Output("UNA .04.").Hidden);
    }
}
