/*
 * Plain data carriers for order generation: the header strings, program rows with per-day
 * scheduled letters and TVC spots extracted from a media plan, plus the state of one row in the
 * template editor.
 */
using System;
using System.Collections.Generic;

namespace CampaignEditor.Orders.Models;

public class OrderTvProgramInfo
{
    public string TvStation { get; set; } = string.Empty;

    public string TvShow { get; set; } = string.Empty;

    /// <summary>
    /// Time and date fields are untyped and hold whatever value was read; the generator accepts
    /// DateTime, TimeSpan, double or text for StartTime and BlockTime.
    /// </summary>
    public object? AirDate { get; set; }

    public string Weekday { get; set; } = string.Empty;

    public string TimeBand { get; set; } = string.Empty;

    public object? StartTime { get; set; }

    public object? BlockTime { get; set; }

    public string BlockType { get; set; } = string.Empty;

    /// <summary>
    /// Indexed by days from the campaign StartDate: entry i is the value for start date plus i
    /// days, and null or blank means nothing is scheduled.
    /// </summary>
    public List<string> ScheduledLetters { get; set; } = new();
}

public class OrderTemplateEditorRowState
{
    public int? TemplateId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public byte[] FileData { get; set; } = Array.Empty<byte>();
    public DateOnly TemplateDate { get; set; }
    public string TemplateType { get; set; } = "month";
}

public class OrderTvcInfo
{
    public string Letter { get; set; } = string.Empty;

    public object? Duration { get; set; }

    public string MediaName { get; set; } = string.Empty;
}

public class OrderExtractionInfo
{
    public string Client { get; set; } = string.Empty;

    public string Campaign { get; set; } = string.Empty;

    public string ProductId { get; set; } = string.Empty;

    public string Date { get; set; } = string.Empty;

    /// <summary>
    /// The generator parses StartDate with the exact format dd.MM.yyyy and throws on any other
    /// form.
    /// </summary>
    public string StartDate { get; set; } = string.Empty;

    public string EndDate { get; set; } = string.Empty;

    public List<OrderTvProgramInfo> TvPrograms { get; set; } = new();

    public Dictionary<string, List<OrderTvProgramInfo>> GroupedTvPrograms { get; set; } = new();

    public List<string> Models { get; set; } = new();

    public List<OrderTvcInfo> Tvcs { get; set; } = new();
}
