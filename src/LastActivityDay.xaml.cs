/*
 * Edits the last activity day of each active channel for a chosen month and year. The caller must
 * await Initialize after constructing the window. Initialize loads the channels, sets the month
 * and year to today's values, and then loads that month's saved records into the list control. The
 * list control tracks edits against the loaded records, and Save sends only the differences to the
 * controller. Changing the month or year with unsaved edits asks the user to save, discard or
 * stay.
 */
using CampaignEditor.Controllers;
using Database.DTOs.ChannelDTO;
using Database.Entities;
using Database.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor
{
    /// <summary>
    /// Interaction logic for LastActivityDay.xaml
    /// </summary>
    public partial class LastActivityDay : Window
    {
        public int Month { get; set; }

        public int Year { get; set; }

        /// <summary>
        /// Set to the third-from-last day of the selected month whenever the month or year changes.
        /// It is passed to the list control as its default date.
        /// </summary>
        DateTime defaultLastDate;

        LastActivityDayController _lastActivityDayController;
        ChannelController _channelControler;

        /// <summary>
        /// Index 1 is the middle of the three years, which is the current year. The field keeps the
        /// last accepted index so that a cancelled year change can be undone.
        /// </summary>
        int yearIndexSelected = 1;

        Dictionary<int, string> _allChannels;

        public LastActivityDay(ILastActivityDayRepository lastActivityDayRepository, IChannelRepository channelRepository)
        {
            InitializeComponent();
            this.DataContext = this;

            _channelControler = new ChannelController(channelRepository);
            _lastActivityDayController = new LastActivityDayController(lastActivityDayRepository);
        }


        public async Task Initialize()
        {
            List<ChannelDTO> allActiveChannels= (await _channelControler.GetAllActiveChannels()).OrderBy(c => c.chname).ToList();

            // ToDictionary throws if two active channels share a chrdsid.
            _allChannels = allActiveChannels.ToDictionary( c => c.chrdsid, c => c.chname);
            lvChannels.ItemsSource = allActiveChannels;


            // PopulateFields must run before DateChanged, because DateChanged reads Year and
            // Month.
            PopulateFields();

            await DateChanged();

        }

        async Task DateChanged()
        {
            SetDefaultLabelDate();

            var lastActivityDays = await _lastActivityDayController.GetMonthLastActivityDays(Year, Month);

            foreach (var lad in lastActivityDays)
            {
                // A saved record whose channel is no longer active shows its channel id.
                lad.chname = _allChannels.GetValueOrDefault(lad.chrdsid, lad.chrdsid.ToString());
            }


            listItems.Initialize(lastActivityDays, defaultLastDate);

        }


        void PopulateFields()
        {
            DateTime now = DateTime.Now;
            // Month is 1-based, but the combo box index is 0-based.
            int currentMonthIndex = now.Month - 1;
            int currentYear = now.Year;
            Year = currentYear;
            Month = currentMonthIndex + 1;


            cbMonth.SelectedIndex = currentMonthIndex;

            cbYear.Items.Add(currentYear - 1);
            cbYear.Items.Add(currentYear);
            cbYear.Items.Add(currentYear + 1);

            cbYear.SelectedIndex = yearIndexSelected = 1 ;

        }

        void SetDefaultLabelDate()
        {

            int daysInMonth = DateTime.DaysInMonth(Year, Month);



            // For example, February 2024 has 29 days, so the default date is 27.02.2024.
            defaultLastDate = new DateTime(Year, Month, daysInMonth - 2);
            lblLastDay.Text = defaultLastDate.ToString("dd.MM.yyyy");

            dpLastDate.DisplayDateStart = new DateTime(Year, Month, 1);
            // This works out to the last day of the month, so the picker covers the whole month.
            dpLastDate.DisplayDateEnd = new DateTime(Year, Month, daysInMonth - 2 + 2);
            dpLastDate.SelectedDate = defaultLastDate;
        }

        private async void cbMonth_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            if (listItems.IsModified())
            {

               // Yes saves and then loads the new month; No drops the edits; Cancel, or a save
               // that fails, keeps the current month.
               var result = MessageBox.Show("You have unsaved changes. Do you want to save your current data?", "Warning", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes && !await Save())
                {
                    result = MessageBoxResult.Cancel;
                }
                if(result == MessageBoxResult.Cancel)
                {
                    // The handler is detached while the old index is restored, so the reset does
                    // not run this handler again and show the prompt a second time. Month still
                    // holds the previous month at this point.
                    cbMonth.SelectionChanged -= cbMonth_SelectionChanged;
                    cbMonth.SelectedIndex = Month - 1;
                    cbMonth.SelectionChanged += cbMonth_SelectionChanged;
  
                    return;
                }
            }



            // When there were no edits, or the user chose Yes and the save succeeded, or chose No,
            // the new month is loaded and any unsaved edits are dropped.
            Month = cbMonth.SelectedIndex + 1;
            await DateChanged();
        }

        private async void cbYear_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            if (listItems.IsModified())
            {
                var result = MessageBox.Show("You have unsaved changes. Do you want to save your current data?", "Warning", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes && !await Save())
                {
                    result = MessageBoxResult.Cancel;
                }
                if (result == MessageBoxResult.Cancel)
                {
                    cbYear.SelectionChanged -= cbYear_SelectionChanged;
                    cbYear.SelectedIndex = yearIndexSelected;
                    cbYear.SelectionChanged += cbYear_SelectionChanged;

                    return;
                }
            }

            // SelectedValue is the boxed int that PopulateFields added, so the cast always
            // matches.
            Year = (int)cbYear!.SelectedValue;
            yearIndexSelected = cbYear.SelectedIndex;

            await DateChanged();
        }

        private void btnAddDates_Click(object sender, RoutedEventArgs e)
        {
            if (!dpLastDate.SelectedDate.HasValue)
            {
                MessageBox.Show("Select Last Activity Day!");
                return;
            }

            DateTime selectedDate = dpLastDate.SelectedDate.Value;

            List<LastActivityDayEntity> lastActivityDays = new List<LastActivityDayEntity>();

            // Each selected channel gets one entity, and all of them use the same date. If no
            // channels are selected, an empty list is passed.
            foreach (ChannelDTO selectedChannel in lvChannels.SelectedItems)
            {
                lastActivityDays.Add(new LastActivityDayEntity
                {
                    chrdsid = selectedChannel.chrdsid,
                    date = selectedDate,
                    chname = selectedChannel.chname.Trim(),
                });
            }

            listItems.AddEntities(lastActivityDays);

        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {

            var saved = await Save();

            if (saved)
            {
                // The stored month becomes the list's new baseline, so a second save creates nothing twice.
                await DateChanged();
                MessageBox.Show("Changes saved successfully!", "Seccess", MessageBoxButton.OK);
            }
        }

        private async Task<bool> Save()
        {

            // The tuple is returned in the order create, delete, update. The calls below run in
            // the order create, update, delete.
            var (toCreate, toDelete, toUpdate) = listItems.GetDifference();

            // If any call throws, the calls made before it stay applied. The method then returns
            // false, so the caller keeps the current month and skips reloading it.
            try
            {
                foreach (var newEntity in toCreate)
                {
                    await _lastActivityDayController.CreateLastActivityDay(newEntity);
                }

                foreach (var updatedEntity in toUpdate)
                {
                    await _lastActivityDayController.UpdateLastActivityDay(updatedEntity);
                }

                foreach (var deletedEntity in toDelete)
                {
                    // Records are deleted by the chrdsid of the entity.
                    await _lastActivityDayController.DeleteLastActivityDayByChrdsid(deletedEntity);
                }

            }
            catch(Exception)
            {
                MessageBox.Show("Error while trying to update database!\n", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                return false;
            }

            return true;

        }
    }



}
