using CampaignEditor.Helpers;
using Database.DTOs.CampaignDTO;
using Database.DTOs.ChannelDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.GoalsDTO;
using Database.DTOs.SpotDTO;
using Database.Entities;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;

namespace CampaignEditor.AutoPoke
{
    public partial class AutoPoke : Window
    {
        private MediaPlanForecastData? _forecastData;
        private ObservableRangeCollection<MediaPlanTuple> mediaPlanTuples;
        private MediaPlanConverter mpConverter;

        private DateTime campaignStartDate;
        private DateTime campaignEndDate;
        private DateTime editableDate;

        public event EventHandler<PokeTermsAcquiredEventArgs> PokeTermsAcquiredEvent;

        /// <summary>
        /// We don't want to allow window to close after first opening because then we cant initialize the window
        /// with essential data. By setting this bool and overriding OnClosing event we achieve custom closure.
        /// </summary>
        public bool shouldWindowClose = false;

        public AutoPoke()
        {
            InitializeComponent();
        }

        public void Initialize(MediaPlanForecastData forecastData, ObservableRangeCollection<MediaPlanTuple> mediaPlanTuples, MediaPlanConverter mpConverter)
        {
            _forecastData = forecastData;
            this.mediaPlanTuples = mediaPlanTuples;
            this.mpConverter = mpConverter;

            SetDates();
            SetGoals();
            SetChannels();
            SetSpots();
            SetDayParts();
        }

        #region Dates
        /// <summary>
        /// Sets date pickers based on Campaign start and end date
        /// </summary>
        private void SetDates()
        {
            if (_forecastData == null)
            {
                return;
            }

            campaignStartDate = TimeFormat.YMDStringToDateTime(_forecastData.Campaign.cmpsdate);
            campaignEndDate = TimeFormat.YMDStringToDateTime(_forecastData.Campaign.cmpedate);
            // Today and earlier days are not editable, so poking can start tomorrow at the
            // earliest.
            editableDate = DateTime.Today.AddDays(1); // earliest date that we can change

            dpDateStart.DisplayDateStart = campaignStartDate;
            dpDateStart.DisplayDateEnd = campaignEndDate;

            dpDateEnd.DisplayDateStart = campaignStartDate;
            dpDateEnd.DisplayDateEnd = campaignEndDate;

            // block selecting dates that are not changeable
            if (campaignStartDate < editableDate)
            {
                // The blackout covers from the campaign start up to the day before the first
                // editable day. If the campaign ends earlier than that, it covers the whole
                // campaign.
                DateTime editableDateRangeMaxValue = editableDate <= campaignEndDate ? editableDate.AddDays(-1) : campaignEndDate;
                dpDateStart.BlackoutDates.Add(new CalendarDateRange(campaignStartDate, editableDateRangeMaxValue));
                dpDateEnd.BlackoutDates.Add(new CalendarDateRange(campaignStartDate, editableDateRangeMaxValue));
            }

            ResetDates();
        }

        private void ResetDates()
        {
            // When the campaign ends before the first editable day, the pickers keep their
            // previous selection, or none.
            if (campaignEndDate < editableDate)
            {
                // none of the dates are changeable, dates can not be selected at all
                return;
            }

            // select the first changeable date
            DateTime selectedDate = campaignStartDate;
            // This advances to the first editable day. For example, a campaign that started 3 days
            // before tomorrow moves forward 3 days. A campaign that starts later than that stays
            // on its own start date.
            while (selectedDate < editableDate)
            {
                selectedDate = selectedDate.AddDays(1);
            }

            dpDateStart.SelectedDate = selectedDate;
            dpDateEnd.SelectedDate = campaignEndDate;
        }

        private void btnResetDates_Click(object sender, RoutedEventArgs e)
        {
            ResetDates();
        }
        #endregion Dates

        #region Goals
        /// <summary>
        /// Sets goals textboxes values based on _forecastData goals
        /// </summary>
        private void SetGoals()
        {
            if (_forecastData == null)
            {
                return;
            }
            // ResetGoals dereferences _forecastData, so it must run only after this null check.
            ResetGoals();
        }

