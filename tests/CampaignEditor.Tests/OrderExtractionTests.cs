/*
 * Writes workbooks in each plan layout MediaHouseOrderExtractionService reads: Listing,
 * MediaHouse, Dalvetra and RalvoVan. It checks the client, campaign, dates, TVCs and per-day
 * scheduled letters extracted for a channel key. Keys use an underscore where the sheet text has a
 * space, and grouped stations come back in GroupedTvPrograms keyed by station. Each test writes
 * into its own temp directory, removed in Dispose.
 */
using CampaignEditor.Orders.Models;
using CampaignEditor.Orders.Services;
using OfficeOpenXml;
using Xunit;

namespace CampaignEditor.Tests;

/// <summary>
/// The extraction service on each plan layout it reads.
/// </summary>
public sealed class OrderExtractionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("plans").FullName;
    private readonly MediaHouseOrderExtractionService _extraction = new();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Always writes plan.xlsx in the test's directory, replacing any earlier one.
    /// </summary>
    private string Book(Action<ExcelWorkbook> fill) => OrderGeneratorTests.Book(_dir, "plan", fill);

    /// <summary>
    /// Sets each cell named by a column letter plus the row number, so ("AE", x) on row 12 writes
    /// AE12.
    /// </summary>
    private static void Row(ExcelWorksheet ws, int row, params (string Column, object Value)[] cells)
    {
        foreach (var (column, value) in cells)
            ws.Cells[column + row].Value = value;
    }

    [Fact]
    public void Listing_skips_hidden_rows_and_needs_the_budget_header()
    {
        // Program Schema rows 2–4 hold News, Old and Late; Late's station is lower-case with a
        // trailing space, and its letters start on day 1.
        var plan = OrderGeneratorTests.Plan(_dir, ("RTS 1", "News", "19:30", "A"), ("RTS 1", "Old", "20:00", "B"), ("rts 1 ", "Late", "23:00", ".C"));
        using (var package = new ExcelPackage(new FileInfo(plan)))
        {
            package.Workbook.Worksheets["Program Schema"].Row(3).Hidden = true;
            package.Save();
        }

        var info = _extraction.ExtractOrderInfo(plan, "RTS_1", OrderMediaPlanSource.Listing);

        Assert.Equal(("Client", "Spring", "01.03.2025", "31.03.2025"), (info.Client, info.Campaign, info.StartDate, info.EndDate));
        // TVCs come from Campaign Info, so B is listed although only the hidden row schedules it.
        Assert.Equal(new[] { "A", "B" }, info.Tvcs.Select(tvc => tvc.Letter));
        // The lower-case, padded station text still matches the key.
        Assert.Equal(new[] { "News", "Late" }, info.TvPrograms.Select(program => program.TvShow));
        // One slot per day from 1 to 31 March.
        Assert.Equal(31, info.TvPrograms[1].ScheduledLetters.Count);
        // Late's first letter is on day 1, so day 0 is empty.
        Assert.Equal(("", "C"), (info.TvPrograms[1].ScheduledLetters[0], info.TvPrograms[1].ScheduledLetters[1]));

        using (var package = new ExcelPackage(new FileInfo(plan)))
        {
            package.Workbook.Worksheets["Program Schema"].Cells["H1"].Value = "PRICE";
            package.Save();
        }

        Assert.Throws<InvalidOperationException>(() => _extraction.ExtractOrderInfo(plan, "RTS_1", OrderMediaPlanSource.Listing));
    }

    [Fact]
    public void Media_house_plan_reads_the_station_rows_and_the_pink_cable_model_block()
    {
        var plan = Book(book =>
        {
            // The MPL sheet keeps header values in column C, TVC rows from row 8 and program rows
            // from row 12, with day letters from column AE on, one column a day.
            var ws = book.Worksheets.Add("MPL");
            Row(ws, 2, ("C", "Client"));
            Row(ws, 3, ("C", "Spring"));
            Row(ws, 4, ("A", "Date"), ("C", "15.02.2025"));
            Row(ws, 5, ("A", "Starting Date"), ("C", "01.03.2025"));
            Row(ws, 6, ("A", "Ending Date"), ("C", "03.03.2025"));
            Row(ws, 8, ("A", "TVC"), ("C", "A"), ("D", "Spot A"), ("G", 20));
            Row(ws, 9, ("C", "B"), ("D", "Spot B"), ("G", 30));
            // AE, AF and AG are 1, 2 and 3 March, so News gets A, nothing, then B.
            Row(ws, 12, ("A", "RTS 1"), ("B", "News"), ("C", "Mon"), ("D", "19:30"), ("E", "Prime"), ("F", "Break"), ("AE", "A"), ("AG", "B"));
            Row(ws, 13, ("A", "RTS 1"), ("B", "Film"), ("D", "21:00"), ("E", "Prime"), ("F", "Break"), ("AE", "C"));
            // A station row lists models in parentheses, and they come back upper-cased.
            Row(ws, 14, ("A", "PINK CABLE"), ("B", "PINK (Comedy, Action)"));
            Row(ws, 15, ("A", "PINK CABLE"), ("B", "Programe Jutro"), ("D", "08:00"), ("E", "Day"), ("F", "Break"), ("AF", "C"));
            Row(ws, 16, ("B", "Total"));
        });

        var rts = _extraction.ExtractOrderInfo(plan, "RTS_1", OrderMediaPlanSource.MediaHouse);
        var pink = _extraction.ExtractOrderInfo(plan, "PINK_CABLE", OrderMediaPlanSource.MediaHouse);

        Assert.Equal(("Client", "Spring", "15.02.2025", "01.03.2025", "03.03.2025"), (rts.Client, rts.Campaign, rts.Date, rts.StartDate, rts.EndDate));
        Assert.Equal(new[] { ("A", "Spot A", "20"), ("B", "Spot B", "30") }, rts.Tvcs.Select(tvc => (tvc.Letter, tvc.MediaName, $"{tvc.Duration}")));
        // Only News is returned for the first key; Film on row 13 is not.
        var news = Assert.Single(rts.TvPrograms);
        Assert.Equal(("News", "Mon", "19:30"), (news.TvShow, news.Weekday, news.StartTime.ToString()));
        Assert.Equal(new[] { "A", "", "B" }, news.ScheduledLetters);
        Assert.Equal(new[] { "COMEDY", "ACTION" }, pink.Models);
        // C in column AF is 2 March for the cable program.
        Assert.Equal(new[] { "", "C", "" }, Assert.Single(pink.TvPrograms).ScheduledLetters);
        // A key naming one of the listed models reaches the same program.
        Assert.Equal("Programe Jutro", _extraction.ExtractOrderInfo(plan, "PINK_COMEDY", OrderMediaPlanSource.MediaHouse).TvPrograms.Single().TvShow);
    }

    [Fact]
    public void Dalvetra_plan_reads_the_channel_sheet_from_the_start_date_column()
    {
        var plan = Book(book =>
        {
            // The overview sheet supplies the plan date for every channel.
            Row(book.Worksheets.Add("TV Overview"), 3, ("A", "Planned on"), ("B", "10.02.2025"));
            // Each channel sheet repeats the header; the row-19 title names the station or model,
            // and the program row differs per sheet.
            foreach (var (sheet, title, programRow) in new[] { ("RTS1", "Program name", 21), ("PINK CABLE", "PINK ROMANCE", 22), ("DISNEY CHANNELS", "Star Crime", 23) })
            {
                var ws = book.Worksheets.Add(sheet);
                Row(ws, 2, ("B", "Client"));
                Row(ws, 3, ("B", "Spring"));
                Row(ws, 4, ("A", "Start Date:"), ("B", "01.03.2025"));
                Row(ws, 5, ("A", "End Date:"), ("B", "02.03.2025"));
                Row(ws, 8, ("D", "Spot Name"));
                Row(ws, 9, ("D", "Spot A"), ("G", "A"), ("H", 20));
                // Row 17 holds the dates, and column O is 28 February, before the start date, so
                // its X is not read.
                Row(ws, 17, ("O", "28.02.2025"), ("P", "01.03.2025"), ("Q", "02.03.2025"));
                Row(ws, 19, ("A", title));
                Row(ws, programRow, ("A", "News"), ("C", "19:30"), ("D", "Prime"), ("E", "Mon"), ("F", "Break"), ("O", "X"), ("P", "A"), ("Q", "B"));
            }

            // A DISNEY group is the station three rows above its "Programme" label row.
            Row(book.Worksheets["DISNEY CHANNELS"], 22, ("A", "Programme"), ("C", "Time"), ("D", "Band"), ("E", "Day"), ("F", "Type"));
        });

        var info = _extraction.ExtractOrderInfo(plan, "RTS_1", OrderMediaPlanSource.Dalvetra);

        Assert.Equal(("Client", "Spring", "10.02.2025", "01.03.2025", "02.03.2025"), (info.Client, info.Campaign, info.Date, info.StartDate, info.EndDate));
        Assert.Equal(("A", "Spot A"), (info.Tvcs.Single().Letter, info.Tvcs.Single().MediaName));
        var news = Assert.Single(info.TvPrograms);
        // TvStation is the sheet name, not the key.
        Assert.Equal(("RTS1", "News", "Mon"), (news.TvStation, news.TvShow, news.Weekday));
        Assert.Equal(new[] { "A", "B" }, news.ScheduledLetters);
        // The second key matches its sheet through the row-19 title.
        Assert.Equal("News", _extraction.ExtractOrderInfo(plan, "PINK_ROMANCE", OrderMediaPlanSource.Dalvetra).TvPrograms.Single().TvShow);
        // On the third sheet programs are grouped under the row-19 title.
        Assert.Equal("News", _extraction.ExtractOrderInfo(plan, "DISNEY", OrderMediaPlanSource.Dalvetra).GroupedTvPrograms["Star Crime"].Single().TvShow);
    }

    [Fact]
    public void RalvoVan_plan_routes_tv_and_cable_rows_to_their_channels()
    {
        var plan = Book(book =>
        {
            // The TV sheet holds the TVC on row 1, client and campaign in B2 and B3, dates in B5
            // and B6, day dates on row 16 and programs from row 18.
            var tv = book.Worksheets.Add("TV");
            Row(tv, 1, ("E", "A"), ("F", "Spot A"), ("G", 20));
            Row(tv, 2, ("B", "Client"));
            Row(tv, 3, ("B", "Spring"));
            Row(tv, 5, ("B", "01.03.2025"));
            Row(tv, 6, ("B", "02.03.2025"));
            Row(tv, 16, ("AF", "01.03.2025"), ("AG", "02.03.2025"));
            Row(tv, 18, ("A", "RTS 1"), ("B", "Prime"), ("C", "19:30"), ("D", "Mon"), ("E", "Break"), ("F", "News"), ("AF", "A"), ("AG", "B"));
            // A hidden row is skipped, so the first station keeps only News.
            Row(tv, 19, ("A", "RTS 1"), ("F", "Hidden"), ("AF", "A"));
            tv.Row(19).Hidden = true;
            var cable = book.Worksheets.Add("Cable");
            // The Cable sheet has no date row of its own, yet its AF and AG letters come back as 1
            // and 2 March.
            Row(cable, 18, ("A", "Nova S"), ("F", "Serija"), ("AG", "C"));
            Row(cable, 19, ("A", "PINK Comedy"), ("F", "Film"), ("AF", "D"));
        });

        var rts = _extraction.ExtractOrderInfo(plan, "RTS_1", OrderMediaPlanSource.RalvoVan);
        // The second key collects the first cable row under its station name in GroupedTvPrograms.
        var cas = _extraction.ExtractOrderInfo(plan, "CAS", OrderMediaPlanSource.RalvoVan);
        var pink = _extraction.ExtractOrderInfo(plan, "PINK_COMEDY", OrderMediaPlanSource.RalvoVan);

        Assert.Equal(("Client", "Spring", "01.03.2025", "Spot A"), (rts.Client, rts.Campaign, rts.StartDate, rts.Tvcs.Single().MediaName));
        Assert.Equal(new[] { "A", "B" }, Assert.Single(rts.TvPrograms).ScheduledLetters);
        Assert.Equal(new[] { "", "C" }, Assert.Single(cas.GroupedTvPrograms["Nova S"]).ScheduledLetters);
        Assert.Equal("Film", Assert.Single(pink.TvPrograms).TvShow);
    }
}
