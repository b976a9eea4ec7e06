/*
 * Edits a price list's CPP rows and date ranges. Load takes the id from its input box, fills one
 * row per stored value, and builds the range list with the stored periods plus a new range on
 * which their days are blocked. Save checks every row and range before writing anything, then
 * deletes and rewrites both sets. Call Initialize before Load so new time boxes get the right
 * broadcast day.
 */
using CampaignEditor.Controllers;
using CampaignEditor.UserControls;
using Database.DTOs.CPPValuesDTO;
using Database.Repositories;
using System.Globalization;
using System.Windows;

namespace CampaignEditor
{
    /// <summary>
    /// The CPP values of one price list, one DPCPPValueItem row per day part (time range, CPP and
    /// weekdays), and the price list's date ranges, one DateRangeItem row each. Save replaces the
    /// price list's stored values and ranges with the filled rows.
    /// </summary>
    public partial class CPPValues : Window
    {
        private readonly CPPValuesController _cppValuesController;
        /// <summary>
        /// Defaults to TV when Initialize is not called, and is copied into the time boxes of each
        /// new row.
        /// </summary>
        private bool _tv = true;

        /// <summary>
        /// Lets the opener see whether Save finished all its database writes.
        /// </summary>
        public bool IsSaved { get; private set; }
        public int Plid { get; private set; }

        public CPPValues(ICPPValuesRepository cppValuesRepository)
        {
            _cppValuesController = new CPPValuesController(cppValuesRepository);
            InitializeComponent();
        }

        // Times are checked against the TV or radio broadcast day.
        public void Initialize(bool tv)
        {
            _tv = tv;
        }

        private async void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            // Plid changes only here, so Save writes to the last loaded price list even if the box
            // was edited afterwards.
            Plid = tbPlid.GetValue();
            // Rows from an earlier load are dropped so they are not saved under the new id.
            spValues.Children.Clear();
            foreach (var cppValues in await _cppValuesController.GetAllCPPValuesByPlId(Plid))
            {
                var item = AddRow();
                item.ttbFrom.SetInitialValue(cppValues.stime);
                item.ttbTo.SetInitialValue(cppValues.etime);
                item.tbCpp.Text = cppValues.cpp.ToString(CultureInfo.InvariantCulture);
                item.tbCpp.FormatText();
                item.tbDays.Text = cppValues.days.Trim();
            }

            // A new range can't take a day of a stored one.
            var periods = (await _cppValuesController.GetPricelistPeriodsByPlid(Plid)).ToList();
            // Lists every day of each period with both ends included. For example, a period from 1
            // to 3 March gives (3 − 1) + 1 = 3 dates: the 1st, 2nd and 3rd.
            var disabledDates = periods.SelectMany(period => Enumerable.Range(0, (period.todate - period.fromdate).Days + 1)
                .Select(day => period.fromdate.AddDays(day))).ToList();
            var newRange = new DateRangeItem();
            newRange.DisableDates(disabledDates);
            lbDateRanges.Initialize(disabledDates, newRange);
            // Inserting at index i keeps the stored periods first, in the order they were read.
            for (int i = 0; i < periods.Count; i++)
            {
                var range = new DateRangeItem();
                range.SetRange(periods[i].fromdate, periods[i].todate);
                lbDateRanges.Items.Insert(i, range);
            }
            lbDateRanges.ResizeItems(lbDateRanges.Items);
            btnSave.IsEnabled = true;
        }

        private DPCPPValueItem AddRow()
        {
            var item = new DPCPPValueItem();
            // Both time boxes check their times against the same broadcast day chosen in
            // Initialize.
            item.ttbFrom.Tv = item.ttbTo.Tv = _tv;
            spValues.Children.Add(item);
            return item;
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            AddRow();
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var rows = new List<CPPValuesDTO>();
            foreach (var item in spValues.Children.OfType<DPCPPValueItem>())
            {
                var validity = item.CheckValidity();
                // A row the user left blank is skipped rather than reported.
                if (validity == "empty")
                    continue;
                // Any other non-empty text is an error message, and the first invalid row stops
                // the save before anything is deleted.
                if (validity != "")
                {
                    MessageBox.Show($"{validity}\n{item}", "CPP values", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The CPP is parsed with the invariant culture, the same culture used to write it
                // into the box at load.
                rows.Add(new CPPValuesDTO
                {
                    plid = Plid,
                    stime = item.GetSTime(),
                    etime = item.GetETime(),
                    days = item.GetDays(),
                    cpp = decimal.Parse(item.tbCpp.Text, NumberStyles.Number, CultureInfo.InvariantCulture)
                });
            }

            var ranges = new List<(DateTime fromdate, DateTime todate)>();
            foreach (var range in lbDateRanges.GetItems().OfType<DateRangeItem>())
            {
                // A range with both ends empty counts as unused and is skipped.
                if (range.FromDate == null && range.ToDate == null)
                    continue;
                // A missing end, or a start later than the end, aborts the save before any write.
                if (range.FromDate == null || range.ToDate == null || range.FromDate > range.ToDate)
                {
                    MessageBox.Show("Invalid date range of the price list", "CPP values", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ranges.Add((range.FromDate.Value, range.ToDate.Value));
            }

            try
            {
                // The values are replaced rather than merged: all stored rows of the price list
                // are deleted first, then each filled row is inserted in its own call.
                await _cppValuesController.DeleteCPPValuesByPlid(Plid);
                foreach (var row in rows)
                    await _cppValuesController.CreateCPPValues(row);
                // The periods are replaced the same way, after the values.
                await _cppValuesController.DeletePricelistPeriodsByPlid(Plid);
                foreach (var (fromdate, todate) in ranges)
                    await _cppValuesController.CreatePricelistPeriod(Plid, fromdate, todate);
                // Set only after every write has succeeded; on an exception the window stays open
                // and the error is shown.
                IsSaved = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error while saving CPP values\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
