/*
 * Turns a set of selected channels into filled order spreadsheets, one per catalog template
 * definition. ResolveSelections groups the selected channel ids under the definitions their
 * channel and group names map to. GenerateAsync takes those selections and works in stages: it
 * builds and validates every output filename, looks up a stored template for each selection,
 * writes each template's bytes to a temporary file, and hands the listing, template and output
 * path to the generator for the definition's family. The temporary template files are deleted in a
 * finally block whether or not generation succeeds. The filename helpers are public and static, so
 * a caller can preview or check names before generating.
 */
using CampaignEditor.Controllers;
using CampaignEditor.Orders.Models;
using Database.DTOs.ChannelDTO;
using Database.DTOs.ChannelTemplateDTO;
using Database.Repositories;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CampaignEditor.Orders.Services
{
    /// <summary>
    /// Fields are assigned once in the constructor, and each call works only on locals, so no
    /// per-call state is kept in fields between calls.
    /// </summary>
    public sealed class OrderBatchGenerationService
    {
        /// <summary>
        /// Built from the repository rather than injected; it serves the three template lookups in
        /// ResolveTemplate.
        /// </summary>
        private readonly ChannelTemplateController _channelTemplateController;
        private readonly Rts1OrderGenerator _rts1OrderGenerator;
        private readonly Rts2OrderGenerator _rts2OrderGenerator;
        private readonly PrvaParticularChannelOrderGenerator _prvaParticularChannelOrderGenerator;
        private readonly PinkParticularChannelOrderGenerator _pinkParticularChannelOrderGenerator;
        private readonly PinkOrderGenerator _pinkOrderGenerator;
        private readonly HappyOrderGenerator _happyOrderGenerator;
        private readonly SuperstarOrderGenerator _superstarOrderGenerator;
        private readonly KurirTvOrderGenerator _kurirTvOrderGenerator;
        private readonly DisneyOrderGenerator _disneyOrderGenerator;
        private readonly CasOrderGenerator _casOrderGenerator;
        private readonly UnaTvOrderGenerator _unaTvOrderGenerator;
        /// <summary>
        /// Writes stored template bytes to a file path for the generators and later deletes that
        /// file.
        /// </summary>
        private readonly OrderTemplateStorageService _storageService;

        public OrderBatchGenerationService(
            IChannelTemplateRepository channelTemplateRepository,
            Rts1OrderGenerator rts1OrderGenerator,
            Rts2OrderGenerator rts2OrderGenerator,
            PrvaParticularChannelOrderGenerator prvaParticularChannelOrderGenerator,
            PinkParticularChannelOrderGenerator pinkParticularChannelOrderGenerator,
            PinkOrderGenerator pinkOrderGenerator,
            HappyOrderGenerator happyOrderGenerator,
            SuperstarOrderGenerator superstarOrderGenerator,
            KurirTvOrderGenerator kurirTvOrderGenerator,
            DisneyOrderGenerator disneyOrderGenerator,
            CasOrderGenerator casOrderGenerator,
            UnaTvOrderGenerator unaTvOrderGenerator,
            OrderTemplateStorageService storageService)
        {
            _channelTemplateController = new ChannelTemplateController(channelTemplateRepository);
            _rts1OrderGenerator = rts1OrderGenerator;
            _rts2OrderGenerator = rts2OrderGenerator;
            _prvaParticularChannelOrderGenerator = prvaParticularChannelOrderGenerator;
            _pinkParticularChannelOrderGenerator = pinkParticularChannelOrderGenerator;
            _pinkOrderGenerator = pinkOrderGenerator;
            _happyOrderGenerator = happyOrderGenerator;
            _superstarOrderGenerator = superstarOrderGenerator;
            _kurirTvOrderGenerator = kurirTvOrderGenerator;
            _disneyOrderGenerator = disneyOrderGenerator;
            _casOrderGenerator = casOrderGenerator;
            _unaTvOrderGenerator = unaTvOrderGenerator;
            _storageService = storageService;
        }

        /// <summary>
        /// Each selected channel is added to every definition whose key is mapped from its own name
        /// or from its group's name. For example, a channel whose name maps to key A and whose
        /// group maps to A and B ends up in both selections A and B, once each. A null channel list
        /// yields an empty result.
        /// </summary>
        public IReadOnlyList<OrderChannelSelection> ResolveSelections(
            IEnumerable<ChannelDTO> selectedChannels,
            IReadOnlyDictionary<int, string> groupNamesByChannelId)
        {
            // Keys compare case-insensitively, so keys differing only in case share one builder.
            Dictionary<string, SelectionBuilder> builders = new Dictionary<string, SelectionBuilder>(StringComparer.OrdinalIgnoreCase);
            foreach (ChannelDTO selectedChannel in selectedChannels ?? Enumerable.Empty<ChannelDTO>())
            {
                // Collects this channel's keys first, so a key reached through both the channel
                // name and the group name is handled once for this channel.
                HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string key in OrderTemplateCatalog.MapChannelNameToDefinitionKeys(selectedChannel.chname))
                {
                    keys.Add(key);
                }

                // The group lookup is optional; with a null dictionary or no entry for this
                // channel, only the channel's own name is mapped.
                if (groupNamesByChannelId != null && groupNamesByChannelId.TryGetValue(selectedChannel.chid, out string? groupName))
                {
                    foreach (string key in OrderTemplateCatalog.MapChannelNameToDefinitionKeys(groupName))
                    {
                        keys.Add(key);
                    }
                }

                foreach (string key in keys)
                {
                    OrderTemplateDefinition? definition = OrderTemplateCatalog.GetDefinitionByKey(key);
                    // Keys with no catalog definition are skipped, so a channel can end up in no
                    // selection at all.
                    if (definition == null)
                    {
                        continue;
                    }

                    if (!builders.TryGetValue(key, out SelectionBuilder? builder))
                    {
                        builder = new SelectionBuilder(definition);
                        builders.Add(key, builder);
                    }

                    // ChannelIds is a set, so a channel repeated in the input is recorded once.
                    builder.ChannelIds.Add(selectedChannel.chid);
                }
            }

            // Selections are sorted case-insensitively by display name and their ids ascending, so
            // the same input gives the same ordering.
            return builders.Values
                .Select(selectionBuilder => new OrderChannelSelection(
                    selectionBuilder.Definition,
                    selectionBuilder.ChannelIds.OrderBy(id => id).ToList()))
                .OrderBy(selection => selection.Definition.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Runs two passes over the selections. The first computes and validates every filename
        /// before anything is written; the second resolves templates. Failures surface as
        /// InvalidOperationException: missing listing file, no selections, missing month or week
        /// date, bad or duplicate filenames, a name equal to the listing, or missing templates. On
        /// success it returns the output paths in selection order.
        /// </summary>
        public async Task<IReadOnlyList<string>> GenerateAsync(
            string inputFilePath,
            string outputFolderPath,
            IEnumerable<OrderChannelSelection> selections,
            DateTime? selectedMonthDate,
            DateTime? selectedWeekDate,
            bool spreadMultipleSpots,
            IReadOnlyDictionary<string, string>? outputFileNames = null)
        {
            if (string.IsNullOrWhiteSpace(inputFilePath) || !File.Exists(inputFilePath))
            {
                throw new InvalidOperationException("The exported listing file is missing.");
            }

            // A null selection sequence is treated as empty and is rejected just below.
            List<OrderChannelSelection> selectionList = selections?.ToList() ?? new List<OrderChannelSelection>();
            if (selectionList.Count == 0)
            {
                throw new InvalidOperationException("No eligible order channels were selected.");
            }

            // Keyed by definition key; Add throws if two selections share a key, ignoring case.
            // ResolveSelections produces one selection per key.
            Dictionary<string, string> requestedOutputFileNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (OrderChannelSelection selection in selectionList)
            {
                // Month definitions need only the month date and week definitions only the week
                // date; the other date may be null.
                DateTime selectedDate = selection.Definition.PeriodType switch
                {
                    OrderTemplatePeriodType.Month => selectedMonthDate ?? throw new InvalidOperationException("Select the month for channel order generation."),
                    OrderTemplatePeriodType.Week => selectedWeekDate ?? throw new InvalidOperationException("Select the week for channel order generation."),
                    _ => throw new InvalidOperationException("Unsupported order template period type.")
                };

                // A caller-supplied name for this key takes precedence; otherwise the default from
                // BuildOutputFileName is used.
                requestedOutputFileNames.Add(selection.Definition.Key, outputFileNames != null && outputFileNames.TryGetValue(selection.Definition.Key, out string? customFileName)
                    ? customFileName
                    : BuildOutputFileName(selection.Definition, selectedDate));
            }

            // Validation runs before the folder is created, so invalid names fail before anything
            // is written to disk.
            Dictionary<string, string> validatedOutputFileNames = ValidateOutputFileNames(requestedOutputFileNames);
            foreach (string outputFileName in validatedOutputFileNames.Values)
            {
                // Rejects an output whose full path equals the listing's full path, ignoring case.
                // Otherwise a generator would write over the file it is reading.
                if (string.Equals(
                    Path.GetFullPath(Path.Combine(outputFolderPath, outputFileName)),
                    Path.GetFullPath(inputFilePath),
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"The order filename '{outputFileName}' matches the exported listing. Choose a different filename.");
                }
            }

            // Creating a folder that already exists is not an error.
            Directory.CreateDirectory(outputFolderPath);

            List<GenerationRequest> requests = new List<GenerationRequest>();
            // Paths are recorded as soon as each template is written, so the finally block can
            // remove them even if a later step throws.
            List<string> materializedTemplatePaths = new List<string>();
            List<string> missingTemplates = new List<string>();

            try
            {
                foreach (OrderChannelSelection selection in selectionList)
                {
                    // The same date switch as the first pass; any missing date would already have
                    // thrown there.
                    DateTime selectedDate = selection.Definition.PeriodType switch
                    {
                        OrderTemplatePeriodType.Month => selectedMonthDate ?? throw new InvalidOperationException("Select the month for channel order generation."),
                        OrderTemplatePeriodType.Week => selectedWeekDate ?? throw new InvalidOperationException("Select the week for channel order generation."),
                        _ => throw new InvalidOperationException("Unsupported order template period type.")
                    };

                    // The controller lookups take the period as the plain string "month" or
                    // "week".
                    string templateType = selection.Definition.PeriodType == OrderTemplatePeriodType.Month ? "month" : "week";
                    ChannelTemplateDTO? template = await ResolveTemplate(selection, DateOnly.FromDateTime(selectedDate), templateType);
                    // A missing or empty template is recorded and the loop continues, so every
                    // missing name is reported in one message instead of stopping at the first.
                    if (template == null || string.IsNullOrWhiteSpace(template.filename) || template.filedata == null || template.filedata.Length == 0)
                    {
                        missingTemplates.Add(selection.Definition.DisplayName);
                        continue;
                    }

                    string templatePath = _storageService.MaterializeTemplateFile(template.filename, template.filedata);
                    materializedTemplatePaths.Add(templatePath);

                    string outputPath = Path.Combine(outputFolderPath, validatedOutputFileNames[selection.Definition.Key]);
                    requests.Add(new GenerationRequest(selection.Definition, templatePath, outputPath, selectedDate));
                }

                // If any template is missing, no order is generated. Templates already written for
                // other selections are still cleaned up in finally.
                if (missingTemplates.Count > 0)
                {
                    throw new InvalidOperationException(
                        $"Missing stored order templates for:\n{string.Join("\n", missingTemplates.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase))}");
                }

                // Generators run one after another. If one throws, outputs already written stay on
                // disk and the remaining requests are not run.
                foreach (GenerationRequest request in requests)
                {
                    GenerateSingle(inputFilePath, request, spreadMultipleSpots);
                }

                return requests.Select(request => request.OutputPath).ToList();
            }
            finally
            {
                // Runs on success and on any exception, deleting every template file written
                // during this call.
                foreach (string materializedTemplatePath in materializedTemplatePaths)
                {
                    _storageService.TryDeleteMaterializedFile(materializedTemplatePath);
                }
            }
        }

        /// <summary>
        /// Tries three sources in order. First, each distinct channel id in ascending order, by
        /// channel. Then the definition key, by name. Last, the display name, by name. The first
        /// two results are accepted only with a filename and data; the last is returned unchecked
        /// and may be null or empty, which GenerateAsync checks.
        /// </summary>
        private async Task<ChannelTemplateDTO?> ResolveTemplate(OrderChannelSelection selection, DateOnly targetDate, string templateType)
        {
            foreach (int channelId in selection.ChannelIds.Distinct())
            {
                ChannelTemplateDTO? template = await _channelTemplateController.GetBestChannelTemplateByChannel(channelId, targetDate, templateType);
                // A template counts as found only with a non-blank filename and non-empty data;
                // otherwise the next channel is tried.
                if (template != null && !string.IsNullOrWhiteSpace(template.filename) && template.filedata.Length > 0)
                {
                    return template;
                }
            }

            ChannelTemplateDTO? fallbackByKey = await _channelTemplateController.GetBestChannelTemplateByName(selection.Definition.Key, targetDate, templateType);
            if (fallbackByKey != null && !string.IsNullOrWhiteSpace(fallbackByKey.filename) && fallbackByKey.filedata.Length > 0)
            {
                return fallbackByKey;
            }

            return await _channelTemplateController.GetBestChannelTemplateByName(selection.Definition.DisplayName, targetDate, templateType);
        }

        /// <summary>
        /// Dispatches on the definition's family, and every call passes
        /// OrderMediaPlanSource.Listing. The parameters differ by family. The two
        /// particular-channel generators also receive the definition key. PinkParticular and Cas
        /// receive spreadMultipleSpots, and Disney gets no selected date.
        /// </summary>
        private void GenerateSingle(string inputFilePath, GenerationRequest request, bool spreadMultipleSpots)
        {
            switch (request.Definition.Family)
            {
                case OrderTemplateFamily.Rts1:
                    _rts1OrderGenerator.GenerateMediaHouseOrder(
                        inputFilePath,
                        request.TemplatePath,
                        request.OutputPath,
                        request.SelectedDate,
                        OrderMediaPlanSource.Listing);
                    break;

                case OrderTemplateFamily.Rts2:
                    _rts2OrderGenerator.GenerateMediaHouseOrder(
                        inputFilePath,
                        request.TemplatePath,
                        request.OutputPath,
                        request.SelectedDate,
                        OrderMediaPlanSource.Listing);
                    break;

                case OrderTemplateFamily.PrvaParticular:
                    _prvaParticularChannelOrderGenerator.GenerateOrder(
                        inputFilePath,
                        request.TemplatePath,
                        request.OutputPath,
                        request.SelectedDate,
                        request.Definition.Key,
                        OrderMediaPlanSource.Listing);
                    break;

                case OrderTemplateFamily.PinkMain:
                    _pinkOrderGenerator.GenerateOrder(
                        inputFilePath,
                        request.TemplatePath,
                        request.OutputPath,
                        request.SelectedDate,
                        OrderMediaPlanSource.Listing);
                    break;

                case OrderTemplateFamily.PinkParticular:
                    _pinkParticularChannelOrderGenerator.GenerateOrder(
                        inputFilePath,
                        request.TemplatePath,
                        request.OutputPath,
                        request.SelectedDate,
                        request.Definition.Key,
                        OrderMediaPlanSource.Listing,
                        spreadMultipleSpots);
                    break;

                case OrderTemplateFamily.Happy:
                    _happyOrderGenerator.GenerateOrder(
                        inputFilePath,
                        request.TemplatePath,
                        request.OutputPath,
                        request.SelectedDate,
                        OrderMediaPlanSource.Listing);
                    break;

                case OrderTemplateFamily.Superstar:
                    _superstarOrderGenerator.GenerateOrder(
                        inputFilePath,
                        request.TemplatePath,
                        request.OutputPath,
                        request.SelectedDate,
                        OrderMediaPlanSource.Listing);
                    break;

                case OrderTemplateFamily.KurirTv:
                    _kurirTvOrderGenerator.GenerateOrder(
                        inputFilePath,
                        request.TemplatePath,
                        request.OutputPath,
                        request.SelectedDate,
                        OrderMediaPlanSource.Listing);
                    break;

                // The Disney generator is the one call made without the selected date.
                case OrderTemplateFamily.Disney:
                    _disneyOrderGenerator.GenerateOrder(
                        inputFilePath,
                        request.TemplatePath,
                        request.OutputPath,
                        OrderMediaPlanSource.Listing);
                    break;

                case OrderTemplateFamily.Cas:
                    _casOrderGenerator.GenerateOrder(
                        inputFilePath,
                        request.TemplatePath,
                        request.OutputPath,
                        request.SelectedDate,
                        OrderMediaPlanSource.Listing,
                        spreadMultipleSpots);
                    break;

                case OrderTemplateFamily.UnaTv:
                    _unaTvOrderGenerator.GenerateOrder(
                        inputFilePath,
                        request.TemplatePath,
                        request.OutputPath,
                        request.SelectedDate,
                        OrderMediaPlanSource.Listing);
                    break;

                // A family with no case here fails after templates were resolved; finally still
                // removes the temporary files.
                default:
                    throw new InvalidOperationException($"Unsupported order template family for {request.Definition.DisplayName}.");
            }
        }

        /// <summary>
        /// Builds the sanitized display name, an underscore, the period, then "_template.xlsx". A
        /// month period is a four-digit year, a dash and a two-digit month. A week period is "week"
        /// plus the two-digit ISO week, for example "week05". The week form carries no year, so
        /// early-January dates in ISO week 52 or 53 read as that week.
        /// </summary>
        public static string BuildOutputFileName(OrderTemplateDefinition definition, DateTime selectedDate)
        {
            string period = definition.PeriodType == OrderTemplatePeriodType.Month
                ? selectedDate.ToString("yyyy-MM", CultureInfo.InvariantCulture)
                : $"week{ISOWeek.GetWeekOfYear(selectedDate):00}";

            return $"{SanitizeFileName(definition.DisplayName)}_{period}_template.xlsx";
        }

        /// <summary>
        /// Trims the value, then replaces every character the platform forbids in filenames with an
        /// underscore, so "A/B" becomes "A_B".
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            string sanitized = value.Trim();
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                sanitized = sanitized.Replace(invalidChar, '_');
            }

            return sanitized;
        }

        /// <summary>
        /// Checks each name in order: non-blank, no forbidden characters or trailing dot, an .xlsx
        /// extension, not a reserved Windows device name, and unique. The first failure throws. The
        /// result maps each original key to the trimmed name, with ".xlsx" added when there was no
        /// extension. For example, "order" becomes "order.xlsx", while "order.xls" and "order." are
        /// rejected.
        /// </summary>
        public static Dictionary<string, string> ValidateOutputFileNames(IReadOnlyDictionary<string, string> fileNames)
        {
            Dictionary<string, string> validatedNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (KeyValuePair<string, string> item in fileNames)
            {
                string outputFileName = item.Value?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(outputFileName))
                {
                    throw new InvalidOperationException($"Enter a filename for {item.Key}.");
                }

                // The forbidden characters include path separators, so a name containing a folder
                // path is rejected here. A trailing dot is rejected as well.
                if (outputFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    outputFileName.EndsWith(".", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"Invalid filename for {item.Key}: '{outputFileName}'. " +
                        "Enter a filename without folder paths or special characters.");
                }

                // ".xlsx" is added only when there is no extension at all. "report.v2" has the
                // extension ".v2", so it is rejected below rather than extended.
                if (string.IsNullOrEmpty(Path.GetExtension(outputFileName)))
                {
                    outputFileName += ".xlsx";
                }

                if (!string.Equals(Path.GetExtension(outputFileName), ".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"The filename for {item.Key} must end in .xlsx.");
                }

                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(outputFileName);
                // Only the part before the first dot, with trailing spaces trimmed, is tested. So
                // "NUL.backup.xlsx" is tested as "NUL" and "COM1 .xlsx" as "COM1", and both are
                // refused. The pattern also covers COM and LPT followed by superscript one to
                // three.
                string reservedNameCandidate = fileNameWithoutExtension.Split('.')[0].TrimEnd();
                if (string.IsNullOrWhiteSpace(fileNameWithoutExtension) ||
                    Regex.IsMatch(reservedNameCandidate, @"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])$", RegexOptions.IgnoreCase))
                {
                    throw new InvalidOperationException($"The filename '{outputFileName}' cannot be used on Windows.");
                }

                // Uniqueness is checked after trimming and adding the extension, ignoring case, so
                // "Order" and "order.xlsx" collide.
                if (!usedNames.Add(outputFileName))
                {
                    throw new InvalidOperationException(
                        $"More than one order file is named '{outputFileName}'. Choose a different name for each output file.");
                }

                validatedNames.Add(item.Key, outputFileName);
            }

            return validatedNames;
        }

        /// <summary>
        /// One catalog definition plus the ascending, duplicate-free channel ids that map to it.
        /// </summary>
        public sealed record OrderChannelSelection(
            OrderTemplateDefinition Definition,
            IReadOnlyList<int> ChannelIds);

        /// <summary>
        /// Mutable accumulator used only inside ResolveSelections, where its set of ids is filled
        /// before being copied into a sorted list.
        /// </summary>
        private sealed class SelectionBuilder
        {
            public SelectionBuilder(OrderTemplateDefinition definition)
            {
                Definition = definition;
            }

            public OrderTemplateDefinition Definition { get; }
            public HashSet<int> ChannelIds { get; } = new HashSet<int>();
        }

        /// <summary>
        /// A fully resolved job: the temporary template path, the final output path and the date
        /// the generator receives.
        /// </summary>
        private sealed record GenerationRequest(
            OrderTemplateDefinition Definition,
            string TemplatePath,
            string OutputPath,
            DateTime SelectedDate);
    }
}
