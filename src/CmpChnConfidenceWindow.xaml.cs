/*
 * Lets the user edit one zero majority percentage per channel for a single campaign, and saves
 * only the differences. Initialize must run before the window is used. It loads the stored values
 * through CmpChnController and fills Rows, and a channel with no stored value takes its value from
 * the forecast data. On save, a value equal to the default of 70 is not stored, and any existing
 * row for it is deleted. Other values are created, or updated only when they differ. The ids of
 * the affected channels are then exposed with IsSaved and DialogResult set to true.
 */
using CampaignEditor.Controllers;
using Database.DTOs.CampaignDTO;
using Database.DTOs.ChannelDTO;
using Database.Entities;
using Database.Repositories;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor
{
    /// <summary>
    /// Interaction logic for CmpChnConfidenceWindow.xaml
    /// </summary>
    public partial class CmpChnConfidenceWindow : Window
    {
        /// <summary>
        /// A value equal to this counts as the default, so saving deletes any stored row for it
        /// instead of writing one.
        /// </summary>
        private const int DefaultZeroMajorityPercent = 70;
        private readonly CmpChnController _cmpChnController;
        private int _cmpid;

        public bool IsSaved { get; private set; }
        public ObservableCollection<CmpChnConfidenceRow> Rows { get; }
            = new ObservableCollection<CmpChnConfidenceRow>();
        /// <summary>
        /// Stays empty until a save succeeds. It then holds the channels whose stored value was
        /// created, updated or deleted.
        /// </summary>
        public IReadOnlyCollection<int> ChangedChannelIds { get; private set; } = Array.Empty<int>();

        public CmpChnConfidenceWindow(ICmpChnConfidenceRepository cmpChnConfidenceRepository)
        {
            _cmpChnController = new CmpChnController(cmpChnConfidenceRepository);
            InitializeComponent();
            // The window is its own binding source, so the XAML can bind to Rows.
            DataContext = this;
        }

        public async Task Initialize(CampaignDTO campaign, IEnumerable<ChannelDTO> channels, MediaPlanForecastData forecastData)
        {
            _cmpid = campaign.cmpid;
            Title = $"Define Zero Majority - {campaign.cmpname.Trim()}";
            Rows.Clear();

            var confidences = await _cmpChnController.GetAllCmpChnConfidences(_cmpid);
            // ToDictionary throws if the repository returns two entries with the same chid.
            var confidenceByChannelId = confidences.ToDictionary(confidence => confidence.chid, confidence => confidence.confidence);

            // Rows are sorted by trimmed channel name, and a stored value takes precedence over
            // the forecast value.
            foreach (var channel in channels.OrderBy(channel => channel.chname.Trim()))
            {
                Rows.Add(new CmpChnConfidenceRow
                {
                    Chid = channel.chid,
                    ChannelName = channel.chname.Trim(),
                    Confidence = confidenceByChannelId.TryGetValue(channel.chid, out var confidence)
                        ? confidence
                        : forecastData.GetZeroMajorityPercent(channel.chid)
                });
            }
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // A single out-of-range row stops the whole save before any write happens.
            if (Rows.Any(row => row.Confidence < 0 || row.Confidence > 100))
            {
                MessageBox.Show("Zero Majority values must be between 0 and 100.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The stored values are read again here rather than reused from Initialize, so the
                // comparisons use the current stored state.
                var existingConfidences = await _cmpChnController.GetAllCmpChnConfidences(_cmpid);
                var existingRows = existingConfidences.ToDictionary(confidence => confidence.chid);
                var changedChannelIds = new HashSet<int>();

                foreach (var row in Rows)
                {
                    var hasExistingRow = existingRows.TryGetValue(row.Chid, out var existingConfidence);

                    // For example, a row at 70 with a stored row is deleted and counted as
                    // changed, while a row at 70 with no stored row is skipped. A forecast value
                    // other than 70 with no stored row is created even if the user never edited
                    // it.
                    if (row.Confidence == DefaultZeroMajorityPercent)
                    {
                        if (hasExistingRow)
                        {
                            await _cmpChnController.DeleteCmpChnConfidence(_cmpid, row.Chid);
                            changedChannelIds.Add(row.Chid);
                        }

                        continue;
                    }

                    var confidence = new CmpChnConfidence
                    {
                        cmpid = _cmpid,
                        chid = row.Chid,
                        confidence = row.Confidence
                    };

                    if (!hasExistingRow)
                    {
                        await _cmpChnController.CreateCmpChnConfidence(confidence);
                        changedChannelIds.Add(row.Chid);
                    }
                    else if (existingConfidence.confidence != row.Confidence)
                    {
                        // A stored value that already equals the row's value is left alone and not
                        // reported as changed.
                        await _cmpChnController.UpdateCmpChnConfidence(confidence);
                        changedChannelIds.Add(row.Chid);
                    }
                }

                ChangedChannelIds = changedChannelIds.ToList();
                IsSaved = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Writes made before the failure are kept. The window stays open and IsSaved stays
                // false.
                MessageBox.Show($"Error while saving zero majority values\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing this way leaves IsSaved false and ChangedChannelIds empty.
            Close();
        }

        /// <summary>
        /// This is one editable grid row per channel. Its properties raise no change notification,
        /// but edits made in the view are written back to Confidence.
        /// </summary>
        public class CmpChnConfidenceRow
        {
            public int Chid { get; set; }
            public string ChannelName { get; set; } = string.Empty;
            public int Confidence { get; set; }
        }
    }
}
