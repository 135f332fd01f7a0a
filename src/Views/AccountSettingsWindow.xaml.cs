/*
 * Dialog that creates a new IMAP account, or edits the one assigned to EditAccount, which OnLoaded
 * reads once after construction. For a new address, leaving the email box fills server, port and
 * SSL from provider detection. In this code, Save becomes enabled after a successful connection
 * test, or at once in edit mode. Saving encrypts the typed password with CredentialService, writes
 * through App.Database, exposes the result as CreatedAccount and closes with DialogResult true.
 * Colour swatches are built in code and share _selectedColor, which decides which swatch gets the
 * thick black border.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MyMailFinder.Views
{
    public partial class AccountSettingsWindow : Window
    {
        // Null = "Neues Konto" mode.
        // Non-null = edit existing (UPDATE instead of INSERT).
        public Models.Account? EditAccount { get; set; }
        /// <summary>
        /// Set only after a successful save. In edit mode it is the very same instance as
        /// EditAccount.
        /// </summary>
        public Models.Account? CreatedAccount { get; private set; }

        /// <summary>
        /// Matches one palette entry exactly, so a new account starts with that swatch highlighted.
        /// </summary>
        private string _selectedColor = "#1565C0";

        // Preset color palette
        private static readonly string[] PaletteColors =
        [
            "#ff0000","#E67C00", "#F9A825", "#FFFF00",
            "#43A047","#00FF00", "#00ACC1", "#1565C0",
            "#5E35B1","#D81B60", "#546E7A", "#4E342E",
        ];

        public AccountSettingsWindow()
        {
            InitializeComponent();
            BuildColorPalette();
            // Population is deferred to Loaded because EditAccount is assigned after the
            // constructor runs.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (EditAccount is not null)
            {
                // Edit mode – populate fields
                Title = "Konto bearbeiten";
                txtTitle.Text = "Email-Konto bearbeiten";
                txtEmail.Text = EditAccount.EmailAddress;
                txtDisplayName.Text = EditAccount.DisplayName;
                txtImapServer.Text = EditAccount.ImapServer;
                txtImapPort.Text = EditAccount.ImapPort.ToString();
                chkSsl.IsChecked = EditAccount.UseSsl;
                txtUsername.Text = EditAccount.ImapUsername;
                txtFolders.Text = EditAccount.FoldersToSync;
                // A colour outside the palette highlights no swatch, but it is saved back
                // unchanged unless a swatch is clicked.
                _selectedColor = EditAccount.AccountColor!;
                // Update swatches after VisualTree is fully built
                Dispatcher.InvokeAsync(RefreshColorSelection, System.Windows.Threading.DispatcherPriority.Loaded);
                btnSave.IsEnabled = true;   // no mandatory re-test for edits
                // The password box stays empty here, and BtnSave_Click then keeps the stored
                // credential.
                txtAutoDetect.Text = "✏ Bearbeitungsmodus – Passwort nur eingeben, wenn es geändert werden soll";
                txtAutoDetect.Foreground = new SolidColorBrush(Colors.Gray);
            }
            else
            {
                txtEmail.Focus();
            }
        }

        private void BuildColorPalette()
        {
            foreach (var hex in PaletteColors)
            {
                // Tag carries the hex string, which the click handler and RefreshColorSelection
                // compare against _selectedColor.
                var swatch = new Border
                {
                    Width = 30,
                    Height = 30,
                    Margin = new Thickness(3),
                    CornerRadius = new CornerRadius(4),
                    Background = BrushFromHex(hex),
                    Cursor = Cursors.Hand,
                    Tag = hex
                };

                // Set border directly (avoid XAML style binding issues)
                UpdateSwatchBorder(swatch, hex);

                // One click changes the shared selection, then re-borders every swatch so the
                // previous one loses its highlight.
                swatch.MouseLeftButtonDown += (s, _) =>
                {
                    _selectedColor = (string)((Border)s!).Tag;
                    RefreshColorSelection();
                };

                colorPanel.Children.Add(swatch);
            }
        }

        private void RefreshColorSelection()
        {
            // The foreach casts each child to Border, so colorPanel must hold only swatches or an
            // InvalidCastException follows.
            foreach (Border b in colorPanel.Children)
            {
                var hex = (string)b.Tag;
                UpdateSwatchBorder(b, hex);
            }
        }

        private void UpdateSwatchBorder(Border b, string hex)
        {
            // Ordinal comparison, so "#1565c0" would not match the palette's "#1565C0".
            bool selected = hex == _selectedColor;
            b.BorderThickness = selected ? new Thickness(3) : new Thickness(1);
            b.BorderBrush = selected
                ? new SolidColorBrush(Colors.Black)
                : new SolidColorBrush(Color.FromRgb(200, 200, 200));
        }

        /// <summary>
        /// Any string ColorConverter rejects falls back to SteelBlue instead of throwing.
        /// </summary>
        private static SolidColorBrush BrushFromHex(string hex)
        {
            try { return new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!); }
            catch { return new SolidColorBrush(Colors.SteelBlue); }
        }

        private void TxtEmail_LostFocus(object sender, RoutedEventArgs e)
        {
            // Skipped in edit mode so that stored server settings are not overwritten by
            // detection.
            if (EditAccount is not null) return;

            string email = txtEmail.Text.Trim();
            // Only the presence of '@' is checked. Full address validation is left to the server
            // test.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return;

            var provider = Models.Account.DetectProvider(email);
            if (provider is { } v)
            {
                txtImapServer.Text = v.Server;
                txtImapPort.Text = v.Port.ToString();
                chkSsl.IsChecked = true;
                string domain = email.Split('@').Last();
                txtAutoDetect.Text = $"✅ {domain} erkannt – IMAP-Einstellungen automatisch ausgefüllt";
                txtAutoDetect.Foreground = new SolidColorBrush(Colors.Green);

                // Auto-fill display name
                if (string.IsNullOrWhiteSpace(txtDisplayName.Text))
                    txtDisplayName.Text = email.Split('@').First();

                bool isGmail = domain is "gmail.com" or "googlemail.com";
                if (isGmail)
                    txtAutoDetect.Text += "\nHinweis: Gmail benötigt ein App-Passwort (Google-Konto → Sicherheit → App-Passwörter)";
            }
            else
            {
                txtAutoDetect.Text = "⚠ Provider nicht erkannt – bitte IMAP-Einstellungen manuell eingeben";
                txtAutoDetect.Foreground = new SolidColorBrush(Colors.Orange);
            }
        }

        /// <summary>
        /// Event handlers must be async void. Every failure, including int.Parse on a non-numeric
        /// port (FormatException), lands in the catch below rather than escaping.
        /// </summary>
        private async void BtnTest_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInputs(true)) return;

            // Disabling the button blocks overlapping tests. The finally block restores it on
            // every path.
            btnTest.IsEnabled = false;
            btnTest.Content = "⏳ Teste...";
            borderTestResult.Visibility = Visibility.Visible;
            txtTestResult.Text = "Verbindung wird getestet...";
            borderTestResult.Background = new SolidColorBrush(Color.FromRgb(240, 240, 240));

            try
            {
                // Temporary service used only for the connection test
                var svc = new Services.ImapSyncService(App.Database, App.Parser, AppConfig.EmlStoragePath);
                // Falls back to the email address when no separate IMAP user name is given.
                string username = !string.IsNullOrWhiteSpace(txtUsername.Text)
                    ? txtUsername.Text.Trim()
                    : txtEmail.Text.Trim();

                var result = await svc.TestConnectionAsync(
                    txtImapServer.Text.Trim(),
                    int.Parse(txtImapPort.Text.Trim()),
                    chkSsl.IsChecked == true,
                    username, txtPassword.Password,
                    Models.AuthType.Password);

                if (result.Success)
                {
                    borderTestResult.Background = new SolidColorBrush(Color.FromRgb(220, 250, 220));
                    string folders = string.Join(", ", result.Folders.Select(f => f.FullName));
                    txtTestResult.Text = $"✅ Verbindung erfolgreich!\nVerfügbare Ordner: {folders}";

                    // Replaces whatever the user entered with INBOX plus the detected sent folder,
                    // separated by ';'.
                    if (result.DetectedSentFolder is not null)
                        txtFolders.Text = $"INBOX;{result.DetectedSentFolder}";

                    btnSave.IsEnabled = true;
                }
                else
                {
                    borderTestResult.Background = new SolidColorBrush(Color.FromRgb(250, 220, 220));
                    txtTestResult.Text = $"❌ Fehler: {result.ErrorMessage}";

                    // Provider-specific guidance when the login fails
                    if (result.ConnectOk && !result.AuthOk)
                    {
                        // Lowercased here, unlike in TxtEmail_LostFocus, so mixed-case domains
                        // still get the provider tips.
                        string domain = txtEmail.Text.Split('@').LastOrDefault()?.ToLower() ?? "";
                        bool webOrGmx = domain is "web.de" or "gmx.de" or "gmx.net";
                        if (webOrGmx)
                            txtTestResult.Text += "\n\nTipps für Web.de / GMX:\n• IMAP muss aktiviert sein (Einstellungen → POP3/IMAP Abruf)\n• Bei 2FA: App-Passwort verwenden";
                        else if (domain is "gmail.com" or "googlemail.com")
                            txtTestResult.Text += "\n\nTipps für Gmail:\n• App-Passwort erforderlich (Google-Konto → Sicherheit → App-Passwörter)";
                        else
                            txtTestResult.Text += "\n\nTipp: Prüfen Sie Passwort und Benutzername.";
                    }
                    // A failed test disables Save even in edit mode, where it started enabled.
                    btnSave.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                borderTestResult.Background = new SolidColorBrush(Color.FromRgb(250, 220, 220));
                txtTestResult.Text = $"❌ Fehler: {ex.Message}";
                btnSave.IsEnabled = false;
            }
            finally
            {
                btnTest.IsEnabled = true;
                btnTest.Content = "🔗 Verbindung testen";
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // A new account always needs a password. In edit mode a blank box means the stored
            // credential is kept.
            bool requirePassword = EditAccount is null || !string.IsNullOrWhiteSpace(txtPassword.Password);
            if (!ValidateInputs(requirePassword)) return;

            try
            {
                if (EditAccount is not null)
                {
                    // Update existing account – keep ID, update fields
                    EditAccount.EmailAddress = txtEmail.Text.Trim();
                    EditAccount.DisplayName = txtDisplayName.Text.Trim();
                    EditAccount.ImapUsername = txtUsername.Text.Trim();
                    EditAccount.ImapServer = txtImapServer.Text.Trim();
                    // A non-numeric port throws here and is reported by the catch as a save error.
                    EditAccount.ImapPort = int.Parse(txtImapPort.Text.Trim());
                    EditAccount.UseSsl = chkSsl.IsChecked == true;
                    EditAccount.FoldersToSync = txtFolders.Text.Trim();
                    EditAccount.AccountColor = _selectedColor;
                    // Only overwrite the stored credential when the user actually typed a new one
                    if (!string.IsNullOrWhiteSpace(txtPassword.Password))
                        EditAccount.EncryptedCredential = Services.CredentialService.Encrypt(txtPassword.Password);

                    // In this branch the account keeps its identity, and the update is written to
                    // the database.
                    App.Database.UpdateAccount(EditAccount);
                    CreatedAccount = EditAccount;
                }
                else
                {
                    // New account
                    string encrypted = Services.CredentialService.Encrypt(txtPassword.Password);
                    // Decrypt returns an empty string on a CryptographicException, so a DPAPI
                    // failure shows up as a mismatch and aborts before anything is stored.
                    if (Services.CredentialService.Decrypt(encrypted) != txtPassword.Password)
                    {
                        MessageBox.Show("Passwort-Verschlüsselung fehlgeschlagen.", "MyMail-Finder",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // New accounts are always password-authenticated and active.
                    var account = new Models.Account
                    {
                        EmailAddress = txtEmail.Text.Trim(),
                        DisplayName = txtDisplayName.Text.Trim(),
                        ImapUsername = txtUsername.Text.Trim(),
                        ImapServer = txtImapServer.Text.Trim(),
                        ImapPort = int.Parse(txtImapPort.Text.Trim()),
                        UseSsl = chkSsl.IsChecked == true,
                        AuthType = Models.AuthType.Password,
                        EncryptedCredential = encrypted,
                        FoldersToSync = txtFolders.Text.Trim(),
                        AccountColor = _selectedColor,
                        IsActive = true,
                    };
                    App.Database.InsertAccount(account);
                    CreatedAccount = account;
                }

                // Picks whichever branch ran: EditAccount when editing, otherwise the newly
                // inserted account.
                MessageBox.Show($"Konto {(EditAccount ?? CreatedAccount)!.EmailAddress} wurde gespeichert!",
                    "MyMail-Finder", MessageBoxButton.OK, MessageBoxImage.Information);
                // In WPF, setting DialogResult only works on a window opened with ShowDialog.
                // Otherwise it throws after the account was already written, and the catch reports
                // a save error.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Fehler beim Speichern:\n{ex.Message}", "MyMail-Finder",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Checks email, then server, then password, and stops at the first failure with one
        /// message, focusing that field. The port is not checked here, so parse errors surface in
        /// the callers' catch blocks.
        /// </summary>
        private bool ValidateInputs(bool requirePassword)
        {
            if (string.IsNullOrWhiteSpace(txtEmail.Text) || !txtEmail.Text.Contains('@'))
            {
                MessageBox.Show("Bitte gültige Email-Adresse eingeben.", "Validierung", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtEmail.Focus(); return false;
            }
            if (string.IsNullOrWhiteSpace(txtImapServer.Text))
            {
                MessageBox.Show("Bitte IMAP-Server eingeben.", "Validierung", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtImapServer.Focus(); return false;
            }
            if (requirePassword && string.IsNullOrWhiteSpace(txtPassword.Password))
            {
                MessageBox.Show("Bitte Passwort eingeben.", "Validierung", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtPassword.Focus(); return false;
            }
            return true;
        }
    }
}
