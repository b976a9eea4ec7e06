/*
 * Opens the campaign's order windows and writes the media-house workbook. The print window and the
 * orders window are each resolved from the container on first use and kept in fields. Each gets a
 * Closed handler on this window that sets its shouldClose flag and then closes it. Every time the
 * print window opens, its inputs are refreshed from the current grid, forecast data and channel
 * selection.
 */
using CampaignEditor.GarveVia;
using CampaignEditor.Helpers;
using CampaignEditor.Orders;
using Database.DTOs.ChannelDTO;
using Database.Repositories;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using System.IO;
using System.Windows;

namespace CampaignEditor
{
    /// <summary>
    /// The orders joined to the campaign: the print with channel orders (PrintForecastOrders) and
    /// the orders window on a plan file. Both only hide when closed, so each is kept for the
    /// campaign and closed for good with it; the print gets the same orders window for its export
    /// by channels. The media-house workbook is written from the plans of the shown version.
    /// </summary>
    public partial class Campaign
    {
        private PrintForecastOrders? _printForecastOrders;
        private OrdersWindow? _ordersWindow;

        private void miPrintForecastOrders_Click(object sender, RoutedEventArgs e)
        {
            // Created on first use only; later clicks reuse the kept window and just refresh its
            // inputs.
            if (_printForecastOrders == null)
            {
                var window = _printForecastOrders = App.Services.GetRequiredService<PrintForecastOrders>();
                window.Owner = this;
                // The handler captures this exact instance and sets shouldClose before calling
                // Close, so the close goes through instead of only hiding the window.
                Closed += (_, _) => { window.shouldClose = true; window.Close(); };
            }

            var print = _printForecastOrders;
            print.mpGrid = MediaPlanGrid;
            // A new Listing is built on each opening from the current forecast data, carrying the
            // grid's compared tuples.
            print.listing = new Listing(ForecastData, MpConverter) { ComparedTuples = MediaPlanGrid.ComparedTuples };
            print.printCmpInfo = App.Services.GetRequiredService<PrintCampaignInfo>();
            print._campaign = CurrentCampaign;
            print.visibleTuples = VisibleTuples;
            print._selectedChannels = new ObservableRangeCollection<ChannelDTO>(SelectedChannels);
            print.OrdersWindow = GetOrdersWindow();
            print.SetDates(CurrentCampaign);
            // Maps each selected channel's chid to its channel group name; ToDictionary throws if
            // a chid appears twice in the selection.
            print.ConfigureOrderTemplateExportSelection(SelectedChannels,
                SelectedChannels.ToDictionary(channel => channel.chid, channel => ForecastData.GetChannelGroup(channel).chgrname));
            print.Show();
            print.Activate();
        }

        private OrdersWindow GetOrdersWindow()
        {
            if (_ordersWindow == null)
            {
                var window = _ordersWindow = App.Services.GetRequiredService<OrdersWindow>();
                window.Owner = this;
                Closed += (_, _) => { window.shouldClose = true; window.Close(); };
            }

            return _ordersWindow;
        }

        private void miOrders_Click(object sender, RoutedEventArgs e)
        {
            var orders = GetOrdersWindow();
            // Set on every opening, because the print window also uses this same instance.
            orders.ConfigureStandaloneMode();
            orders.Show();
            orders.Activate();
        }

        private async void miMediaHouseWorkbook_Click(object sender, RoutedEventArgs e)
        {
            // The suggested file name is the trimmed campaign name plus .xlsx.
            var saveDialog = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = CurrentCampaign.cmpname.Trim() + ".xlsx" };
            if (DialogHelper.ShowDialog(saveDialog, this) != true)
                return;

            // First throws if no client is found for the campaign's clid.
            var client = (await App.Services.GetRequiredService<IClientRepository>().GetAllClientsFromList(new[] { CurrentCampaign.clid })).First();
            var brands = await App.Services.GetRequiredService<ICmpBrandRepository>().GetBrandsOfCampaign(CurrentCampaign.cmpid);
            using var package = new ExcelPackage();
            // The whole workbook is built in memory from the current plans and only then saved to
            // the chosen path.
            new MediaHouseWorkbook(ForecastData, MpConverter).Write(package, client, brands, MediaPlanTuples);
            package.SaveAs(new FileInfo(saveDialog.FileName));
        }
    }
}
