/*
 * View models for a workspace tree of clients and their campaigns, plus a user filter entry
 * pairing a name with an optional user id. WorkspaceClient wraps a client record with its access
 * level and holds WorkspaceCampaign items, whose counts it computes on each read. Each
 * WorkspaceCampaign parses its record's yyyyMMdd date strings and derives a status from them
 * against today's date. Its status text and brushes follow that status, so they change as the day
 * changes without any stored state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using Database.DTOs.CampaignDTO;
using Database.DTOs.ClientDTO;

namespace CampaignEditor.Workspace
{
    public sealed class WorkspaceClient
    {
        public WorkspaceClient(ClientDTO client, int accessLevel)
        {
            Client = client;
            AccessLevel = accessLevel;
        }

        public ClientDTO Client { get; }
        public int AccessLevel { get; }
        public string Name => Client.clname?.Trim() ?? "";

        /// <summary>
        /// Zero and one are the only distinct levels; any other number, negative ones included,
        /// reads as read only.
        /// </summary>
        public string PermissionText => AccessLevel switch
        {
            0 => "Administrator",
            1 => "Read and write",
            _ => "Read only"
        };

        public string Summary => $"{Campaigns.Count} campaigns · {PermissionText}";
        public bool IsExpanded { get; set; }
        public bool IsSelected { get; set; }

        /// <summary>
        /// These counts scan Campaigns on every read, so they include items added after
        /// construction.
        /// </summary>
        public int NotStartedCount => Campaigns.Count(x => x.Status == WorkspaceCampaignStatus.NotStarted);
        /// <summary>
        /// Unlike its neighbours, this count uses the record's active flag rather than the date
        /// status.
        /// </summary>
        public int ActiveCount => Campaigns.Count(x => x.Campaign.active);
        public int RecentlyFinishedCount => Campaigns.Count(x => x.Status == WorkspaceCampaignStatus.RecentlyFinished);
        public int FinishedCount => Campaigns.Count(x => x.Status == WorkspaceCampaignStatus.Finished);
        public List<WorkspaceCampaign> Campaigns { get; } = new();
    }

    public sealed class WorkspaceCampaign
    {
        /// <summary>
        /// Shared across all instances; MakeBrush freezes each one.
        /// </summary>
        private static readonly Brush Yellow = MakeBrush("#996B09");
        private static readonly Brush Green = MakeBrush("#28734F");
        private static readonly Brush Red = MakeBrush("#B34959");
        private static readonly Brush Cyan = MakeBrush("#237C91");
        private static readonly Brush Gray = MakeBrush("#697386");

        private static readonly Brush YellowBackground = MakeBrush("#FFF8E5");
        private static readonly Brush GreenBackground = MakeBrush("#EDF8F0");
        private static readonly Brush RedBackground = MakeBrush("#FCEFF1");
        private static readonly Brush CyanBackground = MakeBrush("#EDF8FB");
        private static readonly Brush GrayBackground = MakeBrush("#F3F4F6");

        public WorkspaceCampaign(CampaignDTO campaign, WorkspaceClient client)
        {
            Campaign = campaign;
            Client = client;
        }

        public CampaignDTO Campaign { get; }
        public WorkspaceClient Client { get; }
        public string Name => Campaign.cmpname?.Trim() ?? "";
        public DateTime? StartDate => ParseDate(Campaign.cmpsdate);
        public DateTime? EndDate => ParseDate(Campaign.cmpedate);
        public bool IsExpanded { get; set; }
        public bool IsSelected { get; set; }
        public string Dates => FormatDate(StartDate) + " – " + FormatDate(EndDate);
        public string ActiveMarker => Campaign.active ? "★" : "";
        public string PermissionMarker => Campaign.hasSpecialPermissions ? "Special permissions" : "";
        /// <summary>
        /// Both dates must parse and the end may equal the start, so a one-day campaign counts as
        /// valid.
        /// </summary>
        public bool HasValidDates => StartDate.HasValue && EndDate.HasValue && EndDate.Value >= StartDate.Value;
        /// <summary>
        /// Only campaigns starting strictly after today qualify; one starting today does not.
        /// </summary>
        public bool CanDeleteByDate => HasValidDates && StartDate!.Value > DateTime.Today;

        public WorkspaceCampaignStatus Status
        {
            get
            {
                // Checks run in order, so a campaign with unparsable or reversed dates never
                // reaches the date comparisons.
                if (!HasValidDates) return WorkspaceCampaignStatus.InvalidDates;
                if (StartDate!.Value > DateTime.Today) return WorkspaceCampaignStatus.NotStarted;
                if (EndDate!.Value >= DateTime.Today) return WorkspaceCampaignStatus.Running;
                // A campaign that ended 20 days ago is recently finished because its end plus one
                // month is still after today; one that ended 40 days ago is finished, since no
                // month is that long.
                if (EndDate.Value.AddMonths(1) > DateTime.Today) return WorkspaceCampaignStatus.RecentlyFinished;
                return WorkspaceCampaignStatus.Finished;
            }
        }

        public string StatusText => Status switch
        {
            WorkspaceCampaignStatus.NotStarted => "Not started",
            WorkspaceCampaignStatus.Running => "In process",
            WorkspaceCampaignStatus.RecentlyFinished => "Recently finished",
            WorkspaceCampaignStatus.Finished => "Finished",
            _ => "Check dates"
        };

        public Brush StatusBrush => Status switch
        {
            WorkspaceCampaignStatus.NotStarted => Yellow,
            WorkspaceCampaignStatus.Running => Green,
            WorkspaceCampaignStatus.RecentlyFinished => Cyan,
            WorkspaceCampaignStatus.Finished => Red,
            _ => Gray
        };

        public Brush StatusBackground => Status switch
        {
            WorkspaceCampaignStatus.NotStarted => YellowBackground,
            WorkspaceCampaignStatus.Running => GreenBackground,
            WorkspaceCampaignStatus.RecentlyFinished => CyanBackground,
            WorkspaceCampaignStatus.Finished => RedBackground,
            _ => GrayBackground
        };

        private static Brush MakeBrush(string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            // A frozen brush cannot be changed and can be shared between threads, which lets the
            // static fields be used from any instance.
            brush.Freeze();
            return brush;
        }

        public static DateTime? ParseDate(string? value)
        {
            // Requires exactly the yyyyMMdd shape after trimming; null, empty or any other form
            // returns null rather than throwing.
            if (!DateTime.TryParseExact(value?.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return null;
            return date.Date;
        }

        /// <summary>
        /// Missing dates display as Unknown, so Dates still shows both ends.
        /// </summary>
        private static string FormatDate(DateTime? value) => value?.ToString("dd.MM.yyyy") ?? "Unknown";
    }

    public sealed class WorkspaceUserFilter
    {
        public WorkspaceUserFilter(int? userId, string name)
        {
            UserId = userId;
            Name = name;
        }

        public int? UserId { get; }
        public string Name { get; }
        /// <summary>
        /// Returning Name lets controls that render items through ToString show the name.
        /// </summary>
        public override string ToString() => Name;
    }
}
