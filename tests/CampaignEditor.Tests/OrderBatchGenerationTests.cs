/*
 * Runs order jobs against the test database. Channels are inserted with a stored template linked
 * through a template group, and OrderBatchGenerationService resolves and generates one order per
 * selected channel from those templates. PrintCampaignInfo writes a Campaign Info sheet that the
 * listing extraction reads back. The temp directory made per test instance holds plans, templates
 * and outputs and is deleted in Dispose.
 */
using CampaignEditor.Orders;
using CampaignEditor.Orders.Services;
using Database.DTOs.ChannelDTO;
using Database.DTOs.ChannelTemplateDTO;
using Database.DTOs.TemplateGroupDTO;
using Database.Repositories;
using OfficeOpenXml;
using Xunit;

namespace CampaignEditor.Tests;

/// <summary>
/// The order jobs that read the database: the Campaign Info sheet of the forecast print and
/// OrderBatchGenerationService with templates stored in the database, linked to their channels.
/// </summary>
public sealed class OrderBatchGenerationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("batch").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static async Task<ChannelDTO> AddChannel(string name, byte[]? template, string type)
    {
        // Each channel gets a random chrdsid from 1,000,000 up to int.MaxValue − 1, and the
        // generated chid is returned for the DTO.
        var chid = await TestDb.Scalar("INSERT INTO channel (chname, chrdsid) VALUES (@name, @chrdsid) RETURNING chid",
            new { name, chrdsid = Random.Shared.Next(1_000_000, int.MaxValue) });
        var channel = new ChannelDTO { chid = chid, chname = name };
        // With no template bytes the channel has no stored template, which GenerateAsync rejects
        // below.
        if (template != null)
        {
            var templateId = await new ChannelTemplateRepository(TestDb.DataSource).CreateChannelTemplate(
                new CreateChannelTemplateDTO(name, new DateOnly(2024, 1, 1), name + ".xlsx", template, type));
            // The template group is what ties the stored template to the channel's chid.
            await new TemplateGroupRepository(TestDb.DataSource).CreateTemplateGroup(new CreateTemplateGroupDTO(templateId, channel.chid));
        }

        return channel;
    }

    [Fact]
    public async Task Batch_writes_one_order_a_template_from_the_stored_templates()
    {
        var extraction = new MediaHouseOrderExtractionService();
        // The service receives one generator per order layout plus the storage service, all
        // sharing one extraction service.
        var service = new OrderBatchGenerationService(new ChannelTemplateRepository(TestDb.DataSource),
            new Rts1OrderGenerator(extraction), new Rts2OrderGenerator(extraction), new PrvaParticularChannelOrderGenerator(extraction),
            new PinkParticularChannelOrderGenerator(extraction), new PinkOrderGenerator(extraction), new HappyOrderGenerator(extraction),
            new SuperstarOrderGenerator(extraction), new KurirTvOrderGenerator(extraction), new DisneyOrderGenerator(extraction),
            new CasOrderGenerator(extraction), new UnaTvOrderGenerator(extraction), new OrderTemplateStorageService());
        var template = File.ReadAllBytes(OrderGeneratorTests.Book(_dir, "template", book => book.Worksheets.Add("Order")));
        // The first channel airs A on 1 March; the second airs B on day 2, which is 3 March.
        var plan = OrderGeneratorTests.Plan(_dir, ("RTS 1", "News", "19:30", "A"), ("PRVA", "Jutro", "07:10", "..B"));
        var rts = await AddChannel("RTS 1", template, "month");
        // The template type decides the file name: a month order is named by year and month, a
        // week order by week number.
        var prva = await AddChannel("PRVA", template, "week");

        var selections = service.ResolveSelections(new[] { rts, prva }, new Dictionary<int, string>());
        var files = await service.GenerateAsync(plan, _dir, selections, new DateTime(2025, 3, 1), new DateTime(2025, 3, 3), false);

        // Selections come back ordered by display name, not in the order the channels were passed.
        Assert.Equal(new[] { "PRVA", "RTS 1" }, selections.Select(selection => selection.Definition.DisplayName));
        // 3 March 2025 falls in week 10, and the month order carries 2025-03.
        Assert.Equal(new[] { "PRVA_week10_template.xlsx", "RTS 1_2025-03_template.xlsx" }, files.Select(Path.GetFileName));
        using (var order = new ExcelPackage(new FileInfo(files[0])))
            Assert.Equal("B", order.Workbook.Worksheets.First().Cells["E40"].Text);
        using (var order = new ExcelPackage(new FileInfo(files[1])))
            Assert.Equal(("News", "A"), (order.Workbook.Worksheets.First().Cells["B13"].Text, order.Workbook.Worksheets.First().Cells["F13"].Text));

        var happy = await AddChannel("HAPPY", null, "month");
        // A selected channel without a stored template makes the whole batch throw, and the
        // message names that channel.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.GenerateAsync(plan, _dir,
            service.ResolveSelections(new[] { rts, happy }, new Dictionary<int, string>()), new DateTime(2025, 3, 1), null, false));
        Assert.Contains("HAPPY", error.Message);
    }

    [Fact]
    public async Task Campaign_info_sheet_is_read_back_by_the_listing_extraction()
    {
        // One statement inserts a client whose name ends in a space, a March 2025 campaign and
        // spots B then A, and returns the campaign id.
        var cmpid = await TestDb.Scalar(
            "WITH c AS (INSERT INTO client (clname) VALUES ('Info client ') RETURNING clid), " +
            "p AS (INSERT INTO campaign (clid, cmpname, cmpsdate, cmpedate) SELECT clid, 'Info campaign', '20250301', '20250331' FROM c RETURNING cmpid), " +
            "s AS (INSERT INTO spot (cmpid, spotcode, spotname, spotlength) SELECT cmpid, code, name, len FROM p, " +
            "(VALUES ('B', 'Second', 30), ('A', 'First', 20)) v(code, name, len)) SELECT cmpid FROM p");
        var path = OrderGeneratorTests.Book(_dir, "print", book =>
        {
            var info = book.Worksheets.Add("Campaign Info");
            new PrintCampaignInfo(new CampaignRepository(TestDb.DataSource), new ClientRepository(TestDb.DataSource), new SpotRepository(TestDb.DataSource))
                .PrintData(cmpid, new List<ChannelDTO> { new() { chname = "RTS 1" } }, info, 0, 0, false, new DateTime(2025, 3, 10), null).Wait();
            // The listing extraction needs a Program Schema sheet with a BUDGET header to accept
            // the workbook.
            book.Worksheets.Add("Program Schema").Cells["G1"].Value = "BUDGET";
        });

        var read = new MediaHouseOrderExtractionService().ExtractOrderInfo(path, "RTS_1", Orders.Models.OrderMediaPlanSource.Listing);

        // The client name comes back trimmed, and the start date is the date given to PrintData
        // rather than the campaign's 1 March.
        Assert.Equal(("Info client", "Info campaign", "10.03.2025", "31.03.2025"), (read.Client, read.Campaign, read.StartDate, read.EndDate));
        // TVCs come back in letter order although B was inserted first.
        Assert.Equal(new[] { ("A", "First", "20"), ("B", "Second", "30") }, read.Tvcs.Select(tvc => (tvc.Letter, tvc.MediaName, $"{tvc.Duration}")));
    }
}
