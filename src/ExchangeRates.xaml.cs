/*
 * A WPF window for editing EUR exchange rates by start date. Loading fetches every stored rate,
 * keeps a snapshot keyed by date and normalised currency code, and shows one row per distinct date
 * with its EUR value; the list's last entry is the add control and is always moved back to the
 * end. Saving validates the rows into a fresh EUR-only dictionary and compares it with the
 * snapshot: changed values are updated, new keys are created and vanished EUR keys are deleted.
 * Initialize must run before any load, because loading takes the list's current last entry as the
 * add control.
 */
using CampaignEditor.Controllers;
using CampaignEditor.UserControls;
using Database.Repositories;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Database.DTOs.ExchangeRateDTO;

namespace CampaignEditor
{
    public partial class ExchangeRates : Window
    {
        private readonly ExchangeRateController _exchangeRateController;
        /// <summary>
        /// The snapshot taken at load; codes are trimmed and upper-cased, so " eur" and "EUR" are
        /// the same key, and ToDictionary throws if two stored rates share a date and normalised
        /// code.
        /// </summary>
        private Dictionary<(DateOnly FromDate, string CurrencyCode), decimal> _initialRates = new();

        public ExchangeRates(IExchangeRateRepository exchangeRateRepository)
        {
            InitializeComponent();
            _exchangeRateController = new ExchangeRateController(exchangeRateRepository);
        }

        public async Task Initialize()
        {
            // Handlers are attached here so the add control exists as the last list entry before
            // LoadExchangeRates reads Items[Count - 1]; on an empty list that index would be -1
            // and throw.
            lbExchangeRates.Initialize(CreateExchangeRateItem());
            lbExchangeRates.BtnAddClicked += LbExchangeRates_BtnAddClicked;
            await LoadExchangeRates();
        }

        private ExchangeRateItem CreateExchangeRateItem(DateTime? fromDate = null, decimal? eurValue = null)
        {
            var item = new ExchangeRateItem();
            item.DeleteClicked += Item_DeleteClicked;
            item.DateChanged += Item_DateChanged;
            item.Initialize(fromDate, eurValue);
            return item;
        }

        private async Task LoadExchangeRates()
        {
            var exchangeRates = (await _exchangeRateController.GetAllExchangeRates()).ToList();
            // Every currency is kept in the snapshot, but only EUR keys are compared and deleted
            // when saving.
            _initialRates = exchangeRates.ToDictionary(
                rate => (rate.fromDate, rate.currencyCode.Trim().ToUpperInvariant()),
                rate => rate.rate);

            var addItem = lbExchangeRates.Items[lbExchangeRates.Items.Count - 1];
            lbExchangeRates.Items.Clear();

            // One row per date, in ascending order. For a date holding USD 1.1 and EUR 117.2 the
            // row shows 117.2; a date with only non-EUR rates gets a row with a null EUR value.
            var groupedRates = exchangeRates
                .GroupBy(rate => rate.fromDate)
                .OrderBy(group => group.Key)
                .Select(group => new
                {
                    FromDate = group.Key,
                    eurValue = group.FirstOrDefault(rate => rate.currencyCode.Trim().ToUpperInvariant() == "EUR")?.rate
                })
                .ToList();

            foreach (var row in groupedRates)
            {
                lbExchangeRates.Items.Add(CreateExchangeRateItem(row.FromDate.ToDateTime(TimeOnly.MinValue), row.eurValue));
            }

            // With nothing stored, one blank row is shown so there is always a row to fill in.
            if (groupedRates.Count == 0)
            {
                lbExchangeRates.Items.Add(CreateExchangeRateItem());
            }

            lbExchangeRates.Items.Add(addItem);
            SortRows();
        }

        private void LbExchangeRates_BtnAddClicked(object? sender, EventArgs e)
        {
            // The new row is expected just before the add control, at Count - 2. With fewer than
            // two entries, nothing besides the add control exists to hook up.
            if (lbExchangeRates.Items.Count < 2)
            {
                return;
            }

            var addedItem = lbExchangeRates.Items[lbExchangeRates.Items.Count - 2] as ExchangeRateItem;
            if (addedItem != null)
            {
                addedItem.DeleteClicked += Item_DeleteClicked;
                addedItem.DateChanged += Item_DateChanged;
            }

            SortRows();
        }

        private void Item_DeleteClicked(object? sender, EventArgs e)
        {
            if (sender is not ExchangeRateItem item) return;

            item.DeleteClicked -= Item_DeleteClicked;
            item.DateChanged -= Item_DateChanged;
            lbExchangeRates.Items.Remove(item);

            // When only the add control remains, a blank row is put first so at least one editable
            // row stays.
            if (lbExchangeRates.Items.Count == 1)
            {
                lbExchangeRates.Items.Insert(0, CreateExchangeRateItem());
            }

            lbExchangeRates.ResizeItems(lbExchangeRates.Items);
        }

