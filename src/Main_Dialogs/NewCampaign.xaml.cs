/*
 * Inserts a campaign row built from the dialog's name, dates and TV flag, either new or based on a
 * source campaign. Initialize must run before the dialog shows: it stores the client id, fills the
 * fields from the source and, for a forecast duplicate, loads the source's version numbers. After
 * saving, the caller reads _campaign, success and VersionToDuplicate.
 */
using CampaignEditor.Controllers;
using CampaignEditor.Workspace;
using Database.DTOs.CampaignDTO;
using Database.Repositories;
using System.Windows;

namespace CampaignEditor.Main_Dialogs
{
    /// <summary>
    /// Creates the campaign row of a new campaign, or of a duplicate of a source campaign. The
    /// caller copies the source's data into the new campaign; for a forecast duplicate the user
    /// picks the version to copy here.
    /// </summary>
    public partial class NewCampaign : Window
    {
        private readonly CampaignController _campaignController;
        private readonly CmpVersionsController _cmpVersionsController;
        private int _clid;
        private CampaignDTO? _source;
        private bool _forecast;

        /// <summary>
        /// True only when CreateCampaign returned a campaign.
        /// </summary>
        public bool success = false;
        public CampaignDTO? _campaign = null;
        /// <summary>
        /// Stays 1 unless a forecast duplicate is saved.
        /// </summary>
        public int VersionToDuplicate { get; private set; } = 1;

        public NewCampaign(ICampaignRepository campaignRepository, ICmpVersionsRepository cmpVersionsRepository)
        {
            InitializeComponent();
            _campaignController = new CampaignController(campaignRepository);
            _cmpVersionsController = new CmpVersionsController(cmpVersionsRepository);
            tbName.Focus();
        }

        public async Task Initialize(int clid, CampaignDTO? campaign, bool forecast)
        {
            _clid = clid;
            _source = campaign;
            // Copying a forecast needs a source, so forecast with a null campaign acts as a plain
            // new campaign.
            _forecast = forecast && campaign != null;
            if (campaign == null)
                return;

            Title = forecast ? "Duplicate campaign with forecast" : "Duplicate campaign";
            tbName.Text = campaign.cmpname.Trim();
            dpStart.SelectedDate = WorkspaceCampaign.ParseDate(campaign.cmpsdate);
            dpEnd.SelectedDate = WorkspaceCampaign.ParseDate(campaign.cmpedate);
            cbTv.IsChecked = campaign.tv;
            if (_forecast)
            {
                // Version numbers are sorted ascending, and the index Count - 1 preselects the
                // highest: versions 1, 2, 3 select 3. With no versions the index is -1, nothing is
                // selected and Save asks for a version.
                var versions = (await _cmpVersionsController.GetCampaignVersions(campaign.cmpid))
                    .Select(version => version.version).OrderBy(version => version).ToList();
                cbVersion.ItemsSource = versions;
                cbVersion.SelectedIndex = versions.Count - 1;
                spVersion.Visibility = Visibility.Visible;
            }
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var name = tbName.Text.Trim();
            // The first failing check wins. The date comparison runs only once both dates are
            // known to be set.
            string? problem = name.Length == 0 ? "Enter the campaign name."
                : !dpStart.SelectedDate.HasValue || !dpEnd.SelectedDate.HasValue ? "Choose the start and end dates."
                : dpEnd.SelectedDate < dpStart.SelectedDate ? "The end date is before the start date."
                : _forecast && cbVersion.SelectedItem == null ? "Choose the forecast version to copy."
                : null;
            if (problem != null)
            {
                MessageBox.Show(problem, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A duplicate takes every other field from its source; the new campaign is neither
            // active nor cancelled.
            CampaignDTO campaign = _source == null ? new CampaignDTO() : new UpdateCampaignDTO(_source);
            campaign.clid = _clid;
            campaign.cmpname = name;
            // Dates are stored as eight-digit yyyyMMdd text, year first.
            campaign.cmpsdate = dpStart.SelectedDate!.Value.ToString("yyyyMMdd");
            campaign.cmpedate = dpEnd.SelectedDate!.Value.ToString("yyyyMMdd");
            campaign.tv = cbTv.IsChecked == true;
            campaign.active = false;
            campaign.cancelled = false;

            btnSave.IsEnabled = false;
            try
            {
                _campaign = await _campaignController.CreateCampaign(campaign);
                if (_forecast)
                    VersionToDuplicate = (int)cbVersion.SelectedItem!;
                // A null from CreateCampaign sets DialogResult to false, which closes the dialog
                // as cancelled.
                success = _campaign != null;
                DialogResult = success;
            }
            catch (Exception ex)
            {
                MessageBox.Show("The campaign was not created.\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                btnSave.IsEnabled = true;
            }
        }
    }
}