        private void ResetGoals()
        {
            tbGoalsGRP.Text = _forecastData.Goals.grp.ToString();
            tbGoalsINS.Text = _forecastData.Goals.ins.ToString();
            tbGoalsBUD.Text = _forecastData.Goals.budget.ToString();

            // By default only the GRP goal is active. INS and budget are filled in but disabled.
            chbGoalsGRP.IsChecked = true;
            chbGoalsINS.IsChecked = false;
            chbGoalsBUD.IsChecked = false;
        }

        private void btnResetGoals_Click(object sender, RoutedEventArgs e)
        {
            ResetGoals();
        }
        #endregion Goals

        #region SetListViews
        /// <summary>
        /// Sets Channels Constraints based on forecast data
        /// </summary>
        private void SetChannels()
        {
            // The channels keep the database order. CheckSelectedChannels relies on list index i
            // matching _forecastData.Channels[i].
            SetListView(lvChannels, _forecastData.Channels, defaultGoal: ListViewPercentItems.ConstraintGoals.BUD); // order from the database
        }

        public void CheckSelectedChannels(IList<ChannelDTO>? selectedChannels)
        {
            if (selectedChannels == null)
            {
                return;
            }

            // All channels are unchecked first, so only the passed channels end up checked.
            // Channels that are not found stay unchecked.
            lvChannels.CheckAll(false);
            foreach (ChannelDTO selectedChannelDto in selectedChannels)
            {
                for (int i = 0; i < _forecastData.Channels.Count; i++)
                {
                    if(selectedChannelDto.chid == _forecastData.Channels[i].chid)
                    {
                        lvChannels.CheckByIndex(i, true);
                    }
                }
            }
        }
        /// <summary>
        /// Sets Spots constraints based on forecast data
        /// </summary>
        private void SetSpots()
        {
            SetListView(lvSpots, _forecastData.Spots);
        }
        /// <summary>
        /// Sets DayParts constraints based on forecast data
        /// </summary>
        private void SetDayParts()
        {
            // Day parts are listed from the dictionary keys, so their order follows the
            // dictionary's enumeration order.
            SetListView(lvDayParts, _forecastData.DayPartsDict.Keys);
        }

        /// <summary>
        /// Adds items to the widget and sets custom columns
        /// </summary>
        /// <param name="listView"></param>
        /// <param name="objectsToAdd">Collection of items to add</param>
        private void SetListView(ListViewPercentItems listView, IEnumerable<object> objectsToAdd, ListViewPercentItems.ConstraintGoals defaultGoal = ListViewPercentItems.ConstraintGoals.GRP)
        {
            if (listView == null)
            {
                return;
            }

            listView.Initialize(objectsToAdd, defaultGoal);
        }
        #endregion SetListViews

        #region HandleChanges
        public void UpdateProperty(MediaPlanForecastData forecastData, string propertyname)
        {
            // The stored forecast data is always replaced, even for an unknown property name,
            // which refreshes nothing.
            _forecastData = forecastData;
            // update only the changed property
            switch (propertyname)
            {
                case "dates":
                    SetDates();
                    break;
                case "goals":
                    SetGoals();
                    break;
                case "channels":
                    SetChannels();
                    break;
                case "spots":
                    SetSpots();
                    break;
                case "dayparts":
                    SetDayParts();
                    break;
                default:
                    break;
            }
        }
        #endregion HandleChanges

