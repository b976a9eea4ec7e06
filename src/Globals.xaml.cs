/*
 * A WPF window that serves as a menu of global settings dialogs. Each of its four buttons disables
 * itself, gets a form from its injected factory, awaits that form's asynchronous initialization,
 * passes the form with this window to DialogHelper.ShowDialog, and re-enables once that call
 * returns. The factories are the only shared state, and Cancel just closes the window.
 */
using System.Windows;
using CampaignEditor.Helpers;
using CampaignEditor.StartupHelpers;

namespace CampaignEditor
{
    /// <summary>
    /// Interaction logic for Globals.xaml
    /// </summary>
    public partial class Globals : Window
    {
        #region Local Variables

        /// <summary>
        /// Supplied by the constructor and never reassigned; each button handler calls Create on
        /// its own factory once per click.
        /// </summary>
        private readonly IAbstractFactory<GroupChannels> _factoryGroupChannels;
        private readonly IAbstractFactory<LastActivityDay> _factorylastActivityDay;
        private readonly IAbstractFactory<ExchangeRates> _factoryExchangeRates;
        private readonly IAbstractFactory<ChannelOrderTemplates> _factoryChannelOrderTemplates;

        #endregion

        #region Constructor

        public Globals(IAbstractFactory<GroupChannels> factoryGroupChannels, 
                       IAbstractFactory<LastActivityDay> factoryLastActivityDay, 
                       IAbstractFactory<ExchangeRates> factoryExchangeRates,
                       IAbstractFactory<ChannelOrderTemplates> factoryChannelOrderTemplates)
        {
            InitializeComponent();

            _factoryGroupChannels = factoryGroupChannels;
            _factorylastActivityDay = factoryLastActivityDay;
            _factoryExchangeRates = factoryExchangeRates;
            _factoryChannelOrderTemplates = factoryChannelOrderTemplates;
        }

        #endregion

        #region Events Raised

        /// <summary>
        /// The button is disabled first so a repeat click cannot open a second form while the await
        /// or the dialog is still in progress.
        /// </summary>
        private async void btnChannelGroups_Click(object sender, RoutedEventArgs e)
        {
            btnChannelGroups.IsEnabled = false;

            var form = _factoryGroupChannels.Create();
            // Initialization is awaited before the form is shown, so the form is loaded by the
            // time it appears.
            await form.InitializeGlobal();
            DialogHelper.ShowDialog(form, this);

            btnChannelGroups.IsEnabled = true;
        }

        private async void btnLastActivityDay_Click(object sender, RoutedEventArgs e)
        {
            btnLastActivityDay.IsEnabled = false;

            var form = _factorylastActivityDay.Create();
            await form.Initialize();
            DialogHelper.ShowDialog(form, this);

            btnLastActivityDay.IsEnabled = true;
        }

        private async void btnExchangeRates_Click(object sender, RoutedEventArgs e)
        {
            btnExchangeRates.IsEnabled = false;

            var form = _factoryExchangeRates.Create();
            await form.Initialize();
            DialogHelper.ShowDialog(form, this);

            btnExchangeRates.IsEnabled = true;
        }

        private async void btnOrderTemplates_Click(object sender, RoutedEventArgs e)
        {
            btnOrderTemplates.IsEnabled = false;

            var form = _factoryChannelOrderTemplates.Create();
            // Unlike the other handlers, this one sets the owner before Initialize runs, so the
            // form already has this window as its owner during initialization.
            form.Owner = this;
            await form.Initialize();
            DialogHelper.ShowDialog(form, this);

            btnOrderTemplates.IsEnabled = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion
    }
}
