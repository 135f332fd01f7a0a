/*
 * Edits the auto-sync settings on a separate copy and shows read-only statistics about the mail
 * database and EML store. The controls are filled in the Loaded handler. Saving writes the copy
 * and closes with a true result, and cancel closes with false. The rebuild button also closes with
 * true but sets only RebuildRequested, leaving SettingsChanged false and nothing saved, so callers
 * must check both flags to know which action was chosen.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using MyMailFinder.Models;

namespace MyMailFinder.Views
{
    public partial class SettingsWindow : Window
    {
        public AppSettings Settings { get; private set; }
        public bool SettingsChanged { get; private set; }
        public bool RebuildRequested { get; private set; }

        public SettingsWindow(AppSettings current)
        {
            InitializeComponent();
            // Only the two auto-sync values are carried into a new instance, so edits here never
            // touch the caller's object; the caller has to read Settings afterwards.
            Settings = new AppSettings
            {
                AutoSyncEnabled = current.AutoSyncEnabled,
                AutoSyncIntervalMinutes = current.AutoSyncIntervalMinutes
            };
            Loaded += SettingsWindow_Loaded;
        }

        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadUI();
            LoadInfo();
        }

        // ── UI laden ─────────────────────────────────────────────────────────

        private void LoadUI()
        {
            chkAutoSyncEnabled.IsChecked = Settings.AutoSyncEnabled;

            // Interval items are matched by their Tag text: 15 minutes selects the item whose Tag
            // is "15". A value with no matching item falls back to the second entry.
            var targetTag = Settings.AutoSyncIntervalMinutes.ToString();
            ComboBoxItem? selected = null;
            foreach (var item in cmbInterval.Items)
            {
                if (item is ComboBoxItem ci && ci.Tag?.ToString() == targetTag)
                {
                    selected = ci;
                    break;
                }
            }
            if (selected != null)
                cmbInterval.SelectedItem = selected;
            else
                cmbInterval.SelectedIndex = 1;

            UpdateIntervalEnabled();
        }

        private void LoadInfo()
        {
            try
            {
                var stats = App.Database.GetStats();
                // The period line is added only when both the oldest and newest dates are known.
                var dateInfo = stats.OldestDate.HasValue && stats.NewestDate.HasValue
                    ? $"\nZeitraum:       {stats.OldestDate:dd.MM.yyyy} – {stats.NewestDate:dd.MM.yyyy}"
                    : "";

                int emlCount = 0;
                // A missing or unreadable storage folder leaves the EML count at 0 rather than
                // failing the whole info block.
                try { emlCount = Directory.GetFiles(AppConfig.EmlStoragePath, "*.eml").Length; }
                catch { }

                txtInfo.Text =
                    $"Emails:         {stats.TotalEmails:N0}\n" +
                    $"EML-Dateien:    {emlCount:N0}\n" +
                    $"Eingehend:      {stats.IncomingCount:N0}\n" +
                    $"Ausgehend:      {stats.OutgoingCount:N0}\n" +
                    $"Mit Anhängen:   {stats.WithAttachments:N0}" +
                    dateInfo + "\n\n" +
                    $"Datenbank:      {AppConfig.DatabasePath}\n" +
                    $"EML-Speicher:   {AppConfig.EmlStoragePath}";
            }
            catch (Exception ex)
            {
                txtInfo.Text = "Info konnte nicht geladen werden: " + ex.Message;
            }
        }

        // ── Auto-Sync Panel ───────────────────────────────────────────────────

        private void ChkAutoSyncEnabled_Changed(object sender, RoutedEventArgs e)
        {
            UpdateIntervalEnabled();
        }

        private void UpdateIntervalEnabled()
        {
            // Returns while pnlInterval is still null, for example if the checkbox event fires
            // before the panel has been created.
            if (pnlInterval == null) return;
            bool enabled = chkAutoSyncEnabled.IsChecked == true;
            pnlInterval.IsEnabled = enabled;
            pnlInterval.Opacity = enabled ? 1.0 : 0.4;
        }

        // ── Speichern / Abbrechen ─────────────────────────────────────────────

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            Settings.AutoSyncEnabled = chkAutoSyncEnabled.IsChecked == true;

            // The interval is replaced only by a positive integer Tag; otherwise the value copied
            // from the caller is kept.
            if (cmbInterval.SelectedItem is ComboBoxItem ci && ci.Tag != null
                && int.TryParse(ci.Tag.ToString(), out int minutes) && minutes > 0)
            {
                Settings.AutoSyncIntervalMinutes = minutes;
            }

            Settings.Save();
            SettingsChanged = true;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// A rebuild needs an explicit Yes, and the default button is No, so pressing Enter alone
        /// does not start one.
        /// </summary>
        private void BtnRebuild_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(this,
                "⚠ ACHTUNG – Diese Aktion kann nicht rückgängig gemacht werden!\n\n" +
                "Die Datenbank wird gelöscht und komplett aus den EML-Dateien neu aufgebaut.\n\n" +
                "Dabei gehen UNWIDERRUFLICH verloren:\n" +
                "  • Alle Notizen zu Emails\n" +
                "  • Alle Markierungen und Tags\n" +
                "  • Alle manuellen Zuordnungen\n\n" +
                "Die EML-Dateien selbst bleiben erhalten.\n\n" +
                "Möchtest du wirklich fortfahren?",
                "Datenbank neu aufbauen – letzte Warnung",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (result != MessageBoxResult.Yes)
                return;

            RebuildRequested = true;
            DialogResult = true;
            Close();
        }
    }
}
