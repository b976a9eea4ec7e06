using Database.DTOs.ChannelDTO;
using Database.Repositories;
using OfficeOpenXml;

namespace CampaignEditor
{
    /// <summary>
    /// Writes the "Campaign Info" sheet of the forecast print: client, campaign and the printed
    /// period in column B of rows 2 to 5, the channels below them, and the spots (code, name,
    /// length) from row 2 in columns G to I. The order extraction reads the workbook back from these
    /// cells (offsets 0, 0).
    /// </summary>
    public class PrintCampaignInfo
    {
        private readonly ICampaignRepository _campaignRepository;
        private readonly IClientRepository _clientRepository;
        private readonly ISpotRepository _spotRepository;

        public PrintCampaignInfo(ICampaignRepository campaignRepository, IClientRepository clientRepository, ISpotRepository spotRepository)
        {
            _campaignRepository = campaignRepository;
            _clientRepository = clientRepository;
            _spotRepository = spotRepository;
        }

        /// <summary>
        /// Null dates stand for the campaign's own start and end.
        /// </summary>
        public async Task PrintData(int cmpid, List<ChannelDTO> channels, ExcelWorksheet worksheet, int rowOff, int colOff,
            bool showAllDecimals, DateTime? startDate, DateTime? endDate)
        {
            var campaign = await _campaignRepository.GetCampaignById(cmpid)
                ?? throw new InvalidOperationException($"Campaign {cmpid} was not found.");
            var client = (await _clientRepository.GetAllClientsFromList(new[] { campaign.clid })).FirstOrDefault();
            var spots = (await _spotRepository.GetSpotsByCmpid(cmpid)).OrderBy(spot => spot.spotcode.Trim()).ToList();

            var cells = worksheet.Cells;
            cells[rowOff + 1, colOff + 1].Value = "Campaign Info";
            cells[rowOff + 1, colOff + 1].Style.Font.Bold = true;
            (string Label, object? Value)[] rows =
            {
                ("Client", client?.clname.Trim()),
                ("Campaign", campaign.cmpname.Trim()),
                ("Start date", startDate ?? TimeFormat.YMDStringToDateTime(campaign.cmpsdate)),
                ("End date", endDate ?? TimeFormat.YMDStringToDateTime(campaign.cmpedate)),
            };
            for (int i = 0; i < rows.Length; i++)
            {
                cells[rowOff + 2 + i, colOff + 1].Value = rows[i].Label;
                cells[rowOff + 2 + i, colOff + 2].Value = rows[i].Value;
            }
            cells[rowOff + 4, colOff + 2, rowOff + 5, colOff + 2].Style.Numberformat.Format = "dd.MM.yyyy";

            cells[rowOff + 7, colOff + 1].Value = "Channels";
            for (int i = 0; i < channels.Count; i++)
                cells[rowOff + 7 + i, colOff + 2].Value = channels[i].chname.Trim();

            cells[rowOff + 1, colOff + 7].Value = "Code";
            cells[rowOff + 1, colOff + 8].Value = "Spot";
            cells[rowOff + 1, colOff + 9].Value = "Length";
            cells[rowOff + 1, colOff + 1, rowOff + 1, colOff + 9].Style.Font.Bold = true;
            for (int i = 0; i < spots.Count; i++)
            {
                cells[rowOff + 2 + i, colOff + 7].Value = spots[i].spotcode.Trim();
                cells[rowOff + 2 + i, colOff + 8].Value = spots[i].spotname.Trim();
                cells[rowOff + 2 + i, colOff + 9].Value = spots[i].spotlength;
            }
        }
    }
}