        private void Item_DateChanged(object? sender, EventArgs e)
        {
            SortRows();
        }

        private void SortRows()
        {
            if (lbExchangeRates.Items.Count == 0)
            {
                return;
            }

            var addItem = lbExchangeRates.Items[lbExchangeRates.Items.Count - 1];
            // Take drops the add control before sorting. Rows without a date use MaxValue, so they
            // sink to the end. OrderBy is stable, so rows with the same date keep their current
            // order.
            var items = lbExchangeRates.Items
                .Cast<object>()
                .Take(lbExchangeRates.Items.Count - 1)
                .OfType<ExchangeRateItem>()
                .OrderBy(item => item.FromDate ?? DateTime.MaxValue)
                .ToList();

            lbExchangeRates.Items.Clear();
            foreach (var item in items)
            {
                lbExchangeRates.Items.Add(item);
            }
            lbExchangeRates.Items.Add(addItem);
            lbExchangeRates.ResizeItems(lbExchangeRates.Items);
        }

        /// <summary>
        /// Rows with a blank EUR text are skipped, which makes them deletions on save. The first
        /// invalid row shows a warning and returns false, discarding any partly filled dictionary.
        /// </summary>
        private bool TryCollectRates(out Dictionary<(DateOnly FromDate, string CurrencyCode), decimal> currentRates)
        {
            currentRates = new Dictionary<(DateOnly FromDate, string CurrencyCode), decimal>();
            var seenDates = new HashSet<DateOnly>();

            foreach (ExchangeRateItem item in lbExchangeRates.GetItems().OfType<ExchangeRateItem>())
            {
                var hasEurValue = !string.IsNullOrWhiteSpace(item.EurText);

                if (!hasEurValue)
                {
                    continue;
                }

                if (item.FromDate == null)
                {
                    MessageBox.Show("Select a date for every populated row.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                var fromDate = DateOnly.FromDateTime(item.FromDate.Value.Date);
                // Dates are compared by day only, so two rows on the same calendar day clash even
                // if their times differ.
                if (!seenDates.Add(fromDate))
                {
                    MessageBox.Show($"There is more than one row for {item.FromDate.Value:dd.MM.yyyy}.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                if (hasEurValue)
                {
                    if (!TryParseRate(item.EurText, out var eurRate))
                    {
                        MessageBox.Show($"EUR value is invalid for {item.FromDate.Value:dd.MM.yyyy}.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }

                    currentRates[(fromDate, "EUR")] = eurRate;
                }
            }

            return true;
        }

        private bool TryParseRate(string? value, out decimal rate)
        {
            // Invariant culture means the decimal mark is '.'; with NumberStyles.Number a ',' is
            // read as a group separator, not a decimal comma.
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out rate);
        }

        private async Task SaveChanges(Dictionary<(DateOnly FromDate, string CurrencyCode), decimal> currentRates)
        {
            foreach (var row in currentRates)
            {
                var rate = new ExchangeRateDTO(
                    row.Key.FromDate,
                    row.Key.CurrencyCode,
                    row.Value);

                // Decimal equality ignores scale, so an edit from 117.20 to 117.2 sends no update.
                if (_initialRates.TryGetValue(row.Key, out var initialValue))
                {
                    if (initialValue != row.Value)
                    {
                        await _exchangeRateController.UpdateExchangeRate(rate);
                    }
                }
                else
                {
                    await _exchangeRateController.CreateExchangeRate(rate);
                }
            }

            // Any initial EUR key not rebuilt from the rows is deleted; this covers removed rows,
            // blanked rows and rows whose date was moved, which delete the old date and create the
            // new one.
            foreach (var initialRow in _initialRates)
            {
                // Non-EUR snapshot keys are never in currentRates, so this check keeps them from
                // being deleted.
                if (initialRow.Key.CurrencyCode == "EUR" && !currentRates.ContainsKey(initialRow.Key))
                {
                    await _exchangeRateController.DeleteExchangeRate(initialRow.Key.FromDate, initialRow.Key.CurrencyCode);
                }
            }
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs before the buttons are disabled, so a rejected save leaves the
            // window as it was.
            if (!TryCollectRates(out var currentRates))
            {
                return;
            }

            // Both buttons stay disabled until every awaited call finishes, so a second click
            // cannot start an overlapping save or close.
            btnSave.IsEnabled = false;
            btnCancel.IsEnabled = false;

            try
            {
                // The calls run in sequence. An exception stops at the failing call, leaves
                // earlier writes in place and keeps the window open.
                await SaveChanges(currentRates);
                // Reloading rebuilds the snapshot and rows from the stored data before the window
                // closes.
                await LoadExchangeRates();
                MessageBox.Show("Exchange rates saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error while saving exchange rates.\n" + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSave.IsEnabled = true;
                btnCancel.IsEnabled = true;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
