using System.Windows;
using MyMailFinder.Data;
using MyMailFinder.Services;
using MyMailFinder.Views;

namespace MyMailFinder
{
    public partial class App : Application
    {
        public static DatabaseService Database { get; set; } = null!;
        public static EmlParserService Parser { get; private set; } = null!;
        public static EmailImportService Importer { get; set; } = null!;
        public static LicenseService License { get; set; } = null!;
        public static ImapSyncService Sync { get; private set; } = null!;
        public static GoogleCalendarService GoogleCalendar { get; private set; } = null!;

        private AttachmentProcessorService? _attachmentProcessor;

        /// <summary>
        /// Creates the services, starts the background attachment processor, checks the licence and
        /// then opens the main window. Until the main window exists the program only ends on an
        /// explicit shutdown, so closing the licence dialog does not end it.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            Database = new DatabaseService(AppConfig.DatabasePath);
            Database.Initialize();
            Parser = new EmlParserService();
            Importer = new EmailImportService(Database, Parser, AppConfig.EmlStoragePath);
            Sync = new ImapSyncService(Database, Parser, AppConfig.EmlStoragePath);
            GoogleCalendar = new GoogleCalendarService(AppConfig.GoogleClientId, AppConfig.GoogleClientSecret);

            _attachmentProcessor = new AttachmentProcessorService(Database);
            Database.SetAttachmentProcessor(_attachmentProcessor);
            _attachmentProcessor.Start();

            License = new LicenseService(AppConfig.ApiBaseUrl);
            var status = await License.GetStatusAsync();
            if (status.Mode != LicenseMode.Licensed)
            {
                var dialog = new LicenseWindow(License, status);
                dialog.ShowDialog();
                // "Testphase fortsetzen" ohne bestehende Testphase: der Lizenz-Service entscheidet.
                if (!dialog.LicenseActivated && status.Mode == LicenseMode.Unknown)
                    await License.StartTrialAsync();
                await License.GetStatusAsync();
            }

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _attachmentProcessor?.Dispose();
            Database?.Dispose();
            base.OnExit(e);
        }
    }
}
