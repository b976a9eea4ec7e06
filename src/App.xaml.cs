/*
 * Starts the WPF program. It reads the connection string from the settings file next to the
 * executable, builds the dependency injection container and keeps it in a static property that
 * windows resolve services from. The sign-in window runs first as a modal dialog, and only a true
 * result leads to the client workspace. Repositories and windows are registered by reflection over
 * their assemblies, and the other services by hand.
 */
using CampaignEditor.StartupHelpers;
using CampaignEditor.Workspace;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace CampaignEditor
{
    /// <summary>
    /// Builds the service provider, signs the user in and then shows the client workspace.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set once in OnStartup; null! only silences the nullable warning, so a read before
        /// startup yields null.
        /// </summary>
        public static IServiceProvider Services { get; private set; } = null!;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Services = ConfigureServices(ReadConnectionString()).BuildServiceProvider();

            var signIn = Services.GetRequiredService<MainWindow>();
            // A false or null result, meaning the dialog closed without a successful sign-in, ends
            // the program.
            if (signIn.ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            var workspace = Services.GetRequiredService<ClientsWorkspace>();
            // WPF made the first window created, the sign-in dialog, the MainWindow; the workspace
            // takes that place now.
            MainWindow = workspace;
            workspace.Show();
        }

        /// <summary>
        /// The connection string stands in appsettings.json beside the program.
        /// </summary>
        private static string ReadConnectionString()
        {
            // AppContext.BaseDirectory is the executable's folder, so the file is found whatever
            // the current working directory is.
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            using var settings = JsonDocument.Parse(File.ReadAllText(path));
            // GetProperty throws KeyNotFoundException if either key is missing.
            return settings.RootElement.GetProperty("ConnectionStrings").GetProperty("CampaignEditor").GetString()!;
        }

        public static IServiceCollection ConfigureServices(string connectionString)
        {
            var services = new ServiceCollection();
            // One data source serves the whole program and pools connections; every repository
            // opens its connections from it.
            services.AddSingleton(NpgsqlDataSource.Create(connectionString));

            // Every repository of the Database library, under each repository interface it implements.
            foreach (var type in typeof(Database.Repositories.ICampaignRepository).Assembly.GetTypes()
                         .Where(t => t.IsClass && !t.IsAbstract))
            {
                // Every non-abstract class of the Database assembly is registered as a singleton
                // under each of its interfaces whose name ends in Repository, and a class without
                // such an interface is skipped. A singleton fits here because the repositories
                // hold only the data source.
                foreach (var contract in type.GetInterfaces().Where(i => i.Name.EndsWith("Repository")))
                    services.AddSingleton(contract, type);
            }

            // Every window is resolved anew on each request.
            foreach (var window in typeof(App).Assembly.GetTypes()
                         .Where(t => t.IsSubclassOf(typeof(Window)) && !t.IsAbstract && !t.ContainsGenericParameters))
            {
                // Abstract and open generic window types are filtered out above because the
                // container cannot construct them.
                services.AddTransient(window);
            }

            // The workspace deletes clients through this service; it is no window.
            services.AddTransient<CampaignEditor.Main_Dialogs.UsersAndClients>();

            services.AddFormFactory<GroupChannels>();
            services.AddFormFactory<LastActivityDay>();
            services.AddFormFactory<ExchangeRates>();
            services.AddFormFactory<ChannelOrderTemplates>();
            services.AddFormFactory<ChannelOrderTemplateChannelsWindow>();

            // orders
            services.AddTransient<CampaignEditor.Orders.Services.MediaHouseOrderExtractionService>();
            services.AddTransient<CampaignEditor.Orders.Services.Rts1OrderGenerator>();
            services.AddTransient<CampaignEditor.Orders.Services.Rts2OrderGenerator>();
            services.AddTransient<CampaignEditor.Orders.Services.PrvaParticularChannelOrderGenerator>();
            services.AddTransient<CampaignEditor.Orders.Services.PinkParticularChannelOrderGenerator>();
            services.AddTransient<CampaignEditor.Orders.Services.PinkOrderGenerator>();
            services.AddTransient<CampaignEditor.Orders.Services.HappyOrderGenerator>();
            services.AddTransient<CampaignEditor.Orders.Services.SuperstarOrderGenerator>();
            services.AddTransient<CampaignEditor.Orders.Services.KurirTvOrderGenerator>();
            services.AddTransient<CampaignEditor.Orders.Services.DisneyOrderGenerator>();
            services.AddTransient<CampaignEditor.Orders.Services.CasOrderGenerator>();
            services.AddTransient<CampaignEditor.Orders.Services.UnaTvOrderGenerator>();
            services.AddTransient<CampaignEditor.Orders.OrderTemplateStorageService>();
            services.AddTransient<CampaignEditor.Orders.Services.OrderBatchGenerationService>();
            services.AddTransient<PrintCampaignInfo>();
            // The collection is returned unbuilt, so the caller decides when to build the
            // provider.
            return services;
        }
    }
}