        #region Poke!
        private async void btnCompute_Click(object sender, RoutedEventArgs e)
        {
            // when clicking on compute, calculation window is shown
            bool shouldClose = false;
            CalculatingWindow calculationWindow = new CalculatingWindow("Calculation in progress...");
            calculationWindow.Show();
            try
            {
                this.gridMain.Opacity = 0.2;
                Mouse.OverrideCursor = Cursors.Wait;
                // This short await yields to the dispatcher so the calculating window, the dimmed
                // grid and the wait cursor are drawn before Poke runs synchronously on the UI
                // thread.
                await Task.Delay(5);
                // Exceptions from Poke, such as "No spots selected!" or "no suitable terms", land
                // in the catch below. shouldClose then stays false and the window stays open.
                shouldClose = Poke();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                calculationWindow.Close();
                this.gridMain.Opacity = 1;
                Mouse.OverrideCursor = null;
                this.btnCompute.IsEnabled = true;
            }

            if (shouldClose)
            {
                // Hide, not Close, because OnClosing keeps this window alive so it can be shown
                // again.
                this.Hide();
            }
        }

        /// <summary>
        /// Main function that is responsible to by invoked when button btnCompute is clicked.
        /// Pokes the mediaplans with given constraint.
        /// </summary>
        /// <returns>Poke successful?</returns>
        private bool Poke()
        {
            // Create PokeConfiguration class that holds data required for
            // poking, based on constraints that user set, this function will also check if dates, channels, spots and dayparts are set
            PokeConfiguration pokeConfiguration;
            try
            {
                pokeConfiguration = SetPokeConfiguration();
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            IEnumerable<MediaPlanTuple> mediaPlanTuplesFiltered = FilterMediaPlansByPokeConfiguration(pokeConfiguration);
            // The spot list is taken from the configuration's keys. The same list is passed to
            // every term, so all terms get entries for the same spots.
            List<SpotDTO> spots = pokeConfiguration.spotCoefs.Select(s => s.Key).ToList();
            if (spots.Count() == 0)
            {
                throw new Exception("No spots selected!");
            }

            // Terms are built only from tuples that passed the channel and day part filters, and
            // only for days inside the chosen date range. An empty list means nothing can be
            // poked, so it is reported as an error rather than handed to the solver.
            List<PokeTerm> pokeTerms = TransformTuplesToPokeTerms(mediaPlanTuplesFiltered, pokeConfiguration, spots).ToList();
            if(pokeTerms.Count() == 0)
            {
                throw new Exception("There are no terms that are suitable for this configuration!");
            }
            // The solver receives the terms sorted by ascending cpspp, the price per second scaled
            // to an integer, so the cheaper terms come first.
            IterativePokeSolver ips = new IterativePokeSolver(pokeTerms.OrderBy(pt => pt.cpspp).ToList(), pokeConfiguration);
            IEnumerable<PokeTerm>? retval = ips.Solve();
            // A null result from Solve means no solution. The event is raised only on success, and
            // the return value tells btnCompute_Click whether to hide the window.
            if (retval != null)
            {
                PokeTermsAcquiredEvent?.Invoke(this, new PokeTermsAcquiredEventArgs(retval));
                return true;
            }
            else
            {
                return false;
            }
        }

        #region SetPokeConfig

        // Pokes user constraints and create PokeConfiguration with given constraints
        private PokeConfiguration SetPokeConfiguration()
        {
            PokeConfiguration pokeConfiguration = new PokeConfiguration();

            // set poking configuration:
            if (chbIgnoreTermsWithSpots.IsChecked.GetValueOrDefault())
            {
                pokeConfiguration.ignoreTermsWithSpots = true;
            }
            else
            {
                pokeConfiguration.ignoreTermsWithSpots = false;
            }

            // Order matters here. Channels and dates must be set before goals, because the by-day
            // insertion goal uses channelCoefs.Count() and Duration. Each step throws on invalid
            // input, and the exception aborts Poke with a message.
            SetPokeConfigurationChannels(pokeConfiguration);
            SetPokeConfigurationDays(pokeConfiguration);
            SetPokeConfigurationGoals(pokeConfiguration);
            SetPokeConfigurationSpots(pokeConfiguration);
            SetPokeConfigurationDayParts(pokeConfiguration);
            SetPokeConfigurationMinAmrp(pokeConfiguration);
            SetPokeConfigurationMaxSpots(pokeConfiguration);
            SetPokeConfigurationAdditionalInfo(pokeConfiguration);

            return pokeConfiguration;
        }

        // Sets PokeConfiguartion constraints based on user set goals (only the must haves, other can be "whatever at the end")
        private void SetPokeConfigurationGoals(PokeConfiguration pokeConfiguration)
        {
            // Set grp goal
            if (chbGoalsGRP.IsChecked.GetValueOrDefault() &&
                int.TryParse(tbGoalsGRP.Text, out int grpGoalValue) && grpGoalValue > 0)
            {
                pokeConfiguration.ConstraintValues[PokeConfiguration.CoefsGoals.GRP]
                    = Tuple.Create(true, grpGoalValue);
            }
            if (chbGoalsINS.IsChecked.GetValueOrDefault() &&
                int.TryParse(tbGoalsINS.Text, out int insGoalValue) && insGoalValue > 0)
            {
                // With "By day", the typed value is a per-channel, per-day count and is scaled to
                // a total. For example, 2 insertions with 3 channels and Duration 7 gives 2 * 3 *
                // 7 = 42.
                pokeConfiguration.insByDay = rbInsByDay.IsChecked.GetValueOrDefault();
                int computedInsGoalValue = pokeConfiguration.insByDay ? insGoalValue * pokeConfiguration.channelCoefs.Count() * pokeConfiguration.Duration : insGoalValue;
                pokeConfiguration.ConstraintValues[PokeConfiguration.CoefsGoals.INS]
                    = Tuple.Create(true, computedInsGoalValue);
            }
            if (chbGoalsBUD.IsChecked.GetValueOrDefault() &&
                int.TryParse(tbGoalsBUD.Text, out int budGoalValue) && budGoalValue > 0)
            {
                pokeConfiguration.ConstraintValues[PokeConfiguration.CoefsGoals.BUD]
                    = Tuple.Create(true, budGoalValue);
            }
        }

        /// <summary>
        /// Set pokeConfiguration channelCoefs property based on user selected channel coefs from ListView in AutoPoke window
        /// </summary>
        /// <param name="pokeConfiguration"></param>
        private void SetPokeConfigurationChannels(PokeConfiguration pokeConfiguration)
        {
            pokeConfiguration.channelCoefs = lvChannels.GetCheckedObjectCoefs().ToDictionary(
                kvp => (ChannelDTO)kvp.Key,
                kvp => kvp.Value);

            if(pokeConfiguration.channelCoefs.Count() == 0)
            {
                throw new Exception("Select at least one channel!");
            }   

            var channelCoefGoal = lvChannels.UseCoefs();

            // The offset returned by UseCoefs is added to CoefsGoals.GRP. That maps the list's
            // chosen goal onto the CoefsGoals values counted from GRP.
            pokeConfiguration.ChannelCoefs = Tuple.Create(channelCoefGoal.Item1, PokeConfiguration.CoefsGoals.GRP + channelCoefGoal.Item2);
        }

        /// <summary>
        /// Set pokeConfiguration spotCoefs property based on user selected spot coefs from ListView in AutoPoke window
        /// </summary>
        /// <param name="pokeConfiguration"></param>
        private void SetPokeConfigurationSpots(PokeConfiguration pokeConfiguration)
        {
            pokeConfiguration.spotCoefs = lvSpots.GetCheckedObjectCoefs().ToDictionary(
                kvp => (SpotDTO)kvp.Key,
                kvp => kvp.Value);

            if (pokeConfiguration.spotCoefs.Count() == 0)
            {
                throw new Exception("Select at least one spot!");
            }

            var spotCoefGoal = lvSpots.UseCoefs();

            pokeConfiguration.SpotCoefs = Tuple.Create(spotCoefGoal.Item1, PokeConfiguration.CoefsGoals.GRP + spotCoefGoal.Item2);
        }

        /// <summary>
        /// Set pokeConfiguration dayPartCoefs property based on user selected dayPart coefs from ListView in AutoPoke window
        /// </summary>
        /// <param name="pokeConfiguration"></param>
        private void SetPokeConfigurationDayParts(PokeConfiguration pokeConfiguration)
        {
            pokeConfiguration.dayPartCoefs = lvDayParts.GetCheckedObjectCoefs().ToDictionary(
                kvp => (DayPartDTO)kvp.Key,
                kvp => kvp.Value);

            if (pokeConfiguration.dayPartCoefs.Count() == 0)
            {
                throw new Exception("Select at least one day part!");
            }

            var dpCoefGoal = lvDayParts.UseCoefs();

            pokeConfiguration.DayPartCoefs = Tuple.Create(dpCoefGoal.Item1, PokeConfiguration.CoefsGoals.GRP + dpCoefGoal.Item2);
        }

        /// <summary>
        /// Set pokeConfiguration startDate and endDate property based on user selected DatePicker values in AutoPoke window
        /// </summary>
        /// <param name="pokeConfiguration"></param>
        private void SetPokeConfigurationDays(PokeConfiguration pokeConfiguration)
        {
            if(dpDateStart.SelectedDate == null || dpDateEnd.SelectedDate == null)
            {
                throw new Exception("Dates not selected!");
            }

            pokeConfiguration.startDate = DateOnly.FromDateTime(dpDateStart.SelectedDate.Value);
            pokeConfiguration.endDate = DateOnly.FromDateTime(dpDateEnd.SelectedDate.Value);

            // The range is inclusive, so start equal to end (one day) is valid. Only an end date
            // before the start date is rejected.
            if(pokeConfiguration.endDate.DayNumber - pokeConfiguration.startDate.DayNumber < 0)
            {
                throw new Exception("Select valid date values!");
            }
        }

        /// <summary>
        /// Sets pokeConfiguration's minAmr property based on user input - tbMinAmr1
        /// Lowest value of Amrp1 is calculated
        /// </summary>
        /// <param name="pokeConfiguration"></param>
        /// <exception cref="Exception"></exception>
        private void SetPokeConfigurationMinAmrp(PokeConfiguration pokeConfiguration)
        {
            // The minimum AMR accepts any non-negative decimal. Zero means no term is raised.
            if (decimal.TryParse(tbMinAmr1.Text, out decimal result) && result >= 0)
            {
                pokeConfiguration.minAmr = result;
            }
            else
            {
                throw new Exception("Select valid min amrp value values!");
            }
        }
        /// <summary>
        /// Sets pokeConfiguration's maxSpots property based on user input - tbMaxSpots
        /// </summary>
        /// <param name="pokeConfiguration"></param>
        /// <exception cref="Exception"></exception>
        private void SetPokeConfigurationMaxSpots(PokeConfiguration pokeConfiguration)
        {
            // Only 0 to 3 spots per term are accepted. Any other value, or non-numeric text,
            // throws instead of being clamped.
            if (int.TryParse(tbMaxSpots.Text, out int result) && 0 <= result && result <= 3)
            {
                pokeConfiguration.maxSpots = result;
            }
            else
            {
                throw new Exception("Select valid value for max spots in term (0 - 3)!");
            }
        }

        /// <summary>
        /// Sets proportionStrictness and programDiversification additional poking info
        /// </summary>
        /// <param name="pokeConfiguration"></param>
        /// <exception cref="Exception"></exception>
        private void SetPokeConfigurationAdditionalInfo(PokeConfiguration pokeConfiguration)
        {
            // Unlike the other inputs, text that does not parse is ignored and leaves the
            // configuration's own value in place. Parsed values are clamped to 0 to 10, so 15
            // becomes 10.
            if (int.TryParse(tbProportionStrictness.Text, out int numberStrictness))
            {
                int boundedNumberStrictness = Math.Clamp(numberStrictness, 0, 10);
                pokeConfiguration.proportionStrictness = boundedNumberStrictness;
            }
            if(int.TryParse(tbProgramDiversification.Text, out int numberProgDivers))
            {
                int boundedNumberProgDivers = Math.Clamp(numberProgDivers, 0, 10);
                pokeConfiguration.programDiversification = boundedNumberProgDivers;
            }
        }

        #endregion SetPokeConfig

        /// <summary>
        /// Filters media plan so only media plans with given channels and dayparts are returned
        /// </summary>
        /// <param name="pokeConfiguration"></param>
        /// <returns>Filtered media plans</returns>
        private IEnumerable<MediaPlanTuple> FilterMediaPlansByPokeConfiguration(PokeConfiguration pokeConfiguration)
        {
            IEnumerable<ChannelDTO> channels = pokeConfiguration.channelCoefs.Keys;
            IEnumerable<DayPartDTO> dayParts = pokeConfiguration.dayPartCoefs.Keys;

            var filteredMediaPlans = FilterMediaPlansByChannels(mediaPlanTuples, channels);
            return FilterMediaPlansByDayParts(filteredMediaPlans, dayParts);
        }

        /// <summary>
        /// Filters mediaPlanTuples collection by channel property
        /// </summary>
        /// <param name="mediaPlanTuples">Collection of mediaPlanTuples for filtering</param>
        /// <param name="channels">Channels to filter mediaPlanTuples by</param>
        /// <returns>Filtered mediaPlanTuples with media plans where channel matches channels from lvChannelse</returns>
        private IEnumerable<MediaPlanTuple> FilterMediaPlansByChannels(IEnumerable<MediaPlanTuple> mediaPlanTuples, IEnumerable<ChannelDTO> channels)
        {
            // When every channel is selected, the input is returned unfiltered.
            if(channels.Count() == _forecastData.Channels.Count())
            {
                // user selected all values, no point in filtering everything out
                return mediaPlanTuples;
            }
            return mediaPlanTuples.Where(
                mpt => channels.Select(c => c.chid
                ).Contains(mpt.MediaPlan.chid));
        }

        /// <summary>
        /// Filters mediaPlanTuples collection by day part property
        /// </summary>
        /// <param name="mediaPlanTuples">Collection of mediaPlanTuples for filtering</param>
        /// <param name="dayParts">Day parts to filter mediaPlanTuples by</param>
        /// <returns>Filtered mediaPlanTuples with media plans where day part matches day parts from lvDayParts</returns>
        private IEnumerable<MediaPlanTuple> FilterMediaPlansByDayParts(IEnumerable<MediaPlanTuple> mediaPlanTuples, IEnumerable<DayPartDTO> dayParts)
        {
            // When every day part is selected, filtering is skipped. Tuples whose DayPart is null
            // are then kept, although the filter below would drop them.
            if(dayParts.Count() == _forecastData.DayPartsDict.Keys.Count())
            {
                // user selected all values, no point in filtering everything out
                return mediaPlanTuples;
            }
            return mediaPlanTuples.Where(
                mpt => mpt.MediaPlan.DayPart != null && dayParts.Select(dp => dp.dpid
                ).Contains(mpt.MediaPlan.DayPart.dpid));
        }

        /// <summary>
        /// Based on campaign's start date and user set poking start date, calculates start index (day)
        /// </summary>
        /// <param name="pokeConfiguration"></param>
        /// <returns></returns>
        private int GetStartTermIndex(PokeConfiguration pokeConfiguration)
        {
            var startDate = pokeConfiguration.startDate;
            var campaignStartDate = TimeFormat.YMDStringToDateOnly(_forecastData.Campaign.cmpsdate);
            // This is a zero-based day index into the Terms array. For example, a campaign
            // starting on the 1st with a poke start on the 3rd gives 2.
            return startDate.DayNumber - campaignStartDate.DayNumber;
        }

        /// <summary>
        /// Based on campaign's end date and user set poking end date, calculates end index (day)
        /// </summary>
        /// <param name="pokeConfiguration"></param>
        /// <returns></returns>
        private int GetEndTermIndex(PokeConfiguration pokeConfiguration)
        {
            var endDate = pokeConfiguration.endDate;
            var cmpSdate = TimeFormat.YMDStringToDateOnly(_forecastData.Campaign.cmpsdate);
            var cmpEdate = TimeFormat.YMDStringToDateOnly(_forecastData.Campaign.cmpedate);
            // This is an exclusive upper bound for the loop in TransformTuplesToPokeTerms. For
            // example, a 10-day campaign from the 1st to the 10th with the poke ending on the 8th
            // gives 10 - 2 = 8, so indices 0 to 7 are used and the 8th is included.
            return cmpEdate.DayNumber - cmpSdate.DayNumber + 1 - (cmpEdate.DayNumber - endDate.DayNumber);
        }

        /// <summary>
        /// Transforms MediaPlanTuple to PokeTerm objects with given poking constraint termStartIndex and termEndIndex
        /// </summary>
        /// <param name="mediaPlanTuples"></param>
        /// <param name="pokeConfiguration">Poke configuration values, uses startDate, endDate, minAmr and ignoreTermsWithSpots</param>
        /// <param name="spots">Spots coefficients</param>
        /// <returns>Transformed PokeConfigurations</returns>
        private IEnumerable<PokeTerm> TransformTuplesToPokeTerms(IEnumerable<MediaPlanTuple> mediaPlanTuples, PokeConfiguration pokeConfiguration, IEnumerable<SpotDTO> spots)
        {
            int termStartIndex = GetStartTermIndex(pokeConfiguration);
            int termEndIndex = GetEndTermIndex(pokeConfiguration);
            decimal minAmr = pokeConfiguration.minAmr;
            bool ignoreTermsWithSpots = pokeConfiguration.ignoreTermsWithSpots;

            List<PokeTerm> pokeTerms = new List<PokeTerm>();

            foreach(var mpt  in mediaPlanTuples)
            {
                // Media plans whose PricePerSecond is exactly 999 never produce poke terms.
                if(mpt.MediaPlan.PricePerSecond == 999)
                {
                    continue;
                }
                for (int i = termStartIndex; i < termEndIndex; i++)
                {
                    MediaPlanTerm term = mpt.Terms[i];
                    // Days without a term are skipped.
                    if(term == null)
                    {
                        continue;
                    }
                    // An empty term is always a candidate. A term that already has spots is a
                    // candidate only when "Ignore terms with spots" is unchecked.
                    if (string.IsNullOrEmpty(term.Spotcode))
                    {
                        PokeTerm pokeTerm = TransformToPokeTerm(mpt.MediaPlan, term, spots, minAmr);
                        pokeTerms.Add(pokeTerm);
                    }
                    else if(!ignoreTermsWithSpots)
                    {
                        PokeTerm pokeTerm = TransformToPokeTerm(mpt.MediaPlan, term, spots, minAmr);
                        pokeTerms.Add(pokeTerm);
                    }
                }
            }
            return pokeTerms;
        }

        /// <summary>
        /// Transforms mediaPlan and term object to pokeTerms
        /// </summary>
        /// <param name="mediaPlan">Media plan to transform to PokeTerm</param>
        /// <param name="term">Term to transform to PokeTerm</param>
        /// <param name="spots">Spots to apply to PokeTerm</param>
        /// <param name="minAmr">Minimum constrained AMrp</param>
        /// <returns>Transormed PokeTerm</returns>
        private PokeTerm TransformToPokeTerm(MediaPlan mediaPlan, MediaPlanTerm term, IEnumerable<SpotDTO> spots, decimal minAmr)
        {
            // The price per second is scaled by 100 and truncated to an int, so 12.345 becomes
            // 1234. This value is the sort key for the solver.
            int cpspp = (int)(mediaPlan.PricePerSecond * 100);
            // A media plan without a day part gets dpid -1.
            int dpid = mediaPlan.DayPart != null ? mediaPlan.DayPart.dpid : -1;
            PokeTerm poke = new PokeTerm(
                mediaPlan.xmpid,
                term.Xmptermid,
                term.Date,
                dpid,
                mediaPlan.chid,
                cpspp);

            // spots stuff
            Dictionary<char, PokeEntity>? spotDictionary = new Dictionary<char, PokeEntity>();

            foreach (var spot in spots)
            {
                // Entities are keyed by the first character of the spot code. Spots sharing a
                // first character overwrite each other, and the last one wins.
                spotDictionary[spot.spotcode[0]] = TransformToPokeEntity(mediaPlan, term, spot, minAmr, poke);
            }

            poke.SetDictionary(spotDictionary);

            return poke;
        }

        private PokeEntity TransformToPokeEntity(MediaPlan mediaPlan, MediaPlanTerm term, SpotDTO spot, decimal minAmr, PokeTerm termParent)
        {
            bool minAmrSet = false; // min Amr is going to be set for all spots (they all have same Amrp1)
            decimal amrpOld = 0.1M; // placeholder value
            // The spot price is computed with Amrp1 raised to the minimum. Amrp1 is then restored,
            // so the shared media plan keeps its real value after the price is calculated.
            if (mediaPlan.Amrp1 < minAmr)
            {
                minAmrSet = true;
                amrpOld = mediaPlan.Amrp1;
                mediaPlan.Amrp1 = minAmr;
            }

            decimal termSpotPrice = mpConverter.CalculateTermSpotPrice(mediaPlan, term, spot);
            // The entity stores the raised Amrp1, not the original, when the minimum was applied.
            PokeEntity pokeEntity = new PokeEntity(mediaPlan.Amrp1, termSpotPrice, termParent);


            if (minAmrSet)
            {
                mediaPlan.Amrp1 = amrpOld;
            }

            return pokeEntity;
        }
        #endregion Poke!

        #region GUI/checkboxes
        /// <summary>
        /// The controls are matched by their XAML names, so renaming a checkbox also needs this
        /// case changed. The same applies to the Unchecked handler.
        /// </summary>
        private void chbGoals_Checked(object sender, RoutedEventArgs e)
        {
            if(!(sender is CheckBox chb))
            {
                return; // that shouldn't really happen
            }
            string checkboxName = chb.Name;

            switch (checkboxName)
            {
                case "chbGoalsGRP":
                    lblGoalsGRP.IsEnabled = true;
                    tbGoalsGRP.IsEnabled = true;
                    break;
                case "chbGoalsINS":
                    lblGoalsINS.IsEnabled = true;
                    tbGoalsINS.IsEnabled = true;
                    rbInsOverall.IsEnabled = true;
                    rbInsByDay.IsEnabled = true;
                    break;
                case "chbGoalsBUD":
                    lblGoalsBUD.IsEnabled = true;
                    tbGoalsBUD.IsEnabled = true;
                    break;
                default:
                    break;
            }
        }

        private void chbGoals_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox chb))
            {
                return; // that shouldn't really happen
            }
            string checkboxName = chb.Name;

            switch (checkboxName)
            {
                case "chbGoalsGRP":
                    lblGoalsGRP.IsEnabled = false;
                    tbGoalsGRP.IsEnabled = false;
                    break;
                case "chbGoalsINS":
                    lblGoalsINS.IsEnabled = false;
                    tbGoalsINS.IsEnabled = false;
                    rbInsOverall.IsEnabled = false;
                    rbInsByDay.IsEnabled = false;
                    break;
                case "chbGoalsBUD":
                    lblGoalsBUD.IsEnabled = false;
                    tbGoalsBUD.IsEnabled = false;
                    break;
                default:
                    break;
            }
        }
        #endregion GUI/checkboxes

        /// <summary>
        /// Overrides fallback OnClosing function to prevent accidentally closing the window.
        /// We don't want to reinitialize the window every time it is called, only one time it opens.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is turned into hiding until shouldWindowClose is set. Without the flag the
            // window could not be shown again after the user closes it.
            if (!shouldWindowClose)
            {
                e.Cancel = true;
                this.Hide();
            }
        }
    }
}
