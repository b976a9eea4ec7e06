/*
 * Reads TV media-plan workbooks through EPPlus in four layouts and turns each requested channel
 * key into an OrderExtractionInfo holding client, campaign, dates, spot list and program rows.
 * ExtractOrderInfo and ExtractOrderInfos dispatch on OrderMediaPlanSource to a layout reader. That
 * reader opens the file, reads header data from fixed or labelled cells, then decides per key how
 * its rows are found: a contiguous station block, a block under a header row, or station groups
 * gathered into GroupedTvPrograms. The readers share the FindCell search helpers, which skip
 * hidden rows, and GetDateValue. A missing sheet, label or date throws, while a key whose rows are
 * absent gets none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CampaignEditor.Orders.Models;
using OfficeOpenXml;

namespace CampaignEditor.Orders.Services
{
    /// <summary>
    /// Keeps no fields, so one instance can serve any number of calls. Each reader opens the
    /// workbook in a using declaration and disposes it before returning, so no workbook stays open
    /// between calls.
    /// </summary>
    public class MediaHouseOrderExtractionService
    {
        /// <summary>
        /// Single-key entry point. The RalvoVan source goes through ExtractAtlanticGroupOrderInfo,
        /// which runs the multi-key reader with this one key. Any enum value without a case throws
        /// InvalidOperationException.
        /// </summary>
        public OrderExtractionInfo ExtractOrderInfo(string inputFilePath, string channelKey, OrderMediaPlanSource source)
        {
            switch (source)
            {
                case OrderMediaPlanSource.Listing:
                    return ExtractListingOrderInfo(inputFilePath, channelKey);
                case OrderMediaPlanSource.Dalvetra:
                    return ExtractDalvetraOrderInfo(inputFilePath, channelKey);
                case OrderMediaPlanSource.RalvoVan:
                    return ExtractAtlanticGroupOrderInfo(inputFilePath, channelKey);
                case OrderMediaPlanSource.GarveVia:
                    return ExtractGarveViaOrderInfo(inputFilePath, channelKey);
                default:
                    throw new InvalidOperationException("Unsupported media plan source.");
            }
        }

        /// <summary>
        /// Blank keys are dropped, and keys that differ only in case collapse into one, with
        /// Distinct keeping the first spelling. The returned dictionary is keyed by that spelling
        /// but looked up case-insensitively. The readers' own switches compare keys
        /// case-sensitively, so a key written in a different case from the switch labels falls
        /// through to their default mapping.
        /// </summary>
        public Dictionary<string, OrderExtractionInfo> ExtractOrderInfos(string inputFilePath, IEnumerable<string> channelKeys, OrderMediaPlanSource source)
        {
            var distinctChannelKeys = channelKeys
                .Where(channelKey => !string.IsNullOrWhiteSpace(channelKey))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            switch (source)
            {
                case OrderMediaPlanSource.Listing:
                    return ExtractListingOrderInfos(inputFilePath, distinctChannelKeys);
                case OrderMediaPlanSource.Dalvetra:
                    // Dalvetra and GarveVia open and parse the workbook once per key. Listing does
                    // the same inside ExtractListingOrderInfos. Only the RalvoVan path reads the
                    // file a single time for all keys.
                    return distinctChannelKeys.ToDictionary(channelKey => channelKey, channelKey => ExtractDalvetraOrderInfo(inputFilePath, channelKey), StringComparer.OrdinalIgnoreCase);
                case OrderMediaPlanSource.RalvoVan:
                    return ExtractAtlanticGroupOrderInfos(inputFilePath, distinctChannelKeys);
                case OrderMediaPlanSource.GarveVia:
                    return distinctChannelKeys.ToDictionary(channelKey => channelKey, channelKey => ExtractGarveViaOrderInfo(inputFilePath, channelKey), StringComparer.OrdinalIgnoreCase);
                default:
                    throw new InvalidOperationException("Unsupported media plan source.");
            }
        }

        /// <summary>
        /// Listing layout: header data sits on the 'Campaign Info' sheet and program rows on
        /// 'Program Schema'. Both sheets must exist, and the file is opened once per call.
        /// </summary>
        public OrderExtractionInfo ExtractListingOrderInfo(string inputFilePath, string channelKey)
        {
            if (!File.Exists(inputFilePath))
            {
                throw new FileNotFoundException("Input file was not found.", inputFilePath);
            }

            using var package = new ExcelPackage(new FileInfo(inputFilePath));
            var campaignInfoSheet = package.Workbook.Worksheets["Campaign Info"];
            if (campaignInfoSheet == null)
            {
                throw new InvalidOperationException("The selected workbook does not contain the 'Campaign Info' worksheet.");
            }

            var programSchemaSheet = package.Workbook.Worksheets["Program Schema"];
            if (programSchemaSheet == null)
            {
                throw new InvalidOperationException("The selected workbook does not contain the 'Program Schema' worksheet.");
            }

            // Start and end dates come from the fixed cells B4 and B5, client and campaign from B2
            // and B3. A date cell that neither holds a date nor parses as one stops the
            // extraction.
            var startDate = GetDateValue(campaignInfoSheet.Cells[4, 2]) ?? throw new InvalidOperationException("Unable to parse the listing start date.");
            var endDate = GetDateValue(campaignInfoSheet.Cells[5, 2]) ?? throw new InvalidOperationException("Unable to parse the listing end date.");
            // The BUDGET header column anchors the row layout: weekday sits one column to its
            // right and the first schedule cell two columns to its right. FindBudgetColumn throws
            // when no header in row 1 contains the word.
            var budgetColumn = FindBudgetColumn(programSchemaSheet);
            // Counts whole days from start to end, and the cast truncates any time part. A start
            // and end six days apart give 6, and the schedule readers then return 6 + 1 = 7 cells
            // per program. An end before the start gives a negative value and no schedule cells.
            var daysBetween = (int)(endDate - startDate).TotalDays;

            // This layout has no separate plan date, so Date repeats the start date. The spot list
            // is read from the 'Campaign Info' sheet, not from the program sheet.
            var tvOrderInfo = new OrderExtractionInfo
            {
                Client = campaignInfoSheet.Cells[2, 2].Text?.Trim() ?? string.Empty,
                Campaign = campaignInfoSheet.Cells[3, 2].Text?.Trim() ?? string.Empty,
                ProductId = string.Empty,
                Date = startDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                StartDate = startDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                EndDate = endDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                Tvcs = GetListingTvcs(campaignInfoSheet)
            };

            // Two keys collect stations from fixed station lists into GroupedTvPrograms; every
            // other key fills TvPrograms. The explicit cases pass alias lists so that any of
            // several spellings of one channel in column A is accepted.
            switch (channelKey)
            {
                case "DISNEY":
                    tvOrderInfo.GroupedTvPrograms = GetListingGroupedPrograms(programSchemaSheet, GetDisneyListingStations(), daysBetween, budgetColumn);
                    break;
                case "CAS":
                    tvOrderInfo.GroupedTvPrograms = GetListingGroupedPrograms(programSchemaSheet, GetCasListingStations(), daysBetween, budgetColumn);
                    break;
                case "RED_TV":
                    // Aliases are compared with the trimmed column-A text while ignoring case, so
                    // a row matching any listed spelling is kept.
                    tvOrderInfo.TvPrograms = GetListingPrograms(programSchemaSheet, new[] { "RedTV", "Red TV", "RED TV" }, daysBetween, budgetColumn);
                    break;
                case "PINK_SCIFI_AND_FANTASY":
                    tvOrderInfo.TvPrograms = GetListingPrograms(programSchemaSheet, new[] { "PINK SCI-FI & FANTASY", "PINK SCI-FI & FANTAS", "PINK SCI & FANTASY" }, daysBetween, budgetColumn);
                    break;
                case "KURIR_TV":
                    tvOrderInfo.TvPrograms = GetListingPrograms(programSchemaSheet, new[] { "Kurir TV", "Kurir" }, daysBetween, budgetColumn);
                    break;
                default:
                {
                    // Any other key is mapped to a single display name. An unmapped key only has
                    // its underscores turned into spaces, so A_B is looked up as 'A B'.
                    var channelName = MapListingChannelName(channelKey);
                    tvOrderInfo.TvPrograms = GetListingPrograms(programSchemaSheet, channelName, daysBetween, budgetColumn);
                    break;
                }
            }

            return tvOrderInfo;
        }

        /// <summary>
        /// Calls ExtractListingOrderInfo once per distinct key, so the file is opened and parsed
        /// once per key. Blank keys are not filtered out here when this method is called directly.
        /// </summary>
        public Dictionary<string, OrderExtractionInfo> ExtractListingOrderInfos(string inputFilePath, IEnumerable<string> channelKeys)
        {
            var extractedInfos = new Dictionary<string, OrderExtractionInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var channelKey in channelKeys.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                extractedInfos[channelKey] = ExtractListingOrderInfo(inputFilePath, channelKey);
            }

            return extractedInfos;
        }

        /// <summary>
        /// GarveVia layout: a single "MPL" sheet. Labels are in column A and their values sit two
        /// columns to the right, in column C.
        /// </summary>
        public OrderExtractionInfo ExtractGarveViaOrderInfo(string inputFilePath, string channelName)
        {
            // channelName receives a channel key, the same values the other readers' switches use.
            // The file must exist before EPPlus opens it.
            if (!File.Exists(inputFilePath))
            {
                throw new FileNotFoundException("Input file was not found.", inputFilePath);
            }

            using var package = new ExcelPackage(new FileInfo(inputFilePath));
            var worksheet = package.Workbook.Worksheets["MPL"];
            if (worksheet == null)
            {
                throw new InvalidOperationException("The selected workbook does not contain the 'MPL' worksheet.");
            }

            // The plan date label must read exactly 'Date' after trimming, case included, and only
            // visible rows are searched.
            var garveViaDateCell = FindCellInColumnWithValue("Date", 1, worksheet)
                ?? throw new InvalidOperationException("Unable to find the 'Date' label in the MPL worksheet.");

            // Each date label is first searched as a full phrase, then as a lowercase substring.
            // Both searches are case-sensitive and take the first visible column-A cell containing
            // the text, so the fallback can match that substring inside any longer label.
            var garveViaStartDateCell = FindCellInColumnContainingValue("Starting Date", 1, worksheet)
                ?? FindCellInColumnContainingValue("start", 1, worksheet)
                ?? throw new InvalidOperationException("Unable to find the starting date in the MPL worksheet.");

            var garveViaEndDateCell = FindCellInColumnContainingValue("Ending Date", 1, worksheet)
                ?? FindCellInColumnContainingValue("end", 1, worksheet)
                ?? throw new InvalidOperationException("Unable to find the ending date in the MPL worksheet.");

            // Parsing happens here, not during the label search, so a label found next to an empty
            // or non-date cell still throws.
            var startDate = GetDateValue(worksheet.Cells[garveViaStartDateCell.Start.Row, garveViaStartDateCell.Start.Column + 2])
                ?? throw new InvalidOperationException("Unable to parse the start date from the MPL worksheet.");
            var endDate = GetDateValue(worksheet.Cells[garveViaEndDateCell.Start.Row, garveViaEndDateCell.Start.Column + 2])
                ?? throw new InvalidOperationException("Unable to parse the end date from the MPL worksheet.");

            // Client and campaign always come from C2 and C3, wherever the date labels were found.
            // Date goes through FormatDateCell, so an unparseable plan date is kept as raw text,
            // whereas a bad start or end date throws.
            var tvOrderInfo = new OrderExtractionInfo
            {
                Client = worksheet.Cells[2, 3].Text?.Trim() ?? string.Empty,
                Campaign = worksheet.Cells[3, 3].Text?.Trim() ?? string.Empty,
                ProductId = string.Empty,
                Date = FormatDateCell(worksheet.Cells[garveViaDateCell.Start.Row, garveViaDateCell.Start.Column + 2]),
                StartDate = startDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                EndDate = endDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                Tvcs = GetTvcs(worksheet)
            };

            var daysBetween = (int)(endDate - startDate).TotalDays;
            // Keys are compared case-sensitively. Three readers are used: the grouped reader,
            // which collects stations under title rows; GetProgramWithinChannel, for a block
            // headed by a channel name in column B; and the model-aware reader. Everything else
            // falls to the default case, which reads a contiguous column-A block.
            switch (channelName)
            {
                case "DISNEY":
                case "FIC":
                    // Both keys read the same grouped block, starting from the first visible
                    // column-A cell equal to the label passed here.
                    tvOrderInfo.GroupedTvPrograms = GetGarveViaDisneyPrograms(worksheet, daysBetween, "DISNEY");
                    break;
                case "CAS":
                    // The second grouped reader starts at the first column-A cell that contains
                    // the label, rather than one that equals it, and groups stations under their
                    // title rows.
                    tvOrderInfo.GroupedTvPrograms = GetGarveViaCasPrograms(worksheet, daysBetween, "CAS");
                    break;
                case "SUPERSTAR":
                    // The label is searched in column B, ignoring case, and the rows below it are
                    // read only if column B mentions 'Programe'.
                    tvOrderInfo.TvPrograms = GetProgramWithinChannel(worksheet, daysBetween, "Superstar TV");
                    break;
                case "PINK_COMEDY":
                    // Keys routed to GetGarveViaPinkPrograms use their own label only as a
                    // fallback. When the sheet contains a cable model row with text beside it,
                    // each of these keys reads the block named by that model text instead.
                    tvOrderInfo.TvPrograms = GetGarveViaPinkPrograms(worksheet, daysBetween, "PINK Comedy");
                    break;
                case "PINK_ACTION":
                    tvOrderInfo.TvPrograms = GetGarveViaPinkPrograms(worksheet, daysBetween, "PINK Action");
                    break;
                case "PINK_2":
                    tvOrderInfo.TvPrograms = GetGarveViaPinkPrograms(worksheet, daysBetween, "PINK 2");
                    break;
                case "PINK_3":
                    tvOrderInfo.TvPrograms = GetGarveViaPinkPrograms(worksheet, daysBetween, "PINK 3");
                    break;
                case "PINK_MOVIES":
                    tvOrderInfo.TvPrograms = GetGarveViaPinkPrograms(worksheet, daysBetween, "PINK Movies");
                    break;
                case "PINK_PREMIUM":
                    tvOrderInfo.TvPrograms = GetGarveViaPinkPrograms(worksheet, daysBetween, "PINK Premium");
                    break;
                case "PINK_FILM":
                    tvOrderInfo.TvPrograms = GetGarveViaPinkPrograms(worksheet, daysBetween, "PINK Film");
                    break;
                case "PINK_CRIME_AND_MYSTERY":
                    tvOrderInfo.TvPrograms = GetGarveViaPinkPrograms(worksheet, daysBetween, "PINK Crime & Mystery");
                    break;
                case "PINK_THRILLER":
                    tvOrderInfo.TvPrograms = GetGarveViaPinkPrograms(worksheet, daysBetween, "PINK Thriller");
                    break;
                case "RED_TV":
                    tvOrderInfo.TvPrograms = GetProgramWithinChannel(worksheet, daysBetween, new[] { "Red TV", "RED TV", "RedTV" });
                    break;
                case "NARODNA_TV":
                    tvOrderInfo.TvPrograms = GetGarveViaPinkPrograms(worksheet, daysBetween, "Narodna TV");
                    break;
                case "PINK_SCIFI_AND_FANTASY":
                    tvOrderInfo.TvPrograms = GetProgramWithinChannel(worksheet, daysBetween, new[] { "PINK Sci-Fi & Fantasy", "PINK SCI-FI & FANTASY", "PINK SCI & FANTASY", "PINK SCI-FI & FANTAS" });
                    break;
                case "PINK_ROMANCE":
                    tvOrderInfo.TvPrograms = GetGarveViaPinkPrograms(worksheet, daysBetween, "PINK Romance");
                    break;
                case "PINK_WESTERN":
                    tvOrderInfo.TvPrograms = GetGarveViaPinkPrograms(worksheet, daysBetween, "PINK Western");
                    break;
                case "PINK_CABLE":
                    // This key passes no fallback, so without a model row it gets no programs. Its
                    // out value carries the model names parsed from the model text and is stored
                    // on Models.
                    tvOrderInfo.TvPrograms = GetGarveViaPinkPrograms(worksheet, daysBetween, null, out var pinkModels);
                    tvOrderInfo.Models = pinkModels;
                    break;
                case "PRVA_PLUS":
                    tvOrderInfo.TvPrograms = GetProgramWithinChannel(worksheet, daysBetween, "PRVA Plus");
                    break;
                case "PRVA_WORLD":
                    tvOrderInfo.TvPrograms = GetProgramWithinChannel(worksheet, daysBetween, "PRVA World");
                    break;
                case "PRVA_MAX":
                    tvOrderInfo.TvPrograms = GetProgramWithinChannel(worksheet, daysBetween, "PRVA Max");
                    break;
                case "PRVA_KICK":
                    tvOrderInfo.TvPrograms = GetProgramWithinChannel(worksheet, daysBetween, "PRVA Kick");
                    break;
                case "PRVA_FILES":
                    tvOrderInfo.TvPrograms = GetProgramWithinChannel(worksheet, daysBetween, "PRVA Files");
                    break;
                case "PRVA_LIFE":
                    tvOrderInfo.TvPrograms = GetProgramWithinChannel(worksheet, daysBetween, "PRVA Life");
                    break;
                default:
                {
                    var normalizedChannelName = MapGarveViaChannelName(channelName);
                    // Reads the single run of consecutive rows whose column A equals the mapped
                    // name exactly, case included.
                    tvOrderInfo.TvPrograms = GetPrograms(worksheet, daysBetween, normalizedChannelName);
                    break;
                }
            }

            return tvOrderInfo;
        }

        /// <summary>
        /// Dalvetra layout: an overview sheet holds the Planned date. A per-channel data sheet holds
        /// the dates, spots and program rows. Date values sit one column right of their labels.
        /// </summary>
        public OrderExtractionInfo ExtractDalvetraOrderInfo(string inputFilePath, string channelKey)
        {
            if (!File.Exists(inputFilePath))
            {
                throw new FileNotFoundException("Input file was not found.", inputFilePath);
            }

            using var package = new ExcelPackage(new FileInfo(inputFilePath));
            // The overview sheet is the first whose name contains 'TV ' with the trailing space,
            // or else the first sheet in the workbook. It is used only for the Planned date.
            var overviewWorksheet = package.Workbook.Worksheets[GetDalvetraTvSheetName(package.Workbook.Worksheets.Select(sheet => sheet.Name))];
            // The label match is a case-sensitive substring search over visible column-A cells, so
            // the first label containing 'Planned' wins.
            var plannedCell = FindCellInColumnContainingValue("Planned", 1, overviewWorksheet)
                ?? throw new InvalidOperationException("Unable to find the 'Planned' label in the Dalvetra workbook.");

            // Two mappings choose the data sheet. The key is first turned into an internal name.
            // One internal name then goes to a fixed sheet, the cable family goes to a shared
            // sheet, and any other internal name is itself the sheet name. A key with no mapping
            // passes through both steps unchanged.
            var internalChannelName = MapChannelKeyToDalvetraInternalName(channelKey);
            var dataSheetName = string.Equals(internalChannelName, "FIC", StringComparison.OrdinalIgnoreCase)
                ? "DISNEY CHANNELS"
                : MapDalvetraNamesToPinkCable(internalChannelName);
            // EPPlus's name indexer returns null for a missing sheet, which becomes an error
            // naming the sheet that was looked for.
            var dataWorksheet = package.Workbook.Worksheets[dataSheetName]
                ?? throw new InvalidOperationException($"The selected Dalvetra workbook does not contain the '{dataSheetName}' worksheet.");

            // Both labels must match exactly, colon included, and are searched only on the data
            // sheet.
            var startDateCell = FindCellInColumnWithValue("Start Date:", 1, dataWorksheet)
                ?? throw new InvalidOperationException("Unable to find the start date in the Dalvetra workbook.");
            var endDateCell = FindCellInColumnWithValue("End Date:", 1, dataWorksheet)
                ?? throw new InvalidOperationException("Unable to find the end date in the Dalvetra workbook.");

            var startDate = GetDateValue(dataWorksheet.Cells[startDateCell.Start.Row, startDateCell.Start.Column + 1])
                ?? throw new InvalidOperationException("Unable to parse the start date in the Dalvetra workbook.");
            var endDate = GetDateValue(dataWorksheet.Cells[endDateCell.Start.Row, endDateCell.Start.Column + 1])
                ?? throw new InvalidOperationException("Unable to parse the end date in the Dalvetra workbook.");
            var daysBetween = (int)(endDate - startDate).TotalDays;

            // Client and campaign come from B2 and B3 of the data sheet. Date comes from the
            // overview sheet and keeps its raw text when it does not parse.
            var tvOrderInfo = new OrderExtractionInfo
            {
                Client = dataWorksheet.Cells[2, 2].Text?.Trim() ?? string.Empty,
                Campaign = dataWorksheet.Cells[3, 2].Text?.Trim() ?? string.Empty,
                ProductId = string.Empty,
                Date = FormatDateCell(overviewWorksheet.Cells[plannedCell.Start.Row, plannedCell.Start.Column + 1]),
                StartDate = startDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                EndDate = endDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                Tvcs = GetDalvetraTvcs(dataWorksheet)
            };

            // Located once and shared by every program reader below. If row 17 holds no cell with
            // the start date, extraction throws before any program is read.
            var startColumn = FindDalvetraStartDateColumn(dataWorksheet, startDate);

            switch (channelKey)
            {
                // CAS is grouped under the label "CAS MEDIA", but it reads its data sheet by the
                // same internal name. Both grouped keys share GetDalvetraGroupedPrograms, differing
                // only in the station label stored on each program.
                case "DISNEY":
                    tvOrderInfo.GroupedTvPrograms = GetDalvetraGroupedPrograms(dataWorksheet, daysBetween, startDate, "DISNEY CHANNELS", startColumn);
                    break;
                case "CAS":
                    tvOrderInfo.GroupedTvPrograms = GetDalvetraGroupedPrograms(dataWorksheet, daysBetween, startDate, "CAS MEDIA", startColumn);
                    break;
                case "PINK_COMEDY":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "PINK COMEDY", startDate, startColumn);
                    break;
                case "PINK_ACTION":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "PINK ACTION", startDate, startColumn);
                    break;
                case "PINK_MOVIES":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "PINK MOVIES", startDate, startColumn);
                    break;
                case "PINK_PREMIUM":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "PINK PREMIUM", startDate, startColumn);
                    break;
                case "PINK_FILM":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "PINK FILM", startDate, startColumn);
                    break;
                case "PINK_CRIME_AND_MYSTERY":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "PINK CRIME & MYSTERY", startDate, startColumn);
                    break;
                case "PINK_THRILLER":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "PINK THRILLER", startDate, startColumn);
                    break;
                case "RED_TV":
                    // Aliases are compared case-insensitively with the trimmed column-A text. The
                    // first visible row matching any of them becomes the block header.
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, new[] { "RED", "RED TV", "Red TV" }, startDate, startColumn);
                    break;
                case "VESTI":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "VESTI", startDate, startColumn);
                    break;
                case "PINK_SCIFI_AND_FANTASY":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, new[] { "PINK SCI & FANTASY", "PINK SCI-FI & FANTASY", "PINK SCI FI & FANTASY", "PINK SCI-FI & FANTAS" }, startDate, startColumn);
                    break;
                case "PINK_WESTERN":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "PINK WESTERN", startDate, startColumn);
                    break;
                case "PINK_HORROR":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "PINK HORROR", startDate, startColumn);
                    break;
                case "PINK_ROMANCE":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "PINK ROMANCE", startDate, startColumn);
                    break;
                case "NARODNA_TV":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "NARODNA TV", startDate, startColumn);
                    break;
                case "PINK_2":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "PINK 2", startDate, startColumn);
                    break;
                case "PINK_3":
                    tvOrderInfo.TvPrograms = GetDalvetraProgramsWithinChannel(dataWorksheet, daysBetween, "PINK 3", startDate, startColumn);
                    break;
                default:
                    // Unlisted keys read the block below the 'Program name' label, and each
                    // program's TvStation is set to the internal name, not the key.
                    tvOrderInfo.TvPrograms = GetDalvetraPrograms(dataWorksheet, daysBetween, internalChannelName, startDate, startColumn);
                    break;
            }

            return tvOrderInfo;
        }

        /// <summary>
        /// Runs the multi-key reader for this one key. A whitespace key is filtered out there, so
        /// the lookup fails and the exception below is thrown. A null key makes TryGetValue itself
        /// throw ArgumentNullException.
        /// </summary>
        public OrderExtractionInfo ExtractAtlanticGroupOrderInfo(string inputFilePath, string channelKey)
        {
            if (!ExtractAtlanticGroupOrderInfos(inputFilePath, new[] { channelKey }).TryGetValue(channelKey, out var orderInfo))
            {
                throw new InvalidOperationException($"Unable to extract Atlantic data for channel {channelKey}.");
            }

            return orderInfo;
        }

        /// <summary>
        /// RalvoVan layout: a "TV" sheet and a "Cable" sheet share one date header. Rows are routed
        /// to channels by their column-A station name, matched against each key's AG name. Both
        /// sheets are read once for all requested keys.
        /// </summary>
        public Dictionary<string, OrderExtractionInfo> ExtractAtlanticGroupOrderInfos(string inputFilePath, IEnumerable<string> channelKeys)
        {
            if (!File.Exists(inputFilePath))
            {
                throw new FileNotFoundException("Input file was not found.", inputFilePath);
            }

            // The same filtering as ExtractOrderInfos applies here, so direct callers get it too.
            // Blank keys are dropped, and keys that differ only in case keep their first spelling.
            var distinctChannelKeys = channelKeys
                .Where(channelKey => !string.IsNullOrWhiteSpace(channelKey))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            using var package = new ExcelPackage(new FileInfo(inputFilePath));
            var tvSheet = package.Workbook.Worksheets["TV"] ?? throw new InvalidOperationException("The selected Atlantic workbook does not contain the 'TV' worksheet.");
            var cableSheet = package.Workbook.Worksheets["Cable"] ?? throw new InvalidOperationException("The selected Atlantic workbook does not contain the 'Cable' worksheet.");

            // All header data is read from the TV sheet: dates from B5 and B6, client and campaign
            // from B2 and B3.
            var startDate = GetDateValue(tvSheet.Cells[5, 2]) ?? throw new InvalidOperationException("Unable to parse the Atlantic start date.");
            var endDate = GetDateValue(tvSheet.Cells[6, 2]) ?? throw new InvalidOperationException("Unable to parse the Atlantic end date.");
            var daysBetween = (int)(endDate - startDate).TotalDays;
            // The start column is found on the TV sheet only and then reused for Cable rows, so
            // both sheets must place the same day in the same column.
            var startColumn = FindAtlanticStartDateColumn(tvSheet, startDate);
            // Read once. Every returned info holds this same list instance, so a change made
            // through one key is seen through all of them.
            var tvcs = GetAtlanticTvcs(tvSheet);

            // Creates one info per key, all with identical header values. Program rows are added
            // to the matching info by the two loops below.
            var orderInfos = distinctChannelKeys.ToDictionary(
                channelKey => channelKey,
                channelKey => new OrderExtractionInfo
                {
                    Client = tvSheet.Cells[2, 2].Text?.Trim() ?? string.Empty,
                    Campaign = tvSheet.Cells[3, 2].Text?.Trim() ?? string.Empty,
                    ProductId = string.Empty,
                    Date = startDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                    StartDate = startDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                    EndDate = endDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                    Tvcs = tvcs
                },
                StringComparer.OrdinalIgnoreCase);

            // Maps each AG name back to its key. Keys must map to distinct AG names, ignoring
            // case. Two keys that give the same name, such as A_B and 'A B' through the default
            // mapping, make ToDictionary throw ArgumentException.
            var channelKeyByAgName = distinctChannelKeys.ToDictionary(MapChannelToAgName, channelKey => channelKey, StringComparer.OrdinalIgnoreCase);
            // The split uses IsAtlanticCableChannel, a case-sensitive switch on the AG name. TV
            // names are matched only on the TV sheet and cable names only on the Cable sheet. The
            // two grouped keys count as cable, so a Cable row whose station exactly equals their
            // AG name fills their TvPrograms.
            var tvAgNames = new HashSet<string>(distinctChannelKeys.Select(MapChannelToAgName).Where(agName => !IsAtlanticCableChannel(agName)), StringComparer.OrdinalIgnoreCase);
            var cableAgNames = new HashSet<string>(distinctChannelKeys.Select(MapChannelToAgName).Where(IsAtlanticCableChannel), StringComparer.OrdinalIgnoreCase);

            // TV rows hold the station in A, time band in B, start time in C, weekday in D, block
            // type in E and show in F. Hidden rows, rows for stations not requested and rows
            // without a show are skipped.
            var tvLastRow = tvSheet.Dimension?.End.Row ?? 0;
            for (var row = 1; row <= tvLastRow; row++)
            {
                if (tvSheet.Row(row).Hidden)
                {
                    continue;
                }

                var tvStationValue = tvSheet.Cells[row, 1].Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(tvStationValue) || !tvAgNames.Contains(tvStationValue))
                {
                    continue;
                }

                if (!channelKeyByAgName.TryGetValue(tvStationValue, out var channelKey))
                {
                    continue;
                }

                var tvShowValue = tvSheet.Cells[row, 6].Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(tvShowValue))
                {
                    continue;
                }

                // StartTime keeps the raw cell value, so a time stored as a number or DateTime is
                // passed on unformatted. The other fields use trimmed display text.
                orderInfos[channelKey].TvPrograms.Add(new OrderTvProgramInfo
                {
                    TvStation = tvStationValue,
                    TvShow = tvShowValue,
                    Weekday = tvSheet.Cells[row, 4].Text?.Trim() ?? string.Empty,
                    StartTime = tvSheet.Cells[row, 3].Value,
                    TimeBand = tvSheet.Cells[row, 2].Text?.Trim() ?? string.Empty,
                    BlockType = tvSheet.Cells[row, 5].Text?.Trim() ?? string.Empty,
                    ScheduledLetters = GetAtlanticScheduledLetters(tvSheet, row, daysBetween, startColumn)
                });
            }

            // Cable rows use the same column layout as TV rows, and their schedule cells start at
            // the column found on the TV sheet.
            var cableLastRow = cableSheet.Dimension?.End.Row ?? 0;
            for (var row = 1; row <= cableLastRow; row++)
            {
                if (cableSheet.Row(row).Hidden)
                {
                    continue;
                }

                var stationValue = cableSheet.Cells[row, 1].Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(stationValue))
                {
                    continue;
                }

                var programValue = cableSheet.Cells[row, 6].Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(programValue))
                {
                    continue;
                }

                // The program is built before routing because the same object goes to whichever of
                // the three destinations matches.
                var mappedProgram = new OrderTvProgramInfo
                {
                    TvStation = stationValue,
                    TvShow = programValue,
                    Weekday = cableSheet.Cells[row, 4].Text?.Trim() ?? string.Empty,
                    StartTime = cableSheet.Cells[row, 3].Value,
                    TimeBand = cableSheet.Cells[row, 2].Text?.Trim() ?? string.Empty,
                    BlockType = cableSheet.Cells[row, 5].Text?.Trim() ?? string.Empty,
                    ScheduledLetters = GetAtlanticScheduledLetters(cableSheet, row, daysBetween, startColumn)
                };

                // A requested cable station takes the row first. The continue keeps the row out of
                // the grouped lists even if its name is also a grouped station.
                if (cableAgNames.Contains(stationValue) && channelKeyByAgName.TryGetValue(stationValue, out var cableChannelKey))
                {
                    orderInfos[cableChannelKey].TvPrograms.Add(mappedProgram);
                    continue;
                }

                // Rows for listed group stations are collected only when the matching grouped key
                // was requested, and ContainsKey uses the case-insensitive comparer of orderInfos.
                // Each station becomes its own group, named by its column-A text. Rows that match
                // nothing are dropped.
                if (orderInfos.ContainsKey("DISNEY") && IsDisneyAtlanticStation(stationValue))
                {
                    AddGroupedProgram(orderInfos["DISNEY"].GroupedTvPrograms, stationValue, mappedProgram);
                }
                else if (orderInfos.ContainsKey("CAS") && IsCasAtlanticStation(stationValue))
                {
                    AddGroupedProgram(orderInfos["CAS"].GroupedTvPrograms, stationValue, mappedProgram);
                }
            }

            return orderInfos;
        }

        /// <summary>
        /// Scans header row 1 from left to right and returns the first column whose text contains
        /// BUDGET in any case, so a header such as 'Total budget' also qualifies. On an empty sheet
        /// Dimension is null, no column is checked, and the method throws.
        /// </summary>
        private static int FindBudgetColumn(ExcelWorksheet worksheet)
        {
            var lastColumn = worksheet.Dimension?.End.Column ?? 0;
            for (var column = 1; column <= lastColumn; column++)
            {
                var headerText = worksheet.Cells[1, column].Text ?? string.Empty;
                if (headerText.Contains("BUDGET", StringComparison.OrdinalIgnoreCase))
                {
                    return column;
                }
            }

            throw new InvalidOperationException("Unable to find the BUDGET column in the Program Schema worksheet.");
        }

        /// <summary>
        /// Reads the spot list from Campaign Info rows 2 to 100: letter in G, media name in H,
        /// duration in I. Reading stops at the first row whose trimmed letter is not exactly one
        /// character or whose media name is blank, so spots after a gap are not read.
        /// </summary>
        private static List<OrderTvcInfo> GetListingTvcs(ExcelWorksheet worksheet)
        {
            var tvcs = new List<OrderTvcInfo>();
            var lastRow = worksheet.Dimension?.End.Row ?? 0;

            for (var row = 2; row <= Math.Min(lastRow, 100); row++)
            {
                var letter = worksheet.Cells[row, 7].Text?.Trim() ?? string.Empty;
                var mediaName = worksheet.Cells[row, 8].Value?.ToString();
                var duration = worksheet.Cells[row, 9].Value;

                if (letter.Length != 1 || string.IsNullOrWhiteSpace(mediaName))
                {
                    return tvcs;
                }

                tvcs.Add(new OrderTvcInfo
                {
                    Letter = letter,
                    MediaName = mediaName,
                    Duration = duration
                });
            }

            return tvcs;
        }

        /// <summary>
        /// Wraps a single name in an array for the alias overload.
        /// </summary>
        private static List<OrderTvProgramInfo> GetListingPrograms(ExcelWorksheet worksheet, string mappedChannelName, int daysBetween, int budgetColumn)
        {
            return GetListingPrograms(worksheet, new[] { mappedChannelName }, daysBetween, budgetColumn);
        }

        /// <summary>
        /// Blank aliases are dropped, and the rest are matched case-insensitively against trimmed
        /// column A, from row 2 down to the last used row. Matching rows need not be contiguous,
        /// and a row needs only a show name in B to be kept.
        /// </summary>
        private static List<OrderTvProgramInfo> GetListingPrograms(ExcelWorksheet worksheet, IEnumerable<string> mappedChannelNames, int daysBetween, int budgetColumn)
        {
            var programs = new List<OrderTvProgramInfo>();
            var normalizedChannelNames = new HashSet<string>(mappedChannelNames.Where(name => !string.IsNullOrWhiteSpace(name)), StringComparer.OrdinalIgnoreCase);

            var lastRow = worksheet.Dimension?.End.Row ?? 0;

            for (var row = 2; row <= lastRow; row++)
            {
                if (worksheet.Row(row).Hidden)
                {
                    continue;
                }

                var channel = worksheet.Cells[row, 1].Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(channel) || !normalizedChannelNames.Contains(channel) || string.IsNullOrWhiteSpace(worksheet.Cells[row, 2].Text))
                {
                    continue;
                }

                // Columns are read as: time band C, block type D, start time E, block time G, and
                // weekday one column right of BUDGET. AirDate is always null in this layout.
                programs.Add(new OrderTvProgramInfo
                {
                    TvStation = channel,
                    TvShow = worksheet.Cells[row, 2].Text?.Trim() ?? string.Empty,
                    Weekday = worksheet.Cells[row, budgetColumn + 1].Text?.Trim() ?? string.Empty,
                    AirDate = null,
                    StartTime = worksheet.Cells[row, 5].Value,
                    TimeBand = worksheet.Cells[row, 3].Text?.Trim() ?? string.Empty,
                    BlockType = worksheet.Cells[row, 4].Text?.Trim() ?? string.Empty,
                    BlockTime = worksheet.Cells[row, 7].Value,
                    ScheduledLetters = GetListingScheduledLetters(worksheet, row, daysBetween, budgetColumn)
                });
            }

            return programs;
        }

        /// <summary>
        /// Groups rows by station name from a fixed list. The map keeps the first spelling among
        /// names that differ only in case, and that spelling becomes the group key.
        /// </summary>
        private static Dictionary<string, List<OrderTvProgramInfo>> GetListingGroupedPrograms(ExcelWorksheet worksheet, IEnumerable<string> groupingNames, int daysBetween, int budgetColumn)
        {
            var channelMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var groupingName in groupingNames)
            {
                if (!channelMap.ContainsKey(groupingName))
                {
                    channelMap[groupingName] = groupingName;
                }
            }

            var groupedPrograms = new Dictionary<string, List<OrderTvProgramInfo>>(StringComparer.OrdinalIgnoreCase);
            var lastRow = worksheet.Dimension?.End.Row ?? 0;

            for (var row = 2; row <= lastRow; row++)
            {
                if (worksheet.Row(row).Hidden)
                {
                    continue;
                }

                var channel = worksheet.Cells[row, 1].Text?.Trim() ?? string.Empty;
                // The lookup ignores case. A column-A text in capitals finds the list entry
                // spelled in mixed case, so the row lands in the group named by the list's
                // spelling, while TvStation keeps the sheet's spelling.
                if (string.IsNullOrWhiteSpace(channel) || !channelMap.TryGetValue(channel, out var mappedGroupName))
                {
                    continue;
                }

                var showName = worksheet.Cells[row, 2].Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(showName))
                {
                    continue;
                }

                if (!groupedPrograms.TryGetValue(mappedGroupName, out var groupItems))
                {
                    groupItems = new List<OrderTvProgramInfo>();
                    groupedPrograms[mappedGroupName] = groupItems;
                }

                groupItems.Add(new OrderTvProgramInfo
                {
                    TvStation = channel,
                    TvShow = showName,
                    Weekday = worksheet.Cells[row, budgetColumn + 1].Text?.Trim() ?? string.Empty,
                    AirDate = null,
                    StartTime = worksheet.Cells[row, 5].Value,
                    TimeBand = worksheet.Cells[row, 3].Text?.Trim() ?? string.Empty,
                    BlockType = worksheet.Cells[row, 4].Text?.Trim() ?? string.Empty,
                    BlockTime = worksheet.Cells[row, 7].Value,
                    ScheduledLetters = GetListingScheduledLetters(worksheet, row, daysBetween, budgetColumn)
                });
            }

            return groupedPrograms;
        }

        /// <summary>
        /// Schedule cells start two columns right of BUDGET and run for daysBetween + 1 columns.
        /// With BUDGET in column 10 and daysBetween 6, columns 12 to 18 are read, giving seven
        /// entries in day order. Display text is taken, so each entry is whatever the cell shows.
        /// </summary>
        private static List<string> GetListingScheduledLetters(ExcelWorksheet worksheet, int row, int daysBetween, int budgetColumn)
        {
            const int firstScheduleColumnOffset = 1;
            var scheduledLetters = new List<string>();

            for (var i = 1; i <= daysBetween + 1; i++)
            {
                var column = budgetColumn + firstScheduleColumnOffset + i;
                scheduledLetters.Add(worksheet.Cells[row, column].Text ?? string.Empty);
            }

            return scheduledLetters;
        }

        /// <summary>
        /// GarveVia spot list. Reading starts on the first visible column-A row containing 'TVC'
        /// (case-sensitive), including that row itself, with letter in C, name in D and duration in
        /// G. It runs up to row 100 and stops at the first row that fails the one-letter or
        /// blank-name check. Without the label the list is empty.
        /// </summary>
        private static List<OrderTvcInfo> GetTvcs(ExcelWorksheet worksheet)
        {
            var tvcs = new List<OrderTvcInfo>();
            var firstTvcCell = FindCellInColumnContainingValue("TVC", 1, worksheet);
            if (firstTvcCell == null)
            {
                return tvcs;
            }

            var lastRow = worksheet.Dimension?.End.Row ?? 0;
            var firstRow = firstTvcCell.Start.Row;
            for (var row = firstRow; row <= Math.Min(lastRow, 100); row++)
            {
                var letter = worksheet.Cells[row, 3].Text?.Trim() ?? string.Empty;
                var mediaName = worksheet.Cells[row, 4].Value?.ToString();
                var duration = worksheet.Cells[row, 7].Value;

                if (letter.Length != 1 || string.IsNullOrWhiteSpace(mediaName))
                {
                    return tvcs;
                }

                tvcs.Add(new OrderTvcInfo
                {
                    Letter = letter,
                    MediaName = mediaName,
                    Duration = duration
                });
            }

            return tvcs;
        }

        /// <summary>
        /// Reads one block, from the first visible row whose column A equals channelName exactly
        /// down through the consecutive rows that still equal it.
        /// </summary>
        private static List<OrderTvProgramInfo> GetPrograms(ExcelWorksheet worksheet, int daysBetween, string channelName)
        {
            var programs = new List<OrderTvProgramInfo>();
            var firstCell = FindCellInColumnWithValue(channelName, 1, worksheet);
            if (firstCell == null)
            {
                return programs;
            }

            var row = firstCell.Start.Row;
            var lastRow = worksheet.Dimension?.End.Row ?? row;
            // The block ends at the first row whose column A differs, whether that row is hidden
            // or not. Hidden rows inside the block are stepped over without ending it.
            while (row <= lastRow && AreEqual(worksheet.Cells[row, 1].Value, channelName))
            {
                if (worksheet.Row(row).Hidden)
                {
                    row++;
                    continue;
                }

                var showValue = worksheet.Cells[row, 2].Value;
                var startTimeValue = worksheet.Cells[row, 4].Value;
                var weekdayValue = worksheet.Cells[row, 3].Value;
                var blockTypeValue = worksheet.Cells[row, 6].Value;
                var timeBandValue = worksheet.Cells[row, 5].Value;

                // All five fields must be non-blank, weekday included. Incomplete rows are skipped
                // but do not end the block.
                if (!HasValue(showValue) || !HasValue(startTimeValue) || !HasValue(weekdayValue) || !HasValue(blockTypeValue) || !HasValue(timeBandValue))
                {
                    row++;
                    continue;
                }

                programs.Add(new OrderTvProgramInfo
                {
                    TvStation = worksheet.Cells[row, 1].Text?.Trim() ?? string.Empty,
                    TvShow = worksheet.Cells[row, 2].Text?.Trim() ?? string.Empty,
                    Weekday = worksheet.Cells[row, 3].Text?.Trim() ?? string.Empty,
                    StartTime = startTimeValue,
                    TimeBand = worksheet.Cells[row, 5].Text?.Trim() ?? string.Empty,
                    BlockType = worksheet.Cells[row, 6].Text?.Trim() ?? string.Empty,
                    ScheduledLetters = GetScheduledLetters(worksheet, daysBetween, row)
                });

                row++;
            }

            return programs;
        }

        /// <summary>
        /// Wraps a single header name in an array for the multi-name overload.
        /// </summary>
        private static List<OrderTvProgramInfo> GetProgramWithinChannel(ExcelWorksheet worksheet, int daysBetween, string programName)
        {
            return GetProgramWithinChannel(worksheet, daysBetween, new[] { programName });
        }

        /// <summary>
        /// Finds the first visible row whose trimmed column B equals one of the names, ignoring
        /// case, and reads the program rows that follow it. Only that first header is used: the
        /// method returns from inside the loop, so a second matching header further down is never
        /// read.
        /// </summary>
        private static List<OrderTvProgramInfo> GetProgramWithinChannel(ExcelWorksheet worksheet, int daysBetween, IEnumerable<string> programNames)
        {
            var programs = new List<OrderTvProgramInfo>();
            var normalizedProgramNames = new HashSet<string>(programNames.Where(name => !string.IsNullOrWhiteSpace(name)), StringComparer.OrdinalIgnoreCase);
            var lastRow = worksheet.Dimension?.End.Row ?? 0;

            for (var row = 1; row <= lastRow; row++)
            {
                if (worksheet.Row(row).Hidden)
                {
                    continue;
                }

                var cellValue = worksheet.Cells[row, 2].Text?.Trim() ?? string.Empty;
                if (!normalizedProgramNames.Contains(cellValue))
                {
                    continue;
                }

                // The first program row is the first visible row at or below the header whose
                // column B contains 'Programe' with matching case. If there is none, the result is
                // empty.
                var firstProgramCell = FindCellInColumnContainingValueAndMinRow("Programe", 2, row, worksheet);
                if (firstProgramCell == null)
                {
                    return new List<OrderTvProgramInfo>();
                }

                var programRow = firstProgramCell.Start.Row;

                var groupedPrograms = new List<OrderTvProgramInfo>();

                // Later rows continue the block while column B contains 'Programe' in any case.
                // Hidden rows are stepped over, and the first visible row without the word ends
                // the block.
                while (programRow <= lastRow)
                {
                    if (worksheet.Row(programRow).Hidden)
                    {
                        programRow++;
                        continue;
                    }

                    var programCellValue = worksheet.Cells[programRow, 2].Text?.Trim() ?? string.Empty;
                    if (!programCellValue.Contains("Programe", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    var startTimeValue = worksheet.Cells[programRow, 4].Value;
                    var timeBandValue = worksheet.Cells[programRow, 5].Value;
                    var blockTypeValue = worksheet.Cells[programRow, 6].Value;

                    // Start time, time band and block type must be present. Weekday is read but
                    // not required here, unlike in GetPrograms.
                    if (!HasValue(programCellValue) || !HasValue(startTimeValue) || !HasValue(timeBandValue) || !HasValue(blockTypeValue))
                    {
                        programRow++;
                        continue;
                    }

                    groupedPrograms.Add(new OrderTvProgramInfo
                    {
                        TvStation = worksheet.Cells[programRow, 1].Text?.Trim() ?? string.Empty,
                        TvShow = programCellValue,
                        Weekday = worksheet.Cells[programRow, 3].Text?.Trim() ?? string.Empty,
                        StartTime = startTimeValue,
                        TimeBand = worksheet.Cells[programRow, 5].Text?.Trim() ?? string.Empty,
                        BlockType = worksheet.Cells[programRow, 6].Text?.Trim() ?? string.Empty,
                        ScheduledLetters = GetScheduledLetters(worksheet, daysBetween, programRow)
                    });

                    programRow++;
                }

                return groupedPrograms;
            }

            return new List<OrderTvProgramInfo>();
        }

        /// <summary>
        /// Collects a grouped block: station groups, each headed by an isolated title in column B,
        /// starting at the first visible column-A cell equal to channelName. Rows before the first
        /// title are ignored.
        /// </summary>
        private static Dictionary<string, List<OrderTvProgramInfo>> GetGarveViaDisneyPrograms(ExcelWorksheet worksheet, int daysBetween, string channelName)
        {
            var groupedPrograms = new Dictionary<string, List<OrderTvProgramInfo>>(StringComparer.OrdinalIgnoreCase);
            var firstCell = FindCellInColumnWithValue(channelName, 1, worksheet);
            if (firstCell == null)
            {
                return groupedPrograms;
            }

            var row = firstCell.Start.Row;
            var lastRow = worksheet.Dimension?.End.Row ?? row;
            var currentGroupName = string.Empty;
            var rowGuard = 0;
            // The block continues while the current row, the next row or the row four below has
            // channelName in column A, so short runs of other rows inside the block do not end it.
            // Near the end of the sheet the lookahead is clamped to lastRow.
            while (row <= lastRow && (
                AreEqual(worksheet.Cells[row, 1].Value, channelName)
                || AreEqual(worksheet.Cells[Math.Min(row + 1, lastRow), 1].Value, channelName)
                || AreEqual(worksheet.Cells[Math.Min(row + 4, lastRow), 1].Value, channelName)))
            {
                // Caps the loop at 6000 iterations, counting hidden and skipped rows, so a very
                // long block is cut off at that point.
                rowGuard++;
                if (rowGuard > 6000)
                {
                    break;
                }

                if (worksheet.Row(row).Hidden)
                {
                    row++;
                    continue;
                }

                var showValue = worksheet.Cells[row, 2].Text?.Trim() ?? string.Empty;
                var previousShowValue = row > 1 ? worksheet.Cells[row - 1, 2].Text?.Trim() ?? string.Empty : string.Empty;
                var nextShowValue = row < lastRow ? worksheet.Cells[row + 1, 2].Text?.Trim() ?? string.Empty : string.Empty;
                // A title is a non-blank column-B cell whose column-B neighbours above and below
                // are blank. For example, blank B49 and B51 around text in B50 make that text the
                // current group for the rows that follow. A title that repeats later reuses its
                // existing list.
                if (!string.IsNullOrWhiteSpace(showValue) && string.IsNullOrWhiteSpace(previousShowValue) && string.IsNullOrWhiteSpace(nextShowValue))
                {
                    currentGroupName = showValue;
                    if (!groupedPrograms.ContainsKey(currentGroupName))
                    {
                        groupedPrograms[currentGroupName] = new List<OrderTvProgramInfo>();
                    }
                }

                var startTimeValue = worksheet.Cells[row, 4].Value;
                var timeBandValue = worksheet.Cells[row, 5].Value;
                var blockTypeValue = worksheet.Cells[row, 6].Value;
                var weekdayValue = worksheet.Cells[row, 3].Text?.Trim() ?? string.Empty;

                // A row is added only after a title has been seen and only when show, weekday,
                // start time, time band and block type are all present. The title row is added
                // only if it carries all of these fields too.
                if (string.IsNullOrWhiteSpace(currentGroupName) || !HasValue(showValue) || !HasValue(weekdayValue) || !HasValue(startTimeValue) || !HasValue(timeBandValue) || !HasValue(blockTypeValue))
                {
                    row++;
                    continue;
                }

                groupedPrograms[currentGroupName].Add(new OrderTvProgramInfo
                {
                    TvStation = worksheet.Cells[row, 1].Text?.Trim() ?? string.Empty,
                    TvShow = showValue,
                    Weekday = weekdayValue,
                    StartTime = startTimeValue,
                    TimeBand = worksheet.Cells[row, 5].Text?.Trim() ?? string.Empty,
                    BlockType = worksheet.Cells[row, 6].Text?.Trim() ?? string.Empty,
                    ScheduledLetters = GetScheduledLetters(worksheet, daysBetween, row)
                });

                row++;
            }

            return groupedPrograms;
        }

        /// <summary>
        /// Works the same way as the grouped reader above, with two differences. The start cell is
        /// the first column-A cell that contains channelName (case-sensitive), and the block
        /// continues while IsValidCasChannel accepts the column-A value.
        /// </summary>
        private static Dictionary<string, List<OrderTvProgramInfo>> GetGarveViaCasPrograms(ExcelWorksheet worksheet, int daysBetween, string channelName)
        {
            var groupedPrograms = new Dictionary<string, List<OrderTvProgramInfo>>(StringComparer.OrdinalIgnoreCase);
            var firstCell = FindCellInColumnContainingValue(channelName, 1, worksheet);
            if (firstCell == null)
            {
                return groupedPrograms;
            }

            var row = firstCell.Start.Row;
            var lastRow = worksheet.Dimension?.End.Row ?? row;
            var currentGroupName = string.Empty;
            var rowGuard = 0;
            while (row <= lastRow && (
                IsValidCasChannel(worksheet.Cells[row, 1].Value)
                || IsValidCasChannel(worksheet.Cells[Math.Min(row + 1, lastRow), 1].Value)
                || IsValidCasChannel(worksheet.Cells[Math.Min(row + 4, lastRow), 1].Value)))
            {
                rowGuard++;
                if (rowGuard > 6000)
                {
                    break;
                }

                if (worksheet.Row(row).Hidden)
                {
                    row++;
                    continue;
                }

                var showValue = worksheet.Cells[row, 2].Text?.Trim() ?? string.Empty;
                var previousShowValue = row > 1 ? worksheet.Cells[row - 1, 2].Text?.Trim() ?? string.Empty : string.Empty;
                var nextShowValue = row < lastRow ? worksheet.Cells[row + 1, 2].Text?.Trim() ?? string.Empty : string.Empty;
                if (!string.IsNullOrWhiteSpace(showValue) && string.IsNullOrWhiteSpace(previousShowValue) && string.IsNullOrWhiteSpace(nextShowValue))
                {
                    // Group names drop the prefix given in the Replace call, matched in any case,
                    // so a title made of that prefix followed by X becomes group X.
                    currentGroupName = showValue.Replace("CAS - ", string.Empty, StringComparison.OrdinalIgnoreCase);
                    if (!groupedPrograms.ContainsKey(currentGroupName))
                    {
                        groupedPrograms[currentGroupName] = new List<OrderTvProgramInfo>();
                    }
                }

                var startTimeValue = worksheet.Cells[row, 4].Value;
                var timeBandValue = worksheet.Cells[row, 5].Value;
                var blockTypeValue = worksheet.Cells[row, 6].Value;
                var weekdayValue = worksheet.Cells[row, 3].Text?.Trim() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(currentGroupName) || !HasValue(showValue) || !HasValue(weekdayValue) || !HasValue(startTimeValue) || !HasValue(timeBandValue) || !HasValue(blockTypeValue))
                {
                    row++;
                    continue;
                }

                groupedPrograms[currentGroupName].Add(new OrderTvProgramInfo
                {
                    TvStation = worksheet.Cells[row, 1].Text?.Trim() ?? string.Empty,
                    TvShow = showValue,
                    Weekday = weekdayValue,
                    StartTime = startTimeValue,
                    TimeBand = worksheet.Cells[row, 5].Text?.Trim() ?? string.Empty,
                    BlockType = worksheet.Cells[row, 6].Text?.Trim() ?? string.Empty,
                    ScheduledLetters = GetScheduledLetters(worksheet, daysBetween, row)
                });

                row++;
            }

            return groupedPrograms;
        }

        /// <summary>
        /// Discards the parsed model names for callers that need only programs.
        /// </summary>
        private static List<OrderTvProgramInfo> GetGarveViaPinkPrograms(ExcelWorksheet worksheet, int daysBetween, string? fallbackChannelName)
        {
            return GetGarveViaPinkPrograms(worksheet, daysBetween, fallbackChannelName, out _);
        }

        /// <summary>
        /// When a cable model row exists and the cell to the right of the returned cell is
        /// non-blank, the model text decides the block and fallbackChannelName is ignored.
        /// Otherwise the fallback label is read through GetProgramWithinChannel, and with no
        /// fallback the result is empty. models stays empty unless the model path runs.
        /// </summary>
        private static List<OrderTvProgramInfo> GetGarveViaPinkPrograms(ExcelWorksheet worksheet, int daysBetween, string? fallbackChannelName, out List<string> models)
        {
            models = new List<string>();
            var pinkCableModelCell = FindPinkCableModel(worksheet);
            if (pinkCableModelCell != null)
            {
                // FindPinkCableModel returns column B for a 'Model' row and column A for a row
                // whose column B holds the channel list. This offset therefore reads column C in
                // the first case and column B in the second, which is the model text either way.
                var modelChannelText = worksheet.Cells[pinkCableModelCell.Start.Row, pinkCableModelCell.Start.Column + 1].Text?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(modelChannelText))
                {
                    return BuildPinkCableProgramsFromModel(worksheet, daysBetween, modelChannelText, out models);
                }
            }

            if (!string.IsNullOrWhiteSpace(fallbackChannelName))
            {
                return GetProgramWithinChannel(worksheet, daysBetween, fallbackChannelName);
            }

            return new List<OrderTvProgramInfo>();
        }

        /// <summary>
        /// Turns the model text into model names. The wrapper text and closing parentheses are
        /// removed, and the rest is split on comma-space, trimmed and upper-cased, so the wrapper
        /// around 'a, b' yields A and B. A comma without a following space does not split.
        /// </summary>
        private static List<OrderTvProgramInfo> BuildPinkCableProgramsFromModel(ExcelWorksheet worksheet, int daysBetween, string modelChannelText, out List<string> models)
        {
            var modelsFromCell = modelChannelText.Replace("PINK (", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace(")", string.Empty, StringComparison.OrdinalIgnoreCase);
            models = modelsFromCell
                .Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries)
                .Select(model => model.Trim().ToUpperInvariant())
                .ToList();

            // The full, unstripped model text is then used as the column-B header to search for,
            // matched case-insensitively after trimming.
            return GetProgramWithinChannel(worksheet, daysBetween, modelChannelText);
        }

        /// <summary>
        /// GarveVia schedule cells start at column 31 (AE) and run for daysBetween + 1 columns, so
        /// daysBetween 6 reads AE to AK. Columns past the sheet's last used column are padded with
        /// empty strings, so for a non-negative span the list length always equals daysBetween + 1.
        /// </summary>
        private static List<string> GetScheduledLetters(ExcelWorksheet worksheet, int daysBetween, int row)
        {
            var scheduledLetters = new List<string>();
            var lastColumn = worksheet.Dimension?.End.Column ?? 0;

            for (var i = 31; i <= daysBetween + 31; i++)
            {
                if (i > lastColumn)
                {
                    scheduledLetters.Add(string.Empty);
                    continue;
                }

                scheduledLetters.Add(worksheet.Cells[row, i].Text ?? string.Empty);
            }

            return scheduledLetters;
        }

        /// <summary>
        /// Returns the first visible cell in the column whose value, converted to a string and
        /// trimmed, equals text exactly, case included. Returns null when there is no match or the
        /// sheet is empty.
        /// </summary>
        private static ExcelRange? FindCellInColumnWithValue(string text, int column, ExcelWorksheet worksheet)
        {
            var lastRow = worksheet.Dimension?.End.Row ?? 0;
            for (var row = 1; row <= lastRow; row++)
            {
                if (worksheet.Row(row).Hidden)
                {
                    continue;
                }

                var cell = worksheet.Cells[row, column];
                if (AreEqual(cell.Value, text))
                {
                    return cell;
                }
            }

            return null;
        }

        /// <summary>
        /// Case-sensitive substring match on the untrimmed display text; the first visible match is
        /// returned.
        /// </summary>
        private static ExcelRange? FindCellInColumnContainingValue(string text, int column, ExcelWorksheet worksheet)
        {
            var lastRow = worksheet.Dimension?.End.Row ?? 0;
            for (var row = 1; row <= lastRow; row++)
            {
                if (worksheet.Row(row).Hidden)
                {
                    continue;
                }

                var cellText = worksheet.Cells[row, column].Text ?? string.Empty;
                if (cellText.Contains(text, StringComparison.Ordinal))
                {
                    return worksheet.Cells[row, column];
                }
            }

            return null;
        }

        /// <summary>
        /// Works like the exact search but accepts any of several texts, ignoring case and trimming
        /// the cell. Blank candidates are dropped, so they never match empty cells.
        /// </summary>
        private static ExcelRange? FindCellInColumnWithAnyValue(IEnumerable<string> texts, int column, ExcelWorksheet worksheet)
        {
            var expectedTexts = new HashSet<string>(texts.Where(text => !string.IsNullOrWhiteSpace(text)), StringComparer.OrdinalIgnoreCase);
            var lastRow = worksheet.Dimension?.End.Row ?? 0;
            for (var row = 1; row <= lastRow; row++)
            {
                if (worksheet.Row(row).Hidden)
                {
                    continue;
                }

                var cellText = worksheet.Cells[row, column].Text?.Trim() ?? string.Empty;
                if (expectedTexts.Contains(cellText))
                {
                    return worksheet.Cells[row, column];
                }
            }

            return null;
        }

        /// <summary>
        /// Substring variant that starts at minRow, clamped to row 1 or later, so a search can
        /// resume below rows already handled.
        /// </summary>
        private static ExcelRange? FindCellInColumnContainingValueAndMinRow(string text, int column, int minRow, ExcelWorksheet worksheet)
        {
            var lastRow = worksheet.Dimension?.End.Row ?? 0;
            for (var row = Math.Max(1, minRow); row <= lastRow; row++)
            {
                if (worksheet.Row(row).Hidden)
                {
                    continue;
                }

                var cellText = worksheet.Cells[row, column].Text ?? string.Empty;
                if (cellText.Contains(text, StringComparison.Ordinal))
                {
                    return worksheet.Cells[row, column];
                }
            }

            return null;
        }

        /// <summary>
        /// Exact-match variant that starts at minRow. GetDalvetraGroupedPrograms uses it to step
        /// from one label row to the next.
        /// </summary>
        private static ExcelRange? FindCellInColumnWithValueAndMinRow(string text, int column, int minRow, ExcelWorksheet worksheet)
        {
            var lastRow = worksheet.Dimension?.End.Row ?? 0;
            for (var row = Math.Max(1, minRow); row <= lastRow; row++)
            {
                if (worksheet.Row(row).Hidden)
                {
                    continue;
                }

                var cell = worksheet.Cells[row, column];
                if (AreEqual(cell.Value, text))
                {
                    return cell;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a DateTime value as is and converts a number as an OLE Automation date, the form
        /// in which Excel stores dates. Text is tried against the day-first formats, then parsed
        /// generally in the Serbian Latin culture, then in the invariant culture. Blank or
        /// unparseable cells give null.
        /// </summary>
        private static DateTime? GetDateValue(ExcelRange cell)
        {
            if (cell.Value is DateTime asDateTime)
            {
                return asDateTime;
            }

            if (cell.Value is double asDouble)
            {
                return DateTime.FromOADate(asDouble);
            }

            var rawText = cell.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(rawText))
            {
                return null;
            }

            // Covers each combination of one- or two-digit day and month. The dots are literal, so
            // day always comes before month.
            var knownFormats = new[]
            {
                "dd.MM.yyyy",
                "d.M.yyyy",
                "dd.M.yyyy",
                "d.MM.yyyy"
            };

            if (DateTime.TryParseExact(rawText, knownFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedExact))
            {
                return parsedExact;
            }

            if (DateTime.TryParseExact(rawText, knownFormats, CultureInfo.GetCultureInfo("sr-Latn-RS"), DateTimeStyles.None, out var parsedSerbianExact))
            {
                return parsedSerbianExact;
            }

            // Only text that none of the exact formats accepts reaches the culture-based parsers.
            if (DateTime.TryParse(rawText, CultureInfo.GetCultureInfo("sr-Latn-RS"), DateTimeStyles.None, out var parsedSerbian))
            {
                return parsedSerbian;
            }

            if (DateTime.TryParse(rawText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedInvariant))
            {
                return parsedInvariant;
            }

            return null;
        }

        /// <summary>
        /// Returns dd.MM.yyyy when the cell holds or parses as a date, and otherwise the trimmed
        /// display text, so a non-date cell never throws here.
        /// </summary>
        private static string FormatDateCell(ExcelRange cell)
        {
            var parsedDate = GetDateValue(cell);
            if (parsedDate.HasValue)
            {
                return parsedDate.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }

            return cell.Text?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Compares the trimmed string form of a cell value with expected, ordinally, so case
        /// matters and a null value never matches.
        /// </summary>
        private static bool AreEqual(object? value, string expected)
        {
            return string.Equals(value?.ToString()?.Trim(), expected, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when the string form has any non-whitespace character; null, empty and
        /// whitespace-only values count as missing.
        /// </summary>
        private static bool HasValue(object? value)
        {
            return !string.IsNullOrWhiteSpace(value?.ToString());
        }

        /// <summary>
        /// Looks for the first visible row whose column A contains the label in the Contains checks
        /// and whose column B contains either 'Model' or the list opening, testing the 'Model' form
        /// first. The returned column differs between the two forms.
        /// </summary>
        private static ExcelRange? FindPinkCableModel(ExcelWorksheet worksheet)
        {
            var lastRow = worksheet.Dimension?.End.Row ?? 0;
            for (var row = 1; row <= lastRow; row++)
            {
                if (worksheet.Row(row).Hidden)
                {
                    continue;
                }

                var colAValue = worksheet.Cells[row, 1].Text?.Trim() ?? string.Empty;
                var colBValue = worksheet.Cells[row, 2].Text?.Trim() ?? string.Empty;

                if (colAValue.Contains("PINK CABLE", StringComparison.OrdinalIgnoreCase)
                    && colBValue.Contains("Model", StringComparison.OrdinalIgnoreCase))
                {
                    return worksheet.Cells[row, 2];
                }

                if (colAValue.Contains("PINK CABLE", StringComparison.OrdinalIgnoreCase)
                    && colBValue.Contains("PINK (", StringComparison.OrdinalIgnoreCase))
                {
                    return worksheet.Cells[row, 1];
                }
            }

            return null;
        }

        /// <summary>
        /// True for any text that contains those three letters in any case, whatever else the cell
        /// holds. A null value counts as blank and gives false.
        /// </summary>
        private static bool IsValidCasChannel(object? value)
        {
            var text = value?.ToString()?.Trim() ?? string.Empty;
            return text.Contains("CAS", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("CAS - N1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps GarveVia keys to the column-A names that GetPrograms looks for. Unlisted keys get
        /// their underscores replaced by spaces and keep their case.
        /// </summary>
        private static string MapGarveViaChannelName(string channelKey)
        {
            return channelKey switch
            {
                "RTS_1" => "RTS 1",
                "RTS_2" => "RTS 2",
                "PRVA_PLUS" => "PRVA Plus",
                "PRVA_WORLD" => "PRVA World",
                "BLIC" => "Blic TV",
                "KURIR_TV" => "Kurir TV",
                "UNA_TV" => "UNA TV",
                _ => channelKey.Replace('_', ' ')
            };
        }

        /// <summary>
        /// Listing names are later matched case-insensitively, so only the spelling matters here.
        /// Unlisted keys get their underscores replaced by spaces.
        /// </summary>
        private static string MapListingChannelName(string channelKey)
        {
            return channelKey switch
            {
                "RTS_1" => "RTS 1",
                "RTS_2" => "RTS 2",
                "PRVA_WORLD" => "PRVA World",
                "PRVA_PLUS" => "PRVA Plus",
                "BLIC" => "Blic TV",
                "PINK_SCIFI_AND_FANTASY" => "PINK SCI-FI & FANTASY",
                "PINK_WESTERN" => "PINK Western",
                "PINK_SERIJE" => "PINK Serije",
                "PINK_FILM" => "PINK Film",
                "PINK_COMEDY" => "PINK Comedy",
                "PINK_THRILLER" => "PINK Thriller",
                "PINK_PREMIUM" => "PINK Premium",
                "PINK_HORROR" => "PINK Horror",
                "PINK_MOVIES" => "PINK Movies",
                "PINK_ACTION" => "PINK Action",
                "PINK_ROMANCE" => "PINK Romance",
                "PINK_CRIME_AND_MYSTERY" => "PINK CRIME & MYSTERY",
                "RED_TV" => "Red TV",
                "NARODNA_TV" => "Narodna TV",
                "SUPERSTAR" => "Superstar TV",
                "KURIR_TV" => "Kurir TV",
                "UNA_TV" => "UNA TV",
                _ => channelKey.Replace('_', ' ')
            };
        }

        /// <summary>
        /// The RalvoVan date header is row 16, searched from column 32 (AF) up to at most column
        /// 448. A start date outside that range aborts the whole extraction. Only the date part is
        /// compared, so time components are ignored.
        /// </summary>
        private static int FindAtlanticStartDateColumn(ExcelWorksheet worksheet, DateTime startDate)
        {
            const int dateRow = 16;
            const int dateStartColumn = 32;
            // Searches up to the last used column, but no further than column 448. On an empty
            // sheet Dimension is null and the bound stays at 448.
            var lastColumn = Math.Min(448, worksheet.Dimension?.End.Column ?? 448);

            for (var column = dateStartColumn; column <= lastColumn; column++)
            {
                // Compares dates only. A header cell that does not parse gives null, which never
                // equals a date, so such cells are passed over.
                var cellDate = GetDateValue(worksheet.Cells[dateRow, column])?.Date;
                if (cellDate == startDate.Date)
                {
                    return column;
                }
            }

            throw new InvalidOperationException("Unable to find the Atlantic start date column.");
        }

        /// <summary>
        /// The RalvoVan spot list is read from row 1 of the TV sheet: letter in E, name in F,
        /// duration in G. It stops at the first row that does not qualify, so a non-qualifying row
        /// 1 yields an empty list.
        /// </summary>
        private static List<OrderTvcInfo> GetAtlanticTvcs(ExcelWorksheet worksheet)
        {
            var tvcs = new List<OrderTvcInfo>();
            var lastRow = worksheet.Dimension?.End.Row ?? 0;
            for (var row = 1; row <= Math.Min(lastRow, 100); row++)
            {
                var letter = worksheet.Cells[row, 5].Text?.Trim() ?? string.Empty;
                var mediaName = worksheet.Cells[row, 6].Value?.ToString();
                var duration = worksheet.Cells[row, 7].Value;

                if (letter.Length != 1 || string.IsNullOrWhiteSpace(mediaName))
                {
                    return tvcs;
                }

                tvcs.Add(new OrderTvcInfo
                {
                    Letter = letter,
                    MediaName = mediaName,
                    Duration = duration
                });
            }

            return tvcs;
        }

        /// <summary>
        /// Reads daysBetween + 1 cells starting at startColumn. With the start date in column 40
        /// and daysBetween 6, columns 40 to 46 give seven entries.
        /// </summary>
        private static List<string> GetAtlanticScheduledLetters(ExcelWorksheet worksheet, int row, int daysBetween, int startColumn)
        {
            var scheduledLetters = new List<string>();
            for (var column = startColumn; column <= daysBetween + startColumn; column++)
            {
                scheduledLetters.Add(worksheet.Cells[row, column].Text ?? string.Empty);
            }

            return scheduledLetters;
        }

        /// <summary>
        /// Decides which sheet a key's rows come from. The match is on the AG name and is
        /// case-sensitive, so only names produced exactly by MapChannelToAgName are recognised as
        /// cable, and anything else is read from the TV sheet.
        /// </summary>
        private static bool IsAtlanticCableChannel(string channelName)
        {
            return channelName switch
            {
                "DISNEY" => true,
                "National Geographic" => true,
                "PINK Sci-Fi and Fantasy" => true,
                "PINK Western" => true,
                "PINK Serije" => true,
                "PINK Film" => true,
                "PINK Comedy" => true,
                "PINK Thriller" => true,
                "PINK Premium" => true,
                "PINK Horror" => true,
                "PINK Movies" => true,
                "PINK Action" => true,
                "PINK Romance" => true,
                "VESTI" => true,
                "PINK Crime and Mystery" => true,
                "Narodna TV" => true,
                "PRVA Plus" => true,
                "PRVA World" => true,
                "Superstar" => true,
                "Kurir" => true,
                "CAS" => true,
                _ => false
            };
        }

        /// <summary>
        /// Gives the station names used in column A of the RalvoVan sheets. They are compared with
        /// the cells while ignoring case, but IsAtlanticCableChannel needs them exactly as written
        /// here. Unlisted keys get their underscores replaced by spaces.
        /// </summary>
        private static string MapChannelToAgName(string channelKey)
        {
            return channelKey switch
            {
                "RTS_1" => "RTS 1",
                "RTS_2" => "RTS 2",
                "PRVA_WORLD" => "PRVA World",
                "PRVA_PLUS" => "PRVA Plus",
                "BLIC" => "Blic TV",
                "DISNEY" => "DISNEY",
                "PINK_SCIFI_AND_FANTASY" => "PINK Sci-Fi and Fantasy",
                "PINK_WESTERN" => "PINK Western",
                "PINK_SERIJE" => "PINK Serije",
                "PINK_FILM" => "PINK Film",
                "PINK_COMEDY" => "PINK Comedy",
                "PINK_THRILLER" => "PINK Thriller",
                "PINK_PREMIUM" => "PINK Premium",
                "PINK_HORROR" => "PINK Horror",
                "PINK_MOVIES" => "PINK Movies",
                "PINK_ACTION" => "PINK Action",
                "PINK_ROMANCE" => "PINK Romance",
                "PINK_CRIME_AND_MYSTERY" => "PINK Crime and Mystery",
                "NARODNA_TV" => "Narodna TV",
                "SUPERSTAR" => "Superstar",
                "KURIR_TV" => "Kurir",
                "UNA_TV" => "UNA TV",
                _ => channelKey.Replace('_', ' ')
            };
        }

        /// <summary>
        /// Stations found on the Cable sheet that are gathered into the first grouped key's
        /// GroupedTvPrograms; names are compared ignoring case.
        /// </summary>
        private static bool IsDisneyAtlanticStation(string station)
        {
            return station.Equals("24 Kitchen", StringComparison.OrdinalIgnoreCase)
                || station.Equals("STAR", StringComparison.OrdinalIgnoreCase)
                || station.Equals("STAR CRIME", StringComparison.OrdinalIgnoreCase)
                || station.Equals("STAR LIFE", StringComparison.OrdinalIgnoreCase)
                || station.Equals("STAR MOVIES", StringComparison.OrdinalIgnoreCase)
                || station.Equals("National Geographic", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stations gathered into the second grouped key, compared ignoring case. A station that is
        /// in neither list and not requested directly is dropped.
        /// </summary>
        private static bool IsCasAtlanticStation(string station)
        {
            return station.Equals("DIVA - Universal", StringComparison.OrdinalIgnoreCase)
                || station.Equals("HGTV", StringComparison.OrdinalIgnoreCase)
                || station.Equals("Cinemania", StringComparison.OrdinalIgnoreCase)
                || station.Equals("Discovery ID", StringComparison.OrdinalIgnoreCase)
                || station.Equals("Nickelodeon", StringComparison.OrdinalIgnoreCase)
                || station.Equals("NOVA S", StringComparison.OrdinalIgnoreCase)
                || station.Equals("TLC", StringComparison.OrdinalIgnoreCase)
                || station.Equals("Nova Series", StringComparison.OrdinalIgnoreCase)
                || station.Equals("Nova Max", StringComparison.OrdinalIgnoreCase)
                || station.Equals("Pikaboo", StringComparison.OrdinalIgnoreCase)
                || station.Equals("NickJr", StringComparison.OrdinalIgnoreCase)
                || station.Equals("N1", StringComparison.OrdinalIgnoreCase)
                || station.Equals("CineStar", StringComparison.OrdinalIgnoreCase)
                || station.Equals("CineStar Action", StringComparison.OrdinalIgnoreCase)
                || station.Equals("Discovery", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the group's list on first use, then appends the program. Lookups follow the
        /// comparer of the dictionary passed in.
        /// </summary>
        private static void AddGroupedProgram(Dictionary<string, List<OrderTvProgramInfo>> groups, string groupName, OrderTvProgramInfo program)
        {
            if (!groups.TryGetValue(groupName, out var items))
            {
                items = new List<OrderTvProgramInfo>();
                groups[groupName] = items;
            }

            items.Add(program);
        }

        /// <summary>
        /// Returns the first name that contains 'TV ' with a trailing space, case-sensitive, and
        /// otherwise the first sheet. With no sheets at all, First throws
        /// InvalidOperationException.
        /// </summary>
        private static string GetDalvetraTvSheetName(IEnumerable<string> sheetNames)
        {
            foreach (var sheetName in sheetNames)
            {
                if (sheetName.Contains("TV ", StringComparison.Ordinal))
                {
                    return sheetName;
                }
            }

            return sheetNames.First();
        }

        /// <summary>
        /// Internal names double as data-sheet names and, for default keys, as TvStation values. A
        /// key with no entry is returned unchanged, underscores included.
        /// </summary>
        private static string MapChannelKeyToDalvetraInternalName(string channelKey)
        {
            return channelKey switch
            {
                "RTS_1" => "RTS1",
                "RTS_2" => "RTS2",
                "DISNEY" => "FIC",
                "CAS" => "CAS MEDIA",
                "UNA_TV" => "UNA TV",
                _ => channelKey
            };
        }

        /// <summary>
        /// Keys of the cable family share one data sheet, named by the result. Any other name is
        /// returned unchanged and used as the sheet name.
        /// </summary>
        private static string MapDalvetraNamesToPinkCable(string channelName)
        {
            return channelName switch
            {
                "PINK_COMEDY"
                or "PINK_ACTION"
                or "PINK_MOVIES"
                or "PINK_HORROR"
                or "PINK_2"
                or "PINK_3"
                or "RED_TV"
                or "PINK_PREMIUM"
                or "PINK_ROMANCE"
                or "PINK_WESTERN"
                or "PINK_FILM"
                or "PINK_THRILLER"
                or "NARODNA_TV"
                or "PINK_SCIFI_AND_FANTASY"
                or "VESTI" => "PINK CABLE",
                _ => channelName
            };
        }

        /// <summary>
        /// Reads the spot list below the 'Spot Name' header, searched case-sensitively in column D:
        /// media name in D, letter in G, duration in H. Unlike the other spot readers, it accepts a
        /// letter of any length and turns a missing name into an empty string. Only a blank letter
        /// ends the list.
        /// </summary>
        private static List<OrderTvcInfo> GetDalvetraTvcs(ExcelWorksheet worksheet)
        {
            var tvcs = new List<OrderTvcInfo>();
            var spotNameCell = FindCellInColumnContainingValue("Spot Name", 4, worksheet);
            if (spotNameCell == null)
            {
                return tvcs;
            }

            // Reads no further than row 13, so a header at row 13 or lower yields no spots.
            for (var row = spotNameCell.Start.Row + 1; row < 14; row++)
            {
                var letter = worksheet.Cells[row, 7].Text?.Trim() ?? string.Empty;
                var mediaName = worksheet.Cells[row, 4].Value?.ToString();
                var duration = worksheet.Cells[row, 8].Value;

                if (letter.Length == 0)
                {
                    return tvcs;
                }

                tvcs.Add(new OrderTvcInfo
                {
                    Letter = letter,
                    MediaName = mediaName ?? string.Empty,
                    Duration = duration
                });
            }

            return tvcs;
        }

        /// <summary>
        /// The Dalvetra date header is row 17, searched from column 15 (O) onward. Only the date
        /// part is compared.
        /// </summary>
        private static int FindDalvetraStartDateColumn(ExcelWorksheet worksheet, DateTime startDate)
        {
            // Searches row 17 from column 15 (O) to the last used column. An empty sheet or a
            // missing date makes it throw.
            var lastColumn = worksheet.Dimension?.End.Column ?? 0;
            for (var column = 15; column <= lastColumn; column++)
            {
                var cellDate = GetDateValue(worksheet.Cells[17, column])?.Date;
                if (cellDate == startDate.Date)
                {
                    return column;
                }
            }

            throw new InvalidOperationException("Unable to find the Dalvetra start date column.");
        }

        /// <summary>
        /// Covers the same span as the RalvoVan reader: daysBetween + 1 cells starting at
        /// startColumn.
        /// </summary>
        private static List<string> GetDalvetraScheduledLetters(ExcelWorksheet worksheet, int row, int daysBetween, int startColumn)
        {
            var scheduledLetters = new List<string>();
            for (var column = startColumn; column <= daysBetween + startColumn; column++)
            {
                scheduledLetters.Add(worksheet.Cells[row, column].Text ?? string.Empty);
            }

            return scheduledLetters;
        }

        /// <summary>
        /// Reads rows starting two below the first visible 'Program name' label in column A.
        /// Columns are: show A, start time C, time band D, weekday E, block type F. TvStation is
        /// set to channelName for every row.
        /// </summary>
        private static List<OrderTvProgramInfo> GetDalvetraPrograms(ExcelWorksheet worksheet, int daysBetween, string channelName, DateTime startDate, int startColumn)
        {
            var programs = new List<OrderTvProgramInfo>();
            var firstCell = FindCellInColumnWithValue("Program name", 1, worksheet);
            if (firstCell == null)
            {
                return programs;
            }

            var row = firstCell.Start.Row + 2;
            var lastRow = worksheet.Dimension?.End.Row ?? row;
            // The block ends at the first row whose column-A text is blank, visible or not. Hidden
            // non-blank rows and incomplete rows are skipped without ending it.
            while (row <= lastRow && !string.IsNullOrWhiteSpace(worksheet.Cells[row, 1].Text))
            {
                if (worksheet.Row(row).Hidden)
                {
                    row++;
                    continue;
                }

                var showValue = worksheet.Cells[row, 1].Text?.Trim() ?? string.Empty;
                var weekdayValue = worksheet.Cells[row, 5].Text?.Trim() ?? string.Empty;
                var startTimeValue = worksheet.Cells[row, 3].Value;
                var timeBandValue = worksheet.Cells[row, 4].Text?.Trim() ?? string.Empty;
                var blockTypeValue = worksheet.Cells[row, 6].Text?.Trim() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(showValue) || string.IsNullOrWhiteSpace(weekdayValue) || !HasValue(startTimeValue) || string.IsNullOrWhiteSpace(timeBandValue) || string.IsNullOrWhiteSpace(blockTypeValue))
                {
                    row++;
                    continue;
                }

                programs.Add(new OrderTvProgramInfo
                {
                    TvStation = channelName,
                    TvShow = showValue,
                    Weekday = weekdayValue,
                    StartTime = startTimeValue,
                    TimeBand = timeBandValue,
                    BlockType = blockTypeValue,
                    ScheduledLetters = GetDalvetraScheduledLetters(worksheet, row, daysBetween, startColumn)
                });

                row++;
            }

            return programs;
        }

        /// <summary>
        /// Wraps a single header name in an array for the alias overload.
        /// </summary>
        private static List<OrderTvProgramInfo> GetDalvetraProgramsWithinChannel(ExcelWorksheet worksheet, int daysBetween, string channelName, DateTime startDate, int startColumn)
        {
            return GetDalvetraProgramsWithinChannel(worksheet, daysBetween, new[] { channelName }, startDate, startColumn);
        }

        /// <summary>
        /// Finds the first visible column-A header equal to any of channelNames, ignoring case, and
        /// reads from three rows below it, using the same columns and stop rule as
        /// GetDalvetraPrograms.
        /// </summary>
        private static List<OrderTvProgramInfo> GetDalvetraProgramsWithinChannel(ExcelWorksheet worksheet, int daysBetween, IEnumerable<string> channelNames, DateTime startDate, int startColumn)
        {
            var programs = new List<OrderTvProgramInfo>();
            var firstCell = FindCellInColumnWithAnyValue(channelNames, 1, worksheet);
            if (firstCell == null)
            {
                return programs;
            }

            // A header at row 40 means the first program row is 43; the two rows in between are
            // not read.
            var row = firstCell.Start.Row + 3;
            var lastRow = worksheet.Dimension?.End.Row ?? row;
            while (row <= lastRow && !string.IsNullOrWhiteSpace(worksheet.Cells[row, 1].Text))
            {
                if (worksheet.Row(row).Hidden)
                {
                    row++;
                    continue;
                }

                var showValue = worksheet.Cells[row, 1].Text?.Trim() ?? string.Empty;
                var weekdayValue = worksheet.Cells[row, 5].Text?.Trim() ?? string.Empty;
                var startTimeValue = worksheet.Cells[row, 3].Value;
                var timeBandValue = worksheet.Cells[row, 4].Text?.Trim() ?? string.Empty;
                var blockTypeValue = worksheet.Cells[row, 6].Text?.Trim() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(showValue) || string.IsNullOrWhiteSpace(weekdayValue) || !HasValue(startTimeValue) || string.IsNullOrWhiteSpace(timeBandValue) || string.IsNullOrWhiteSpace(blockTypeValue))
                {
                    row++;
                    continue;
                }

                // TvStation is the header text as written in the sheet, so alias matches keep the
                // sheet's own spelling.
                programs.Add(new OrderTvProgramInfo
                {
                    TvStation = firstCell.Text?.Trim() ?? string.Empty,
                    TvShow = showValue,
                    Weekday = weekdayValue,
                    StartTime = startTimeValue,
                    TimeBand = timeBandValue,
                    BlockType = blockTypeValue,
                    ScheduledLetters = GetDalvetraScheduledLetters(worksheet, row, daysBetween, startColumn)
                });

                row++;
            }

            return programs;
        }

        /// <summary>
        /// Walks the data sheet as a series of groups. Each group starts at a column-A label that
        /// reads exactly 'Programme', takes its name from three rows above, and runs down to the
        /// next blank column-A cell. Groups with the same name, ignoring case, share one list.
        /// </summary>
        private static Dictionary<string, List<OrderTvProgramInfo>> GetDalvetraGroupedPrograms(ExcelWorksheet worksheet, int daysBetween, DateTime startDate, string stationName, int startColumn)
        {
            var groupedPrograms = new Dictionary<string, List<OrderTvProgramInfo>>(StringComparer.OrdinalIgnoreCase);
            var lastRow = worksheet.Dimension?.End.Row ?? 0;

            var row = 1;
            while (row <= lastRow)
            {
                var programeHeaderRowCell = FindCellInColumnWithValueAndMinRow("Programme", 1, row, worksheet);
                if (programeHeaderRowCell == null)
                {
                    break;
                }

                // With the label at row 25, the group name is read from A22. A blank group name
                // stops the whole scan, not just this group.
                var groupNameRow = programeHeaderRowCell.Start.Row - 3;
                var groupName = worksheet.Cells[groupNameRow, 1].Text?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(groupName))
                {
                    break;
                }

                if (!groupedPrograms.TryGetValue(groupName, out var groupItems))
                {
                    groupItems = new List<OrderTvProgramInfo>();
                    groupedPrograms[groupName] = groupItems;
                }

                // The walk starts on the label row, so it always advances at least one row past
                // that label.
                var programRow = programeHeaderRowCell.Start.Row;
                while (programRow <= lastRow && !string.IsNullOrWhiteSpace(worksheet.Cells[programRow, 1].Text))
                {
                    // Within a group rows whose column A reads exactly "Programme" are label rows
                    // and are passed over, and other non-blank rows are read as programs.
                    if (AreEqual(worksheet.Cells[programRow, 1].Text?.Trim(), "Programme"))
                    {
                        programRow++;
                        continue;
                    }

                    var showValue = worksheet.Cells[programRow, 1].Text?.Trim() ?? string.Empty;
                    var weekdayValue = worksheet.Cells[programRow, 5].Text?.Trim() ?? string.Empty;
                    var startTimeValue = worksheet.Cells[programRow, 3].Value;
                    var timeBandValue = worksheet.Cells[programRow, 4].Text?.Trim() ?? string.Empty;
                    var blockTypeValue = worksheet.Cells[programRow, 6].Text?.Trim() ?? string.Empty;

                    // Hidden rows are tested here rather than skipped earlier, so a hidden row
                    // never ends the group but is never added either.
                    if (!worksheet.Row(programRow).Hidden && !string.IsNullOrWhiteSpace(showValue) && !string.IsNullOrWhiteSpace(weekdayValue) && !string.IsNullOrWhiteSpace(timeBandValue) && !string.IsNullOrWhiteSpace(blockTypeValue) && HasValue(startTimeValue))
                    {
                        groupItems.Add(new OrderTvProgramInfo
                        {
                            TvStation = stationName,
                            TvShow = showValue,
                            Weekday = weekdayValue,
                            StartTime = startTimeValue,
                            TimeBand = timeBandValue,
                            BlockType = blockTypeValue,
                            ScheduledLetters = GetDalvetraScheduledLetters(worksheet, programRow, daysBetween, startColumn)
                        });
                    }

                    programRow++;
                }

                // The next search resumes at the blank row that ended this group, or past lastRow,
                // so the outer loop always moves forward and ends.
                row = programRow;
            }

            return groupedPrograms;
        }

        /// <summary>
        /// Station names collected by the first grouped Listing key. They are matched
        /// case-insensitively, and the first spelling is kept as the group name.
        /// </summary>
        private static IEnumerable<string> GetDisneyListingStations()
        {
            return new[] { "24 Kitchen", "Star", "Star Crime", "Star Life", "Star Movies", "National Geographic", "STAR Channel" };
        }

        /// <summary>
        /// Station names for the second grouped Listing key. Entries that differ only in case
        /// collapse to the first spelling in the map, so each such pair names a single group.
        /// </summary>
        private static IEnumerable<string> GetCasListingStations()
        {
            return new[] { "DIVA - Universal", "HGTV", "Cinemania", "Discovery ID", "Nickelodeon", "Nova S", "TLC", "Nova Series", "Nova Max", "Pikaboo", "NickJr", "N1", "Cinestar", "CineStar", "Cinestar Action", "CineStar Action", "Discovery", "Nick Junior", "PIKABOO", "Viasat History", "Viasat Explorer", "Viasat Kino" };
        }
    }
}
