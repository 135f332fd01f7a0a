/*
 * Main window of an email search tool that lists stored emails, filters and previews them, imports
 * .eml files, syncs IMAP accounts and keeps due dates and notes. Window_Loaded builds the sync
 * service and fills the list and dropdowns, then starts a WebView2 preview whose outgoing http(s)
 * requests get an empty answer until the user allows external content for the selected email. The
 * filter panel becomes a SearchFilter that PerformSearch runs on a worker thread, and
 * _isCustomView tells sync completion whether it may replace the list with recent mail. Selecting
 * an email fills the preview, the attachment bar and the due-date fields, and edits to those
 * fields are written back through SaveNotes. RebuildDatabase shuts down the sync service and
 * database, deletes the SQLite files and re-indexes the stored .eml files.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MyMailFinder.Data;
using MyMailFinder.Models;
using MyMailFinder.Services;
using MyMailFinder.Views;
using Path = System.IO.Path;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Net.Http;
using System.Text;

namespace MyMailFinder
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 window calls that LogoSwitch_Click uses to restore another process's main window
        /// and bring it to the front.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        /// <summary>
        /// ShowWindow command that restores a minimized window to its previous size and position.
        /// </summary>
        private const int SW_RESTORE = 9;

        /// <summary>
        /// Token source of the latest search; each PerformSearch cancels the previous one before
        /// replacing it, so only the newest search holds a live token.
        /// </summary>
        private CancellationTokenSource? _searchCts;
        /// <summary>
        /// Email shown in the preview; the button, context-menu and due-date handlers act on it and
        /// do nothing while it is null.
        /// </summary>
        private Email? _selectedEmail;
        /// <summary>
        /// Null until Window_Loaded and again while RebuildDatabase swaps the database; handlers
        /// check it before use.
        /// </summary>
        private ImapSyncService? _syncService;
        /// <summary>
        /// Turns stored email HTML into preview markup or a browser file; created in Window_Loaded.
        /// </summary>
        private HtmlPreviewService? _htmlPreview;
        /// <summary>
        /// Exists only while auto-sync is enabled; SetupAutoSync stops and replaces it whenever
        /// settings change.
        /// </summary>
        private global::System.Windows.Threading.DispatcherTimer? _autoSyncTimer;
        /// <summary>
        /// Loaded once at construction; BtnSettings_Click replaces the whole object when the dialog
        /// reports a change.
        /// </summary>
        private AppSettings _settings = AppSettings.Load();
        /// <summary>
        /// Set only after WebView2 has started; while it is false the HTML toggle stays hidden and
        /// every email is shown as plain text.
        /// </summary>
        private bool _webViewInitialized;
        /// <summary>
        /// Remembers the preview mode the user last chose, so the next selected email opens in the
        /// same mode.
        /// </summary>
        private bool _preferHtml = true;
        /// <summary>
        /// Per-email permission for remote resources: reset on every selection, set by the page's
        /// allowExternal message, and read by OnWebResourceRequested and PrepareHtml.
        /// </summary>
        private bool _externalContentAllowed;
        /// <summary>
        /// True while the list shows search results or a thread instead of the recent-mail list; a
        /// finished sync reloads the list only when this is false, so it does not replace a result
        /// the user is looking at.
        /// </summary>
        private bool _isCustomView;

        /// <summary>
        /// Loads the window icon from Resources\app.ico beside the executable when that file
        /// exists; any failure leaves the default icon.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            try
            {
                var iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "app.ico");
                if (System.IO.File.Exists(iconPath))
                    Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath));
            }
            catch { }
        }

        /// <summary>
        /// Runs once the window is shown. The list, stats and dropdowns are filled before the first
        /// await, so they appear even if WebView2 is slow to start or fails.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _syncService = CreateSyncService();

            _htmlPreview = new HtmlPreviewService();

            UpdateStats();
            LoadRecentEmails();
            PopulateFilterDropdowns();
            txtFilterSender.Focus();

            try
            {
                // WebView2 keeps its user data folder under the app data path; if creation or
                // initialization throws, the empty catch below leaves _webViewInitialized false
                // and the preview stays text-only.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(AppConfig.AppDataPath, "WebView2Cache"));
                await webPreview.EnsureCoreWebView2Async(env);
                var cwebview = webPreview.CoreWebView2;
                // Scripts and web messages stay enabled so a page can post the allowExternal
                // message that OnWebMessageReceived handles; host objects, dev tools, script
                // dialogs and the status bar are switched off.
                cwebview.Settings.IsScriptEnabled = true;
                cwebview.Settings.AreDefaultScriptDialogsEnabled = false;
                cwebview.Settings.IsWebMessageEnabled = true;
                cwebview.Settings.AreHostObjectsAllowed = false;
                cwebview.Settings.IsStatusBarEnabled = false;
                cwebview.Settings.AreDevToolsEnabled = false;
                // The http* pattern matches both http and https URIs for every resource context,
                // so each remote request passes through OnWebResourceRequested.
                cwebview.AddWebResourceRequestedFilter("http*", Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
                cwebview.WebResourceRequested += OnWebResourceRequested;
                cwebview.WebMessageReceived += OnWebMessageReceived;
                _webViewInitialized = true;
            }
            catch (Exception) { }

            // Only active accounts other than the reserved manual-import account count as set up;
            // when there are none, the status bar shows the welcome hint.
            if (App.Database.GetAccounts().Where(a => a.IsActive && a.EmailAddress != "manual@import").ToList().Count == 0)
            {
                txtStatus.Text = "Willkommen! Richten Sie ein Konto ein (📧) oder importieren Sie .eml Dateien (📂).";
            }

            // Auto-sync is set up last, after the sync service it depends on exists.
            SetupAutoSync();
        }

        /// <summary>Sync service on the current database, its progress shown in the status bar.</summary>
        private ImapSyncService CreateSyncService()
        {
            // Called from Window_Loaded and again by RebuildDatabase after App.Database is
            // replaced, so each new service is built on the database of that moment and gets its
            // own handlers.
            var syncService = new ImapSyncService(App.Database, App.Parser, AppConfig.EmlStoragePath);
            // Dispatcher.Invoke runs each handler on the UI thread whichever thread raises the
            // event, because the handlers write to controls.
            syncService.SyncProgress += (s, args) => Dispatcher.Invoke(() => txtStatus.Text = $"[{args.AccountEmail}] {args.Message}");
            syncService.SyncCompleted += (s, args) => Dispatcher.Invoke(() =>
            {
                txtStatus.Text = $"Sync abgeschlossen: {args.AccountEmail}";
                // Skipped while _isCustomView is true, so a background sync leaves search results
                // or a thread in place; the stats refresh either way.
                if (!_isCustomView) LoadRecentEmails();
                UpdateStats();
            });
            syncService.SyncError += (s, args) => Dispatcher.Invoke(() => txtStatus.Text = $"Fehler bei {args.AccountEmail}: {args.ErrorMessage}");
            return syncService;
        }

        /// <summary>
        /// The timer is stopped first so no tick can start a new sync; then any running sync is
        /// cancelled and the service released.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _autoSyncTimer?.Stop();
            _syncService?.CancelSync();
            _syncService?.Dispose();
        }

        /// <summary>
        /// Can be called repeatedly: the old timer is stopped and dropped before a new one is made,
        /// so a settings change never leaves two timers ticking.
        /// </summary>
        private void SetupAutoSync()
        {
            _autoSyncTimer?.Stop();
            _autoSyncTimer = null;

            if (!_settings.AutoSyncEnabled)
                return;

            // The interval is taken from the settings in minutes, e.g. 15 gives one tick every 15
            // minutes; a DispatcherTimer ticks on the UI thread.
            _autoSyncTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(_settings.AutoSyncIntervalMinutes)
            };
            _autoSyncTimer.Tick += async (s, e) =>
            {
                // A tick does nothing while a sync is still running, whether started by hand or by
                // an earlier tick, or when there is no active account apart from the import
                // account.
                if (_syncService == null || _syncService.IsSyncing)
                    return;

                var accounts = App.Database.GetAccounts().Where(a => a.IsActive && a.EmailAddress != "manual@import").ToList();
                if (accounts.Count == 0)
                    return;

                // Exceptions from a timed sync are swallowed, so no dialog appears and the timer
                // keeps ticking.
                try
                {
                    await _syncService.SyncAllAsync();
                }
                catch (Exception)
                {
                }
            };
            _autoSyncTimer.Start();
        }

        #region Filter & Search

        /// <summary>
        /// Rebuilds both dropdowns from the database and selects the first entry, which resets any
        /// folder or account choice. The leading entry has no Tag, and BuildFilter reads that as no
        /// restriction; account entries keep the account Id in Tag and include inactive accounts,
        /// leaving out only the reserved import account. Errors are swallowed and keep the items
        /// added up to that point.
        /// </summary>
        private void PopulateFilterDropdowns()
        {
            try
            {
                cmbFolder.Items.Clear();
                cmbFolder.Items.Add(new ComboBoxItem { Content = "Alle" });
                foreach (var folder in App.Database.GetDistinctFolders())
                {
                    cmbFolder.Items.Add(new ComboBoxItem { Content = folder, Tag = folder });
                }
                cmbFolder.SelectedIndex = 0;

                cmbAccount.Items.Clear();
                cmbAccount.Items.Add(new ComboBoxItem { Content = "Alle Konten" });
                foreach (var acc in App.Database.GetAccounts().Where(a => a.EmailAddress != "manual@import"))
                {
                    cmbAccount.Items.Add(new ComboBoxItem { Content = acc.EmailAddress, Tag = acc.Id });
                }
                cmbAccount.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Enter in a filter field runs the search; Escape clears the four text filters and shows
        /// recent mail.
        /// </summary>
        private void FilterField_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                PerformSearch();
            else if (e.Key == Key.Escape)
                ClearAllFields();
        }

        private void BtnSearch_Click(object? sender, RoutedEventArgs e) => PerformSearch();

        /// <summary>
        /// Command route to the same handler as the sync button, so during a sync it cancels it.
        /// </summary>
        private void Sync_Executed(object sender, ExecutedRoutedEventArgs e) => BtnSync_Click(sender, e);

        private async void PerformSearch()
        {
            if (lstEmails == null) return;

            // When the previous search reacts to its cancelled token, the resulting
            // OperationCanceledException is swallowed below and its result is never shown.
            _searchCts?.Cancel();
            _searchCts = new CancellationTokenSource();
            var ct = _searchCts.Token;

            var filter = BuildFilter();

            try
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                List<Email> results;
                
                // Any filter value or search text runs the filtered query on a worker thread and
                // marks the list as a custom view; otherwise the list falls back to the 200 most
                // recent emails, read directly on the UI thread.
                if (filter.HasAnyFilter || !string.IsNullOrWhiteSpace(filter.SearchText))
                {
                    _isCustomView = true;
                    results = await Task.Run(() => App.Database.SearchWithFilter(filter, ct), ct);
                }
                else
                {
                    _isCustomView = false;
                    results = App.Database.GetRecentEmails(200);
                }
                // The elapsed time shown covers only the query, not the sorting or list binding
                // below.
                stopwatch.Stop();
                // SortByDueDateAscending has three states: null keeps the order the query
                // returned, and true or false sort by due date. Both directions put emails without
                // a due date last, so due days 5, none and 2 sort ascending as 2, 5, none and
                // descending as 5, 2, none.
                if (filter.SortByDueDateAscending == true)
                {
                    results = results
                        .OrderBy(e => e.DueDate is null ? 1 : 0)
                        .ThenBy(e => e.DueDate)
                        .ToList();
                }
                else if (filter.SortByDueDateAscending == false)
                {
                    results = results
                        .OrderBy(e => e.DueDate is null ? 1 : 0)
                        .ThenByDescending(e => e.DueDate)
                        .ToList();
                }
                // Header, timing and empty hint are updated together from the same result list.
                lstEmails.ItemsSource = results;
                txtListHeader.Text = $"{results.Count} Treffer";
                txtSearchTime.Text = $"{stopwatch.ElapsedMilliseconds} ms";
                txtEmptyHint.Visibility = results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                txtStatus.Text = $"Fehler: {ex.Message}";
            }
        }

        /// <summary>
        /// Shows the 200 most recent emails and clears the custom-view flag, so later sync
        /// completions may refresh the list again.
        /// </summary>
        private void LoadRecentEmails()
        {
            try
            {
                _isCustomView = false;
                var results = App.Database.GetRecentEmails(200);
                lstEmails.ItemsSource = results;
                txtListHeader.Text = $"{results.Count} neueste Emails";
                txtSearchTime.Text = "";
                txtEmptyHint.Visibility = results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Fehler: {ex.Message}";
            }
        }

        /// <summary>
        /// Clears only the four text filters; dates, combo boxes and the notes filter keep their
        /// values, and the list shows recent mail without running a search.
        /// </summary>
        private void ClearAllFields()
        {
            txtFilterSender.Clear();
            txtFilterRecipient.Clear();
            txtFilterSubject.Clear();
            txtFilterBody.Clear();
            LoadRecentEmails();
        }

        /// <summary>
        /// Opening the panel refills the dropdowns, which picks up folders and accounts added since
        /// and resets their selection to the first entry.
        /// </summary>
        private void BtnFilter_Checked(object? sender, RoutedEventArgs e)
        {
            filterPanel.Visibility = Visibility.Visible;
            PopulateFilterDropdowns();
        }

        private void BtnFilter_Unchecked(object? sender, RoutedEventArgs e)
        {
            filterPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns every filter control to its first or empty state and reruns the search; with
        /// nothing set, PerformSearch shows recent mail.
        /// </summary>
        private void BtnResetFilter_Click(object? sender, RoutedEventArgs e)
        {
            txtFilterSender.Clear();
            txtFilterRecipient.Clear();
            txtFilterSubject.Clear();
            txtFilterBody.Clear();
            dpFrom.SelectedDate = null;
            dpTo.SelectedDate = null;
            cmbDirection.SelectedIndex = 0;
            cmbFolder.SelectedIndex = 0;
            cmbAttachments.SelectedIndex = 0;
            cmbAccount.SelectedIndex = 0;
            cmbDueSort.SelectedIndex = 0;
            txtFilterNotes.Clear();
            PerformSearch();
        }

        private void CmbDueSort_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
        {
            PerformSearch();
        }

        /// <summary>
        /// Same reset as the reset button, followed by a confirmation in the status bar.
        /// </summary>
        private void BtnClearFilter_Click(object? sender, RoutedEventArgs e)
        {
            BtnResetFilter_Click(sender, e);
            txtStatus.Text = "Filter zurückgesetzt.";
        }

        /// <summary>
        /// Turns the panel into a SearchFilter; in each combo box below, index 0 sets no
        /// constraint.
        /// </summary>
        private SearchFilter BuildFilter()
        {
            // Returns an empty filter when the direction combo box is not there yet, so none of
            // the controls below is read.
            if (cmbDirection == null)
                return new SearchFilter();
            var filter = new SearchFilter
            {
                SenderContains = NullIfEmpty(txtFilterSender.Text),
                RecipientContains = NullIfEmpty(txtFilterRecipient.Text),
                SubjectContains = NullIfEmpty(txtFilterSubject.Text),
                BodyContains = NullIfEmpty(txtFilterBody.Text),
                DateFrom = dpFrom.SelectedDate,
                DateTo = dpTo.SelectedDate,
            };

            // Direction indexes: 1 means incoming only, 2 outgoing only.
            if (cmbDirection.SelectedIndex == 1)
                filter.Direction = EmailDirection.Incoming;
            else if (cmbDirection.SelectedIndex == 2)
                filter.Direction = EmailDirection.Outgoing;

            // Only an item with a string Tag sets a folder; the leading all-folders item has none.
            if (cmbFolder.SelectedItem is ComboBoxItem folderItem &&
                folderItem.Tag is string folderTag)
                filter.Folder = folderTag;

            // Attachment indexes: 1 requires attachments, 2 excludes them.
            if (cmbAttachments.SelectedIndex == 1)
                filter.HasAttachments = true;
            else if (cmbAttachments.SelectedIndex == 2)
                filter.HasAttachments = false;

            // Only a Tag holding a long sets AccountId; the leading all-accounts item has no Tag.
            if (cmbAccount.SelectedItem is ComboBoxItem accItem &&
                accItem.Tag is long accId)
                filter.AccountId = accId;

            // Due-sort indexes: 1 ascending, 2 descending; index 0 leaves the flag null, which
            // PerformSearch reads as no due-date sort.
            if (cmbDueSort.SelectedIndex == 1)
                filter.SortByDueDateAscending = true;
            else if (cmbDueSort.SelectedIndex == 2)
                filter.SortByDueDateAscending = false;

            filter.NotesContains = NullIfEmpty(txtFilterNotes.Text);

            return filter;
        }

        /// <summary>
        /// Blank or whitespace-only input becomes null so it does not count as a filter; other text
        /// is trimmed, e.g. "  invoice " becomes "invoice".
        /// </summary>
        private static string? NullIfEmpty(string? text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        #endregion

        #region Sync & Import

        /// <summary>
        /// One button serves as a toggle: during a sync it cancels and resets the caption;
        /// otherwise it checks that a real active account exists and syncs all accounts.
        /// </summary>
        private async void BtnSync_Click(object? sender, RoutedEventArgs e)
        {
            if (_syncService == null) return;

            if (_syncService.IsSyncing)
            {
                _syncService.CancelSync();
                btnSync.Content = "🔄 Sync";
                txtStatus.Text = "Sync abgebrochen";
                return;
            }

            var accounts = App.Database.GetAccounts().Where(a => a.IsActive && a.EmailAddress != "manual@import").ToList();
            if (accounts.Count == 0)
            {
                MessageBox.Show("Noch kein Email-Konto eingerichtet.\nKlicken Sie auf 📧.",
                    "MyMail-Finder", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The caption reads Stop while the sync runs; the finally block restores it and
            // refreshes list and stats whatever the outcome.
            btnSync.Content = "⏹ Stop";
            try
            {
                await _syncService.SyncAllAsync();
            }
            catch (OperationCanceledException)
            {
                txtStatus.Text = "Sync abgebrochen";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Sync-Fehler:\n{ex.Message}", "MyMail-Finder",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSync.Content = "🔄 Sync";
                // LoadRecentEmails also replaces any search or thread view the user had open.
                LoadRecentEmails();
                UpdateStats();
            }
        }

        /// <summary>
        /// Accounts may have been added or removed in the dialog, so the account dropdown is
        /// rebuilt after it closes.
        /// </summary>
        private void BtnAddAccount_Click(object? sender, RoutedEventArgs e)
        {
            new AccountListWindow { Owner = this }.ShowDialog();
            PopulateFilterDropdowns();
        }

        /// <summary>
        /// Stops when the license status does not allow use. The reserved import account is found
        /// or created before any file dialog opens, so it exists even if the user then cancels.
        /// </summary>
        private async void BtnImport_Click(object? sender, RoutedEventArgs e)
        {
            if (!App.License.CurrentStatus.CanUse)
            {
                MessageBox.Show(
                    "Ihre Testphase ist abgelaufen.\nBitte aktivieren Sie eine Lizenz unter Hilfe → Lizenz aktivieren.",
                    "MyMail-Finder", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Yes imports a whole folder, No lets the user pick single files, Cancel stops.
            var result = MessageBox.Show(
                "Ganzen Ordner importieren?\n\nJa = Ordner\nNein = Einzelne Dateien",
                "EML Import", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            if (result == MessageBoxResult.Cancel) return;

            var accountId = EnsureManualImportAccount();

            if (result == MessageBoxResult.Yes)
            {
                await ImportDirectory(accountId);
            }
            else
            {
                ImportFiles(accountId);
            }
        }

        /// <summary>
        /// Imports the chosen files one at a time on the UI thread; a null result from
        /// ImportEmlFile counts as skipped. An exception ends the loop, and the status line still
        /// reports the counts reached until then.
        /// </summary>
        private void ImportFiles(long accountId)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "EML Dateien importieren",
                Filter = "EML-Dateien (*.eml)|*.eml|Alle Dateien (*.*)|*.*",
                Multiselect = true
            };

            if (dialog.ShowDialog() != true) return;

            int imported = 0, skipped = 0;
            try
            {
                foreach (var file in dialog.FileNames)
                {
                    if (App.Importer.ImportEmlFile(file, accountId, "manual@import") != null)
                        imported++;
                    else
                        skipped++;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Import-Fehler:\n{ex.Message}", "MyMail-Finder",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            txtStatus.Text = $"Import: {imported} importiert, {skipped} übersprungen";
            LoadRecentEmails();
            UpdateStats();
        }

        /// <summary>
        /// The import button is disabled until the folder import finishes, so it cannot start a
        /// second import in the meantime.
        /// </summary>
        private async Task ImportDirectory(long accountId)
        {
            // The WinForms folder dialog is disposed when the method returns.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Ordner mit EML-Dateien auswählen",
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            btnImport.IsEnabled = false;
            try
            {
                // Progress<T> is created on the UI thread, so its callback updates the status text
                // on that thread even when the importer reports from another one.
                var progress = new Progress<ImportProgress>(p =>
                    txtStatus.Text = $"Import: {p.Current}/{p.Total} – {p.ImportedCount} neu, {p.SkippedCount} übersprungen");

                var result = await App.Importer.ImportDirectoryAsync(
                    dialog.SelectedPath, accountId, "manual@import", progress);

                txtStatus.Text = $"Import fertig: {result.ImportedCount} importiert, {result.SkippedCount} übersprungen von {result.TotalFiles}";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Import-Fehler:\n{ex.Message}", "MyMail-Finder",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The folder dropdown is refreshed as well, because imported mail can bring new
                // folder names.
                btnImport.IsEnabled = true;
                LoadRecentEmails();
                UpdateStats();
                PopulateFilterDropdowns();
            }
        }

        /// <summary>
        /// Finds the reserved import account by its address or inserts it, and returns its Id. It
        /// is created inactive, which keeps it out of the account lists for manual and automatic
        /// sync, since those filter on IsActive.
        /// </summary>
        private long EnsureManualImportAccount()
        {
            var accounts = App.Database.GetAccounts();
            var existing = accounts.FirstOrDefault(a => a.EmailAddress == "manual@import");
            if (existing != null) return existing.Id;

            return App.Database.InsertAccount(new Account
            {
                EmailAddress = "manual@import",
                DisplayName = "Manueller Import",
                ImapServer = "localhost",
                IsActive = false
            });
        }

        #endregion

        #region Email List & Preview

        /// <summary>
        /// Fills the preview pane for the newly selected email, or resets it when nothing is
        /// selected. Each new selection starts with remote content blocked again.
        /// </summary>
        private async void LstEmails_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
        {
            _selectedEmail = lstEmails.SelectedItem as Email;
            if (_selectedEmail == null)
            {
                ClearPreview();
                return;
            }

            _externalContentAllowed = false;

            // Outgoing mail shows its recipients under "An", incoming mail the sender's name and
            // address under "Von".
            var dir = _selectedEmail.Direction == EmailDirection.Outgoing ? "An" : "Von";
            var who = _selectedEmail.Direction == EmailDirection.Outgoing
                ? _selectedEmail.ToAddresses
                : $"{_selectedEmail.SenderName} <{_selectedEmail.SenderAddress}>";
            var dt = _selectedEmail.SentDateDisplay;
            var att = _selectedEmail.HasAttachments ? "  📎" : "";

            txtPreviewSubject.Text = _selectedEmail.Subject;
            txtPreviewMeta.Text = $"{dir}: {who}  ·  {dt}{att}";

            // Button visibility follows the data: the text toggle and browser button need an HTML
            // body, the HTML toggle also needs a running WebView2, the file buttons need a stored
            // .eml name and the thread button a Message-ID.
            var hasHtml = !string.IsNullOrEmpty(_selectedEmail.BodyHtml);
            var hasEml = !string.IsNullOrEmpty(_selectedEmail.EmlFileName);
            btnPreviewText.Visibility = hasHtml ? Visibility.Visible : Visibility.Collapsed;
            btnPreviewHtml.Visibility = hasHtml && _webViewInitialized ? Visibility.Visible : Visibility.Collapsed;
            btnOpenInBrowser.Visibility = hasHtml ? Visibility.Visible : Visibility.Collapsed;
            btnOpenEmlFile.Visibility = hasEml ? Visibility.Visible : Visibility.Collapsed;
            btnCopyPath.Visibility = hasEml ? Visibility.Visible : Visibility.Collapsed;
            btnShowThread.Visibility = !string.IsNullOrEmpty(_selectedEmail.MessageId)
                ? Visibility.Visible : Visibility.Collapsed;
            btnDeleteEmail.Visibility = Visibility.Visible;
            btnGoogleCalendar.Visibility = Visibility.Visible;
            dueDatePanel.Visibility = Visibility.Visible;
            // The due-date fields are refilled from this email, so nothing typed for the previous
            // email carries over.
            SyncDueDateFelder(_selectedEmail);
            btnDueDateClear.Visibility = _selectedEmail.DueDate.HasValue ? Visibility.Visible : Visibility.Collapsed;

            previewPlaceholder.Visibility = Visibility.Collapsed;

            if (!string.IsNullOrEmpty(_selectedEmail.EmlFileName))
                txtStatus.Text = _selectedEmail.EmlFileName;

            // HTML is shown only when the user prefers it, the email has HTML and WebView2 has
            // started; otherwise the plain-text body is used.
            if (_preferHtml && hasHtml && _webViewInitialized)
                await ShowHtmlPreview(_selectedEmail);
            else
                ShowTextPreview(_selectedEmail);

            LoadAttachmentBar(_selectedEmail);
        }

        /// <summary>
        /// Removes the previous email's buttons first, then hides the bar when the email is not
        /// flagged as having attachments or the database lists none for it; otherwise it adds one
        /// button per attachment.
        /// </summary>
        private void LoadAttachmentBar(Email email)
        {
            attachmentPanel.Children.Clear();
            if (!email.HasAttachments)
            {
                attachmentBar.Visibility = Visibility.Collapsed;
                return;
            }

            var attachments = App.Database.GetAttachmentsByEmailId(email.Id);
            if (attachments.Count == 0)
            {
                attachmentBar.Visibility = Visibility.Collapsed;
                return;
            }

            foreach (var att in attachments)
            {
                var btn = CreateAttachmentButton(att, email);
                attachmentPanel.Children.Add(btn);
            }

            attachmentBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds one attachment button with a file-type icon and a label cut to 20 characters,
        /// e.g. a 27-character name shows its first 20 followed by an ellipsis. A click opens the
        /// file, Ctrl+C and the context menu copy it to the clipboard, and dragging past the system
        /// threshold starts a file drag; each of these first extracts the file through
        /// ExtrahiereAnhangAsync.
        /// </summary>
        private Button CreateAttachmentButton(Attachment att, Email email)
        {
            var icon = GetFileIcon(att.FileName);
            var displayName = att.FileName.Length > 20 ? att.FileName[..20] + "…" : att.FileName;

            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            if (icon != null)
            {
                panel.Children.Add(new Image
                {
                    Source = icon,
                    Width = 16,
                    Height = 16,
                    Margin = new Thickness(0, 0, 4, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
            }
            panel.Children.Add(new TextBlock
            {
                Text = displayName,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 11.5
            });

            // The full name and formatted size go into the tooltip because the label may be
            // shortened.
            var btn = new Button
            {
                Content = panel,
                ToolTip = $"{att.FileName}\n{FormatFileSize(att.Size)}\nDrag & Drop oder Strg+C zum Kopieren",
                Margin = new Thickness(0, 0, 4, 0),
                Padding = new Thickness(8, 4, 8, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = att,
                Style = (Style)FindResource("MaterialDesignFlatLightBgButton"),
            };
            btn.Click += async (_, _) => await OpenAttachmentAsync(att, email);

            var contextMenu = new System.Windows.Controls.ContextMenu();

            var kopierenItem = new System.Windows.Controls.MenuItem
            {
                Header = "Kopieren (Strg+C)"
            };
            kopierenItem.Click += async (_, _) =>
            {
                var path = await ExtrahiereAnhangAsync(att, email);
                if (path != null)
                    KopiereInZwischenablage(path);
            };

            contextMenu.Items.Add(kopierenItem);
            btn.ContextMenu = contextMenu;

            // Ctrl+C is recognized only when Control is the sole modifier, so Ctrl+Shift+C is
            // ignored.
            btn.KeyDown += async (_, e) =>
            {
                if (e.Key == Key.C && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control)
                {
                    var path = await ExtrahiereAnhangAsync(att, email);
                    if (path != null)
                        KopiereInZwischenablage(path);
                    e.Handled = true;
                }
            };

            // Each button keeps its own start point in this closure; mouse down sets it and every
            // move compares against it.
            Point dragStart = new();
            btn.PreviewMouseLeftButtonDown += (_, e) =>
            {
                dragStart = e.GetPosition(null);
            };

            // A drag starts only while the left button is held and the pointer has moved at least
            // the system minimum in one axis; the attachment is then extracted to a temp file and
            // offered as a file drop with the copy effect.
            btn.PreviewMouseMove += async (_, e) =>
            {
                if (e.LeftButton != MouseButtonState.Pressed) return;
                var diff = e.GetPosition(null) - dragStart;
                if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance) return;

                var path = await ExtrahiereAnhangAsync(att, email);
                if (path == null) return;

                var dataObject = new System.Windows.DataObject(System.Windows.DataFormats.FileDrop, new[] { path });
                System.Windows.DragDrop.DoDragDrop(btn, dataObject, DragDropEffects.Copy);
            };

            return btn;
        }

        /// <summary>
        /// Extracts an attachment from the stored .eml into a temp folder for this email and
        /// returns its path. It returns null when there is no .eml, the file is missing, the name
        /// would lead outside that folder, no matching part is written, or anything throws. An
        /// existing temp file is reused without reading the .eml again.
        /// </summary>
        private async Task<string?> ExtrahiereAnhangAsync(Attachment att, Email email)
        {
            try
            {
                if (string.IsNullOrEmpty(email.EmlFileName))
                    return null;

                var emlPath = System.IO.Path.Combine(AppConfig.EmlStoragePath, email.EmlFileName);
                if (!File.Exists(emlPath))
                    return null;

                // Each email gets its own subfolder named after its Id, so attachments with the
                // same name from different emails do not overwrite each other.
                var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MyMailFinder", email.Id.ToString());
                Directory.CreateDirectory(tempDir);
                var tempRoot = System.IO.Path.GetFullPath(tempDir);
                // GetFileName drops any directory parts of the stored name, and the StartsWith
                // check against the folder plus a separator rejects names that still resolve
                // outside it, such as "..", whose full path is the parent folder.
                var tempFile = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(tempRoot, System.IO.Path.GetFileName(att.FileName)));
                if (!tempFile.StartsWith(tempRoot.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                    return null;

                if (!File.Exists(tempFile))
                {
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        // Parsing runs on a worker thread. The first attachment whose disposition
                        // or part file name matches case-insensitively ends the loop; its content
                        // is decoded into the temp file only when it is a MimePart.
                        var message = MimeKit.MimeMessage.Load(emlPath);
                        foreach (var attachment in message.Attachments)
                        {
                            var fileName = attachment.ContentDisposition?.FileName
                                           ?? (attachment as MimeKit.MimePart)?.FileName
                                           ?? string.Empty;
                            if (string.Equals(fileName, att.FileName, StringComparison.OrdinalIgnoreCase))
                            {
                                if (attachment is MimeKit.MimePart part)
                                    using (var stream = File.Create(tempFile))
                                        part.Content.DecodeTo(stream);
                                break;
                            }
                        }
                    });
                }

                // Existence is checked again because the loop may have written nothing.
                return File.Exists(tempFile) ? tempFile : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Puts the file on the clipboard as a file drop list, so pasting in a file manager copies
        /// the file itself rather than its path.
        /// </summary>
        private void KopiereInZwischenablage(string dateipfad)
        {
            try
            {
                var files = new System.Collections.Specialized.StringCollection { dateipfad };
                System.Windows.Clipboard.SetFileDropList(files);
                txtStatus.Text = $"'{System.IO.Path.GetFileName(dateipfad)}' kopiert ✓";
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"Fehler beim Kopieren: {ex.Message}";
            }
        }

        /// <summary>
        /// The extracted file opens with the program the shell associates with its type; any error
        /// is shown in a warning box.
        /// </summary>
        private async Task OpenAttachmentAsync(Attachment att, Email email)
        {
            try
            {
                var path = await ExtrahiereAnhangAsync(att, email);
                if (path != null)
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Anhang konnte nicht geöffnet werden:\n{ex.Message}",
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Gets the small shell icon for the file type. The path is a made-up temp name with the
        /// attachment's extension, names without one use ".bin", and the file-attributes flag lets
        /// the shell answer without the file existing. The icon passes through an in-memory PNG
        /// into a BitmapImage; any failure returns null, and the button then shows only text.
        /// </summary>
        private static ImageSource? GetFileIcon(string fileName)
        {
            try
            {
                var ext = System.IO.Path.GetExtension(fileName);
                if (string.IsNullOrEmpty(ext)) ext = ".bin";
                var tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mmf_icon" + ext);
                var shfi = new SHFILEINFO();
                SHGetFileInfo(tempFile, 0x80, ref shfi,
                    (uint)Marshal.SizeOf<SHFILEINFO>(shfi),
                    0x100 | 0x001 | 0x010); // SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES

                // A zero handle means the shell returned no icon for that type.
                if (shfi.hIcon == IntPtr.Zero) return null;

                var icon = System.Drawing.Icon.FromHandle(shfi.hIcon);
                var bmp = icon.ToBitmap();
                icon.Dispose();
                // FromHandle does not own the handle that SHGetFileInfo returned.
                DestroyIcon(shfi.hIcon);

                using var mem = new MemoryStream();
                bmp.Save(mem, System.Drawing.Imaging.ImageFormat.Png);
                mem.Position = 0;

                var img = new BitmapImage();
                img.BeginInit();
                img.StreamSource = mem;
                // OnLoad reads the whole stream during EndInit, so the image stays usable after
                // the using statement disposes the memory stream.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                return img;
            }
            catch { return null; }
        }

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SHGetFileInfo(string pszPath,
            uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        /// <summary>
        /// Managed copy of the shell's file-info structure; the field order and the fixed string
        /// lengths of 260 and 80 characters must match the native layout for marshalling to work.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// Uses binary units with one decimal: 1023 gives "1023 B", 1536 gives 1.5 KB and 1048576
        /// gives 1.0 MB; the decimal separator follows the current culture.
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            return bytes switch
            {
                < 1024 => $"{bytes} B",
                < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
                _ => $"{bytes / 1048576.0:F1} MB"
            };
        }

        /// <summary>
        /// Returns the preview pane to its empty state and hides every email-specific button and
        /// the due-date panel.
        /// </summary>
        private void ClearPreview()
        {
            txtPreviewSubject.Text = "Email auswählen";
            txtPreviewMeta.Text = "";
            txtPreview.Text = "";
            txtPreview.Visibility = Visibility.Collapsed;
            webPreview.Visibility = Visibility.Collapsed;
            previewPlaceholder.Visibility = Visibility.Visible;
            btnPreviewText.Visibility = Visibility.Collapsed;
            btnPreviewHtml.Visibility = Visibility.Collapsed;
            btnOpenInBrowser.Visibility = Visibility.Collapsed;
            btnOpenEmlFile.Visibility = Visibility.Collapsed;
            btnCopyPath.Visibility = Visibility.Collapsed;
            btnShowThread.Visibility = Visibility.Collapsed;
            btnDeleteEmail.Visibility = Visibility.Collapsed;
            btnGoogleCalendar.Visibility = Visibility.Collapsed;
            dueDatePanel.Visibility = Visibility.Collapsed;
            SyncDueDateFelder(null);
            btnDueDateClear.Visibility = Visibility.Collapsed;
        }

        private void ShowTextPreview(Email email)
        {
            previewPlaceholder.Visibility = Visibility.Collapsed;
            txtPreview.Visibility = Visibility.Visible;
            webPreview.Visibility = Visibility.Collapsed;
            txtPreview.Text = email.BodyText;
        }

        /// <summary>
        /// Renders the email's HTML in WebView2 after PrepareHtml has processed it with the stored
        /// .eml path, the email Id and the current external-content permission.
        /// </summary>
        private async Task ShowHtmlPreview(Email email)
        {
            if (!_webViewInitialized || _htmlPreview == null)
                return;

            previewPlaceholder.Visibility = Visibility.Collapsed;
            txtPreview.Visibility = Visibility.Collapsed;
            webPreview.Visibility = Visibility.Visible;

            try
            {
                string? originalEmlPath = null;
                if (!string.IsNullOrEmpty(email.EmlFileName))
                    originalEmlPath = System.IO.Path.Combine(AppConfig.EmlStoragePath, email.EmlFileName);

                var cleanedHtml = _htmlPreview.PrepareHtml(email.BodyHtml!, originalEmlPath, email.Id, _externalContentAllowed);

                // Up to 900000 characters are passed inline. Larger pages are written as UTF-8 to
                // a temp file named after the email Id, overwriting any earlier copy for that
                // email, and loaded by file URI.
                if (cleanedHtml.Length <= 900000)
                {
                    webPreview.CoreWebView2.NavigateToString(cleanedHtml);
                }
                else
                {
                    var previewDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MyMailFinder_Preview");
                    Directory.CreateDirectory(previewDir);
                    var htmlPath = System.IO.Path.Combine(previewDir, $"email_{email.Id}.html");
                    await File.WriteAllTextAsync(htmlPath, cleanedHtml, System.Text.Encoding.UTF8);
                    var fileUri = new Uri(htmlPath).AbsoluteUri;
                    webPreview.CoreWebView2.Navigate(fileUri);
                }
            }
            catch (Exception ex)
            {
                // On failure the pane shows a short notice whose exception text is HTML-encoded,
                // so characters such as < appear as text; if even that fails, the pane is left as
                // it is.
                txtStatus.Text = "Vorschau konnte nicht angezeigt werden.";
                try
                {
                    var fallbackHtml = "<html><body style=\"font-family:Segoe UI,sans-serif;padding:20px;color:#666;\"><h3>⚠ Vorschau nicht verfügbar</h3><p>Der HTML-Inhalt dieser E-Mail konnte nicht dargestellt werden.</p><p style=\"font-size:11px;color:#999;\">" + 
                        System.Net.WebUtility.HtmlEncode(ex.Message) + "</p></body></html>";
                    webPreview.CoreWebView2.NavigateToString(fallbackHtml);
                }
                catch { }
            }
        }

        /// <summary>
        /// Choosing text or HTML sets _preferHtml, and later selections follow that choice as well.
        /// </summary>
        private void BtnPreviewText_Click(object? sender, RoutedEventArgs e)
        {
            _preferHtml = false;
            if (_selectedEmail != null)
                ShowTextPreview(_selectedEmail);
        }

        private async void BtnPreviewHtml_Click(object? sender, RoutedEventArgs e)
        {
            _preferHtml = true;
            if (_selectedEmail != null)
                await ShowHtmlPreview(_selectedEmail);
        }

        /// <summary>
        /// A plain double-click prefers the stored .eml in its associated program and uses the
        /// browser only when there is no .eml but an HTML body exists; an email with neither does
        /// nothing.
        /// </summary>
        private void LstEmails_MouseDoubleClick(object? sender, MouseButtonEventArgs e)
        {
            if (_selectedEmail == null) return;

            // Strg+Doppelklick = im Browser öffnen
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                if (!string.IsNullOrEmpty(_selectedEmail.BodyHtml))
                    OpenInBrowser(_selectedEmail);
            }
            else
            {
                if (!string.IsNullOrEmpty(_selectedEmail.EmlFileName))
                    OpenEmlFile(_selectedEmail);
                else if (!string.IsNullOrEmpty(_selectedEmail.BodyHtml))
                    OpenInBrowser(_selectedEmail);
            }
        }

        /// <summary>
        /// While external content is blocked, every matched http(s) request gets an empty 200
        /// response, so remote images and similar resources are never fetched; once content is
        /// allowed, the handler returns without a response and the request goes out normally.
        /// </summary>
        private void OnWebResourceRequested(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs e)
        {
            if (_externalContentAllowed)
                return;

            e.Response = webPreview.CoreWebView2.Environment.CreateWebResourceResponse(
                null, 200, "OK", "");
        }

        /// <summary>
        /// Only the string allowExternal is acted on, and only while an email is selected: it
        /// unblocks remote content for that email and renders it again. The permission lasts until
        /// the next selection resets it.
        /// </summary>
        private async void OnWebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            var message = e.TryGetWebMessageAsString();
            if (message == "allowExternal" && _selectedEmail != null)
            {
                _externalContentAllowed = true;
                txtStatus.Text = "⚠ Externe Inhalte für diese Email geladen – Tracking möglich.";
                await ShowHtmlPreview(_selectedEmail);
            }
        }

        private void BtnOpenInBrowser_Click(object? sender, RoutedEventArgs e)
        {
            if (_selectedEmail != null)
                OpenInBrowser(_selectedEmail);
        }

        private void BtnOpenEmlFile_Click(object? sender, RoutedEventArgs e)
        {
            if (_selectedEmail != null)
                OpenEmlFile(_selectedEmail);
        }

        /// <summary>
        /// The property pattern matches only when an email is selected and its .eml name is not
        /// null.
        /// </summary>
        private void BtnCopyPath_Click(object? sender, RoutedEventArgs e)
        {
            if (_selectedEmail is { EmlFileName: { } fn })
            {
                var path = System.IO.Path.Combine(AppConfig.EmlStoragePath, fn);
                Clipboard.SetText(path);
                txtStatus.Text = "📋 Pfad kopiert";
            }
        }

        /// <summary>
        /// Settings apply only when the dialog returns true and reports a change, which restarts
        /// auto-sync with the new values; a rebuild request is checked separately afterwards.
        /// </summary>
        private void BtnSettings_Click(object? sender, RoutedEventArgs e)
        {
            var dlg = new SettingsWindow(_settings) { Owner = this };
            var dialogResult = dlg.ShowDialog();
            if (dialogResult == true && dlg.SettingsChanged)
            {
                _settings = dlg.Settings;
                SetupAutoSync();
                txtStatus.Text = _settings.AutoSyncEnabled
                    ? $"✅ Auto-Sync alle {_settings.AutoSyncIntervalMinutes} Min."
                    : "ℹ Auto-Sync ist deaktiviert – manuell mit Sync-Button.";
            }
            if (dialogResult == true && dlg.RebuildRequested)
            {
                RebuildDatabase();
            }
        }

        /// <summary>
        /// After the license dialog closes, the status is fetched again so UpdateStats shows any
        /// activation.
        /// </summary>
        private async void BtnRegister_Click(object? sender, RoutedEventArgs e)
        {
            var license = App.License;
            new LicenseWindow(license, license.CurrentStatus) { Owner = this }.ShowDialog();
            await license.GetStatusAsync();
            UpdateStats();
        }

        /// <summary>
        /// After confirmation, replaces the whole database with one rebuilt from the stored .eml
        /// files. Everything that uses the old database is shut down first, then the files are
        /// deleted, new services are created and the importer re-indexes the storage folder. If
        /// deletion keeps failing, the old database is reopened and the method stops.
        /// </summary>
        private async void RebuildDatabase()
        {
            var confirm = MessageBox.Show(
                "Datenbank wird gelöscht und aus den vorhandenen EML-Dateien neu aufgebaut.\n\n" +
                "Die EML-Dateien bleiben erhalten, die Dateinamen werden mit neuen IDs aktualisiert.\n\n" +
                "Fortfahren?",
                "Datenbank neu aufbauen", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            try
            {
                // Timer, sync and service are stopped in this order, so no background sync keeps
                // using the database while it is disposed.
                _autoSyncTimer?.Stop();
                _syncService?.CancelSync();
                _syncService?.Dispose();
                _syncService = null;

                if (_webViewInitialized)
                {
                    try { webPreview.CoreWebView2.NavigateToString("<html><body></body></html>"); } catch { }
                }

                App.Database.Dispose();

                // Pooled SQLite connections and objects awaiting finalization can keep the file
                // open; clearing the pools and forcing two collections around the finalizer wait
                // releases them before the delete.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();

                var dbPath = AppConfig.DatabasePath;
                bool deleted = false;
                // Up to five attempts, each after a 500 ms sleep on the calling thread, so five
                // failures take about 2.5 seconds. The -wal and -shm files are SQLite's
                // write-ahead log and shared-memory files and go with the main file; deleted
                // becomes true only when all three deletes succeed.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    System.Threading.Thread.Sleep(500);
                    try
                    {
                        if (File.Exists(dbPath)) File.Delete(dbPath);
                        var walPath = dbPath + "-wal";
                        var shmPath = dbPath + "-shm";
                        if (File.Exists(walPath)) File.Delete(walPath);
                        if (File.Exists(shmPath)) File.Delete(shmPath);
                        deleted = true;
                        break;
                    }
                    catch { /* retry */ }
                }

                // When the file stays locked, the same path is opened again and the importer, sync
                // service and auto-sync are recreated so the app keeps working, and the rebuild is
                // dropped.
                if (!deleted)
                {
                    MessageBox.Show(
                        "Die Datenbank-Datei ist noch gesperrt.\n\n" +
                        "Bitte schließen Sie MyMail-Finder, löschen Sie die Datei manuell:\n" +
                        dbPath + "\n\nund starten Sie die Anwendung neu.",
                        "Datei gesperrt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    App.Database = new DatabaseService(dbPath);
                    App.Database.Initialize();
                    App.Importer = new EmailImportService(App.Database, App.Parser, AppConfig.EmlStoragePath);
                    _syncService = CreateSyncService();
                    SetupAutoSync();
                    return;
                }

                // On success every service tied to the old database is recreated, including the
                // license service, whose status is fetched before continuing.
                App.Database = new DatabaseService(dbPath);
                App.Database.Initialize();
                App.Importer = new EmailImportService(App.Database, App.Parser, AppConfig.EmlStoragePath);
                App.License = new LicenseService(AppConfig.ApiBaseUrl);
                await App.License.GetStatusAsync();

                _syncService = CreateSyncService();
            }
            catch (Exception ex)
            {
                // Any failure during teardown or recreation ends the method before re-indexing
                // begins.
                MessageBox.Show($"Fehler beim Löschen der Datenbank:\n{ex.Message}",
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A new database has no accounts, so the reserved import account is created again to
            // own the rebuilt emails.
            var manAccountId = EnsureManualImportAccount();

            // Sync and import stay disabled until the rebuild ends; the finally block re-enables
            // them and restores auto-sync, list, stats and dropdowns.
            btnSync.IsEnabled = false;
            btnImport.IsEnabled = false;

            try
            {
                var progress = new Progress<ImportProgress>(p =>
                    txtStatus.Text = $"Rebuild: {p.Current}/{p.Total} – {p.ImportedCount} indexiert, {p.SkippedCount} übersprungen");

                // RebuildFromStorageAsync re-indexes the stored .eml files under the import
                // account; its progress reaches the status bar on the UI thread through
                // Progress<T>.
                var result = await App.Importer.RebuildFromStorageAsync(
                    manAccountId, "rebuild@local", progress);

                // N0 formats the counts with the current culture's thousands separators.
                txtStatus.Text = $"✅ Rebuild fertig: {result.ImportedCount:N0} Emails indexiert, {result.SkippedCount:N0} übersprungen von {result.TotalFiles:N0} Dateien";

                MessageBox.Show(
                    $"Datenbank neu aufgebaut!\n\n" +
                    $"✅ {result.ImportedCount:N0} Emails indexiert\n" +
                    $"⏭ {result.SkippedCount:N0} übersprungen",
                    "Rebuild abgeschlossen", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Fehler beim Rebuild:\n{ex.Message}",
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSync.IsEnabled = true;
                btnImport.IsEnabled = true;
                SetupAutoSync();
                LoadRecentEmails();
                UpdateStats();
                PopulateFilterDropdowns();
            }
        }

        /// <summary>
        /// Opens the HTML body in the default browser. The file from PrepareHtmlFile is used when
        /// it exists; otherwise the raw HTML is written to a temp file named after the email Id,
        /// wrapped in a page with a UTF-8 meta tag and the encoded subject as title unless it
        /// already contains a meta tag anywhere.
        /// </summary>
        private void OpenInBrowser(Email email)
        {
            try
            {
                string? htmlFile = null;
                if (_htmlPreview != null)
                {
                    string? originalEmlFullPath = null;
                    if (!string.IsNullOrEmpty(email.EmlFileName))
                        originalEmlFullPath = System.IO.Path.Combine(AppConfig.EmlStoragePath, email.EmlFileName);

                    htmlFile = _htmlPreview.PrepareHtmlFile(email.BodyHtml!, originalEmlFullPath, email.Id);
                }

                if (htmlFile != null && File.Exists(htmlFile))
                {
                    Process.Start(new ProcessStartInfo(htmlFile) { UseShellExecute = true });
                }
                else
                {
                    var html = email.BodyHtml!;
                    if (!html.Contains("<meta", StringComparison.OrdinalIgnoreCase))
                    {
                        html = $"<html><head><meta charset=\"utf-8\"><title>{System.Net.WebUtility.HtmlEncode(email.Subject)}</title></head><body>{html}</body></html>";
                    }
                    var tempPath = Path.Combine(Path.GetTempPath(), $"MyMailFinder_{email.Id}.html");
                    File.WriteAllText(tempPath, html, System.Text.Encoding.UTF8);
                    Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
                }
                txtStatus.Text = "🌍 Im Browser geöffnet – Rechtsklick → Übersetzen";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Fehler:\n{ex.Message}", "MyMail-Finder",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the stored .eml with its associated program. A missing file is reported with its
        /// full path; if starting the program throws, the user is offered the browser instead,
        /// which opens only when an HTML body exists.
        /// </summary>
        private void OpenEmlFile(Email email)
        {
            var emlPath = System.IO.Path.Combine(AppConfig.EmlStoragePath, email.EmlFileName!);
            if (!File.Exists(emlPath))
            {
                MessageBox.Show($"Datei nicht gefunden:\n{emlPath}", "MyMail-Finder",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(emlPath) { UseShellExecute = true });
                txtStatus.Text = "📧 In Email-Client geöffnet – Strg+Doppelklick für Browser";
            }
            catch (Exception)
            {
                var choice = MessageBox.Show(
                    "Kein Email-Programm für .eml Dateien gefunden.\n\n" +
                    "Möchten Sie die Email stattdessen im Browser öffnen?",
                    "MyMail-Finder", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (choice == MessageBoxResult.Yes && !string.IsNullOrEmpty(email.BodyHtml))
                    OpenInBrowser(email);
            }
        }

        /// <summary>
        /// Opens the appointment dialog for the selected email. A confirmed result becomes the due
        /// date only when the email has none yet, saved with the existing notes; the event goes to
        /// Google Calendar only when the dialog asks for it, otherwise the status just confirms the
        /// follow-up time.
        /// </summary>
        private async void BtnGoogleCalendar_Click(object? sender, RoutedEventArgs e)
        {
            if (_selectedEmail == null) return;

            var verbunden = App.GoogleCalendar.IstVerbunden();
            var dialog = new TerminDialog(_selectedEmail, verbunden) { Owner = this };

            if (dialog.ShowDialog() != true || dialog.Ergebnis == null)
                return;

            // Automatisch als Due Date setzen
            if (!_selectedEmail.DueDate.HasValue)
            {
                _selectedEmail.DueDate = dialog.Ergebnis.StartZeit;
                App.Database.SaveNotes(_selectedEmail.Id, _selectedEmail.Notes, _selectedEmail.DueDate);
                SyncDueDateFelder(_selectedEmail);
                btnDueDateClear.Visibility = Visibility.Visible;
                // Items.Refresh redraws the rows so the list shows the new due date.
                lstEmails.Items.Refresh();
            }

            if (dialog.InGoogleCalendarEintragen)
            {
                txtStatus.Text = "⏳ Termin wird in Google Calendar eingetragen ...";
                var ok = await App.GoogleCalendar.TerminErstellenAsync(dialog.Ergebnis);
                txtStatus.Text = ok
                    ? $"✅ Termin eingetragen: {dialog.Ergebnis.Betreff} · {dialog.Ergebnis.StartZeit:dd.MM.yyyy HH:mm}"
                    : "⚠ Google Calendar: Termin konnte nicht erstellt werden.";
            }
            else
            {
                txtStatus.Text = $"📅 Wiedervorlage gespeichert: {dialog.Ergebnis.StartZeit:dd.MM.yyyy HH:mm}";
            }
        }

        private void BtnDeleteEmail_Click(object? sender, RoutedEventArgs e) => DeleteSelectedEmails();

        private void CtxDelete_Click(object? sender, RoutedEventArgs e) => DeleteSelectedEmails();

        private void CtxOpenInBrowser_Click(object? sender, RoutedEventArgs e)
        {
            if (_selectedEmail != null) OpenInBrowser(_selectedEmail);
        }

        private void CtxOpenEml_Click(object? sender, RoutedEventArgs e)
        {
            if (_selectedEmail != null) OpenEmlFile(_selectedEmail);
        }

        private void CtxCopyPath_Click(object? sender, RoutedEventArgs e) => BtnCopyPath_Click(sender, e);

        private void BtnShowThread_Click(object? sender, RoutedEventArgs e) => ShowThread();

        private void CtxShowThread_Click(object? sender, RoutedEventArgs e) => ShowThread();

        /// <summary>
        /// Replaces the list with the selected email's thread from GetThread and marks it as a
        /// custom view, so sync completions leave it in place. The subject for the status bar has
        /// the reply and forward prefixes removed wherever they occur, e.g. "Re: AW: Offer" becomes
        /// "Offer". With more than one email, the status shows the sent dates of the first and last
        /// entries in the order returned.
        /// </summary>
        private void ShowThread()
        {
            if (_selectedEmail == null) return;

            _isCustomView = true;
            var thread = App.Database.GetThread(_selectedEmail);

            var clean = _selectedEmail.Subject
                .Replace("Re: ", "")
                .Replace("AW: ", "")
                .Replace("Fwd: ", "")
                .Replace("WG: ", "")
                .Trim();

            lstEmails.ItemsSource = thread;

            if (thread.Count <= 1)
            {
                txtListHeader.Text = "1 Email im Vorgang";
                txtStatus.Text = "🧵 Kein weiterer Schriftverkehr zu dieser Email gefunden.";
                return;
            }

            var first = thread.First();
            var last = thread.Last();
            txtListHeader.Text = $"{thread.Count} Emails im Vorgang";
            txtStatus.Text = $"🧵 Vorgang: {thread.Count} Emails · {first.SentDateDisplay} – {last.SentDateDisplay} · {clean}";
        }

        private void LstEmails_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
                DeleteSelectedEmails();
        }

        /// <summary>
        /// Scrolls a fixed 20 offset units per wheel event in the wheel's direction, whatever the
        /// size of the delta: a delta of -120 moves down by 20. The new offset is clamped between 0
        /// and ScrollableHeight, and the event is marked handled so the default scrolling does not
        /// run as well.
        /// </summary>
        private void LstEmails_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = FindVisualChild<ScrollViewer>(lstEmails);
            if (scrollViewer == null) return;

            var newOffset = scrollViewer.VerticalOffset - (Math.Sign(e.Delta) * 20);
            if (newOffset < 0) newOffset = 0;
            if (newOffset > scrollViewer.ScrollableHeight)
                newOffset = scrollViewer.ScrollableHeight;

            scrollViewer.ScrollToVerticalOffset(newOffset);
            e.Handled = true;
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first descendant of type T,
        /// checking each child before that child's own descendants.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    return match;
                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }
            return null;
        }

        /// <summary>
        /// Deletes every selected email after one confirmation. For each one the server delete is
        /// tried first through its account; a false result or an exception only counts as a server
        /// failure, and the local row and .eml file are removed regardless. Local failures are
        /// collected and shown together, then the list is refreshed with the current filters.
        /// </summary>
        private async void DeleteSelectedEmails()
        {
            // The selection is copied into a list before anything changes the list view.
            var selected = lstEmails.SelectedItems.Cast<Email>().ToList();
            if (selected.Count == 0) return;

            var msg = selected.Count == 1
                ? $"Email löschen?\n\n\"{selected[0].Subject}\"\n\nDie Email wird lokal und endgültig vom Mailserver entfernt."
                : $"{selected.Count} Emails löschen?\n\nDie Emails werden lokal und endgültig vom Mailserver entfernt.";

            if (MessageBox.Show(msg, "Email löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The preview is cleared and blanked before the loop, so it no longer shows an email
            // that is being deleted.
            ClearPreview();
            if (_webViewInitialized) webPreview.CoreWebView2.NavigateToString("<html><body></body></html>");

            int deleted = 0;
            int serverFailed = 0;
            List<string> localErrors = new();

            foreach (var email in selected)
            {
                try
                {
                    var account = App.Database.GetAccounts().FirstOrDefault(a => a.Id == email.AccountId);
                    if (account != null)
                    {
                        var serverOk = await App.Sync.DeleteFromServerAsync(
                            account, email.MessageId, email.Folder);
                        if (!serverOk)
                            serverFailed++;
                    }
                }
                catch (Exception)
                {
                    serverFailed++;
                }

                try
                {
                    // DeleteEmail returns the stored .eml file name, and that file is then removed
                    // from storage; deleted counts only emails whose local removal did not throw.
                    var emlFileName = App.Database.DeleteEmail(email.Id);
                    if (!string.IsNullOrEmpty(emlFileName))
                    {
                        var emlPath = System.IO.Path.Combine(AppConfig.EmlStoragePath, emlFileName);
                        if (File.Exists(emlPath)) File.Delete(emlPath);
                    }
                    deleted++;
                }
                catch (Exception ex)
                {
                    var detail = $"{ex.GetType().Name}: {ex.Message}";
                    localErrors.Add(detail);
                }
            }

            if (localErrors.Count > 0)
                MessageBox.Show($"Lokales Löschen fehlgeschlagen:\n\n" + string.Join("\n", localErrors),
                    "Fehler beim Löschen", MessageBoxButton.OK, MessageBoxImage.Warning);

            if (serverFailed > 0)
                txtStatus.Text = $"🗑 {deleted} Email(s) lokal gelöscht · {serverFailed} auf Server nicht gefunden";
            else
                txtStatus.Text = $"🗑 {deleted} Email(s) gelöscht (lokal + Server)";

            PerformSearch();
            UpdateStats();
        }

        /// <summary>
        /// Splits the due date into date and time text, or empties both fields when there is no due
        /// date.
        /// </summary>
        private void SyncDueDateFelder(Email? email)
        {
            if (email != null && email.DueDate.HasValue)
            {
                txtDueDate.Text = email.DueDate.Value.ToString("dd.MM.yyyy");
                txtDueTime.Text = email.DueDate.Value.ToString("HH:mm");
            }
            else
            {
                txtDueDate.Text = "";
                txtDueTime.Text = "";
            }
        }

        /// <summary>
        /// Saves the notes typed into a row's TextBox when it loses focus. The TextBox Tag must
        /// hold the email Id as a long; the email with that Id is looked up in the current list,
        /// its Notes are updated in memory and saved with its unchanged due date.
        /// </summary>
        private void Notes_LostFocus(object? sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb) return;

            long emailId;
            if (tb.Tag is long id)
                emailId = id;
            else
                return;

            var email = (lstEmails.ItemsSource as IEnumerable<Email>)?
                .FirstOrDefault(e => e.Id == emailId);

            if (email == null) return;

            try
            {
                email.Notes = tb.Text;
                App.Database.SaveNotes(email.Id, email.Notes, email.DueDate);
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"⚠ Notiz konnte nicht gespeichert werden: {ex.Message}";
            }
        }

        /// <summary>
        /// Normalizes the typed date, then saves; the time handler does the same, so either field
        /// losing focus saves both.
        /// </summary>
        private void TxtDueDate_LostFocus(object sender, RoutedEventArgs e)
        {
            txtDueDate.Text = KorrigiereDatum(txtDueDate.Text);
            SpeichereDueDate();
        }

        private void TxtDueTime_LostFocus(object sender, RoutedEventArgs e)
        {
            txtDueTime.Text = KorrigiereUhrzeit(txtDueTime.Text);
            SpeichereDueDate();
        }

        /// <summary>
        /// Keeps a valid dd.MM.yyyy entry unchanged and otherwise rebuilds one from the digits
        /// alone, adding the current year where none is given: "5.3" gives 05.03, "5.12" gives
        /// 05.12, "1203" gives 12.03, six digits put "20" before a two-digit year, eight digits are
        /// day, month and year. Other digit counts return the input unchanged, and nothing is
        /// validated here, so "3512" becomes 35.12 and SpeichereDueDate then rejects it.
        /// </summary>
        private static string KorrigiereDatum(string eingabe)
        {
            if (string.IsNullOrWhiteSpace(eingabe)) return "";
            if (DateTime.TryParseExact(eingabe, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _)) return eingabe;
            var ziffern = new string(eingabe.Where(char.IsDigit).ToArray());
            int jahr = DateTime.Today.Year;

            try
            {
                if (ziffern.Length == 2) return $"0{ziffern[0]}.0{ziffern[1]}.{jahr}";
                if (ziffern.Length == 3) return $"0{ziffern[0]}.{ziffern[1..3]}.{jahr}";
                if (ziffern.Length == 4) return $"{ziffern[..2]}.{ziffern[2..4]}.{jahr}";
                if (ziffern.Length == 6) return $"{ziffern[..2]}.{ziffern[2..4]}.20{ziffern[4..6]}";
                if (ziffern.Length == 8) return $"{ziffern[..2]}.{ziffern[2..4]}.{ziffern[4..8]}";
                return eingabe;
            }
            catch { return eingabe; }
        }

        /// <summary>
        /// A time with a colon that TimeSpan accepts stays unchanged; the colon is required because
        /// TimeSpan.TryParse reads a bare "14" as 14 days. Otherwise the digit count decides: "9"
        /// gives 09:00, "14" gives 14:00, "930" gives 09:30, "1415" gives 14:15, and other counts
        /// return the input.
        /// </summary>
        private static string KorrigiereUhrzeit(string eingabe)
        {
            if (string.IsNullOrWhiteSpace(eingabe)) return "";
            if (TimeSpan.TryParse(eingabe, out _) && eingabe.Contains(':')) return eingabe;
            var ziffern = new string(eingabe.Where(char.IsDigit).ToArray());
            return ziffern.Length switch
            {
                1 => $"0{ziffern}:00",
                2 => $"{ziffern}:00",
                3 => $"0{ziffern[0]}:{ziffern[1..3]}",
                4 => $"{ziffern[..2]}:{ziffern[2..]}",
                _ => eingabe,
            };
        }

        /// <summary>
        /// Writes the two fields into the selected email's due date. An empty date clears it, and a
        /// date not in dd.MM.yyyy stops with a warning and saves nothing. An empty or unparsable
        /// time leaves midnight, because TryParse sets the out value to zero on failure. In every
        /// other case notes and due date are saved together and the list is redrawn.
        /// </summary>
        private void SpeichereDueDate()
        {
            if (_selectedEmail == null) return;

            if (string.IsNullOrWhiteSpace(txtDueDate.Text))
            {
                _selectedEmail.DueDate = null;
                btnDueDateClear.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (!DateTime.TryParseExact(txtDueDate.Text, "dd.MM.yyyy",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var date))
                {
                    txtStatus.Text = "⚠ Ungültiges Datum – Format: TT.MM.JJJJ";
                    return;
                }

                var time = TimeSpan.Zero;
                if (!string.IsNullOrWhiteSpace(txtDueTime.Text))
                    TimeSpan.TryParse(txtDueTime.Text, out time);

                _selectedEmail.DueDate = date.Add(time);
                btnDueDateClear.Visibility = Visibility.Visible;
                txtStatus.Text = $"Wiedervorlage gespeichert: {_selectedEmail.DueDate:dd.MM.yyyy HH:mm}";
            }

            App.Database.SaveNotes(_selectedEmail.Id, _selectedEmail.Notes, _selectedEmail.DueDate);
            lstEmails.Items.Refresh();
        }

        /// <summary>
        /// Clears the due date in memory, in the fields and in the database, keeping the notes.
        /// </summary>
        private void BtnDueDateClear_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedEmail == null) return;

            _selectedEmail.DueDate = null;
            txtDueDate.Text = "";
            txtDueTime.Text = "";
            btnDueDateClear.Visibility = Visibility.Collapsed;

            App.Database.SaveNotes(_selectedEmail.Id, _selectedEmail.Notes, null);
            lstEmails.Items.Refresh();
            txtStatus.Text = "Wiedervorlage gelöscht";
        }

        #endregion

        #region Stats

        /// <summary>
        /// Shows the counters with thousands separators and the license state: licensed hides the
        /// register button, trial shows the days left, and any other mode is shown as expired. Any
        /// exception is swallowed, leaving whatever was already displayed.
        /// </summary>
        private void UpdateStats()
        {
            try
            {
                var stats = App.Database.GetStats();
                txtStatTotal.Text = stats.TotalEmails.ToString("N0");
                txtStatIncoming.Text = stats.IncomingCount.ToString("N0");
                txtStatOutgoing.Text = stats.OutgoingCount.ToString("N0");
                txtStatAttachments.Text = stats.WithAttachments.ToString("N0");

                var status = App.License.CurrentStatus;
                if (status.Mode == LicenseMode.Licensed)
                {
                    txtStatLicense.Text = "✅ Lizenziert";
                    txtStatLicenseDetail.Text = "Unbegrenzt";
                    btnRegister.Visibility = Visibility.Collapsed;
                }
                else if (status.Mode == LicenseMode.Trial)
                {
                    txtStatLicense.Text = "🕐 Test";
                    txtStatLicenseDetail.Text = $"noch {status.DaysLeft} Tag(e)";
                    btnRegister.Visibility = Visibility.Visible;
                }
                else
                {
                    txtStatLicense.Text = "⚠ Abgelaufen";
                    txtStatLicenseDetail.Text = "Lizenz erforderlich";
                    btnRegister.Visibility = Visibility.Visible;
                }
            }
            catch { }
        }

        #endregion

        #region Anwendungswechsel

        /// <summary>
        /// Brings to the front the first running process with the given name that has a main window
        /// handle, restoring it first when it is minimized; if no such process exists or a call
        /// throws, nothing happens.
        /// </summary>
        private void LogoSwitch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var proc = Process.GetProcessesByName("DokuSucheLite")
                    .FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero);
                if (proc == null) return;
                var hwnd = proc.MainWindowHandle;
                if (IsIconic(hwnd))
                    ShowWindow(hwnd, SW_RESTORE);
                SetForegroundWindow(hwnd);
            }
            catch { }
        }

        #endregion
    }
}
