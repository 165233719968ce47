/*
 * Builds a generic host whose container registers the services, the main view model and the main
 * window as singletons, then runs startup and shutdown from WPF's application events. On startup
 * the host is started, saved settings are loaded, and their credential-storage values are copied
 * onto the shared CredentialStorageSettings instance before the main window is resolved and shown.
 * On exit the host is stopped and then disposed.
 */
using DatabaseSync.Services;
using DatabaseSync.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Windows;

namespace DatabaseSync
{
    public partial class App : Application
    {
        private readonly IHost _host;

        public App()
        {
            // Building the host in the constructor makes the container ready before OnStartup
            // runs; singletons are not created here, only on their first request.
            _host = Host.CreateDefaultBuilder()
                .ConfigureServices((context, services) =>
                {
                    // Settings service
                    services.AddSingleton<ISettingsService, SettingsService>();
                    
                    // Configure credential settings
                    services.AddSingleton<Models.CredentialStorageSettings>(provider =>
                    {
                        // The factory returns default settings; OnStartup later fills in this same
                        // instance, since it is registered as a singleton.
                        return new Models.CredentialStorageSettings();
                    });
                    
                    // Register services
                    services.AddSingleton<ICredentialService, CredentialService>();
                    services.AddSingleton<ILoggingService, LoggingService>();
                    
                    // Register Team Linked services
                    services.AddSingleton<IConnectionService, ConnectionService>();
                    services.AddSingleton<ISchemaService, SchemaService>();
                    services.AddSingleton<IBulkCopyService, BulkCopyService>();
                    services.AddSingleton<ISynchronizationService, SynchronizationService>();
                    services.AddSingleton<ISchemaComparisonService, SchemaComparisonService>();
                    
                    // Register ViewModels
                    services.AddSingleton<MainViewModel>();
                    
                    // Register Main Window
                    services.AddSingleton<MainWindow>();
                })
                .Build();
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            await _host.StartAsync();

            var settingsService = _host.Services.GetRequiredService<ISettingsService>();
            var settings = await settingsService.LoadSettingsAsync();
            
            // Writing to the singleton changes the object every consumer of
            // CredentialStorageSettings gets, and doing it before MainWindow is resolved means
            // services built along with the window already see the loaded values.
            var credentialSettings = _host.Services.GetRequiredService<Models.CredentialStorageSettings>();
            credentialSettings.StorageType = settings.CredentialStorage.StorageType;
            credentialSettings.KeyVaultUri = settings.CredentialStorage.KeyVaultUri;
            credentialSettings.TenantId = settings.CredentialStorage.TenantId;

            var mainWindow = _host.Services.GetRequiredService<MainWindow>();
            mainWindow.Show();

            base.OnStartup(e);
        }

        protected override async void OnExit(ExitEventArgs e)
        {
            // The using block disposes the host, and the singletons it owns, only after StopAsync
            // has finished.
            using (_host)
            {
                await _host.StopAsync();
            }

            base.OnExit(e);
        }
    }
}
