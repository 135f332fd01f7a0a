/*
 * Shows the licensing state passed in by the caller and lets the user enter a key, open the shop
 * page or continue the trial. The constructor fills the panels from the status once. A licensed
 * status closes the dialog as soon as it loads. Activation goes through the license service and
 * closes with a true result after a short pause. LicenseActivated is set only on those two success
 * paths; every other exit returns false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using MyMailFinder.Services;

namespace MyMailFinder.Views
{
    public partial class LicenseWindow : Window
    {
        private readonly LicenseService _licenseService;
        private readonly LicenseStatus _currentStatus;
        public bool LicenseActivated { get; private set; }

        public LicenseWindow(LicenseService licenseService, LicenseStatus currentStatus)
        {
            InitializeComponent();
            _licenseService = licenseService;
            _currentStatus = currentStatus;
            ApplyStatus();
            // Only the first 16 characters of the hardware ID are shown, followed by an ellipsis.
            HardwareIdText.Text = "Hardware-ID: " + HardwareIdService.GetHardwareId()[..16] + "...";
        }

        /// <summary>
        /// Each mode reveals its own panels. The close button is hidden for every mode except
        /// Licensed, which returns early, so an expired status offers no continue or close button
        /// in the window.
        /// </summary>
        private void ApplyStatus()
        {
            switch (_currentStatus.Mode)
            {
                case LicenseMode.Trial:
                    TrialInfoPanel.Visibility = Visibility.Visible;
                    TrialInfoText.Text =
                        $"Sie befinden sich in der kostenlosen Testphase. " +
                        $"Noch {_currentStatus.DaysLeft} Tag(e) verbleibend " +
                        $"(bis {_currentStatus.TrialEndsAt:dd.MM.yyyy}).";
                    ContinueTrialButton.Visibility = Visibility.Visible;
                    break;

                case LicenseMode.Expired:
                    ExpiredPanel.Visibility = Visibility.Visible;
                    break;

                case LicenseMode.Licensed:
                    LicenseActivated = true;
                    // Closing is deferred to Loaded because the window must be showing before
                    // DialogResult can close it. If it was not opened as a dialog, setting
                    // DialogResult throws and Close is used instead.
                    Loaded += (_, _) =>
                    {
                        // Schließt das Fenster und gibt "OK" zurück.
                        try { DialogResult = true; }
                        catch { Close(); }
                    };
                    return;

                default:
                    ContinueTrialButton.Visibility = Visibility.Visible;
                    break;
            }

            CloseButton.Visibility = Visibility.Collapsed;
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            var key = LicenseKeyBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                ShowError("Bitte geben Sie Ihren Lizenzschlüssel ein.");
                return;
            }

            // Disables the key box and button while the awaited check runs, so a second click
            // cannot start a parallel activation.
            SetBusy(true);
            ErrorText.Visibility = Visibility.Collapsed;
            SuccessText.Visibility = Visibility.Collapsed;

            var (success, message) = await _licenseService.ActivateAsync(key);

            SetBusy(false);

            if (success)
            {
                SuccessText.Text = "✓ " + message + " MyMailFinder wird jetzt gestartet.";
                SuccessText.Visibility = Visibility.Visible;
                LicenseActivated = true;
                // Keeps the success message visible for 1.5 seconds before the dialog closes.
                await Task.Delay(1500);
                try { DialogResult = true; }
                catch { Close(); }
            }
            else
            {
                ShowError(message);
            }
        }

        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the web address to the system's default browser; any
                // failure appears in the error text instead of propagating.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://shop.example/#buy",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ShowError("Browser konnte nicht geöffnet werden: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false without touching LicenseActivated, the same result the close button gives.
        /// </summary>
        private void ContinueTrialButton_Click(object sender, RoutedEventArgs e)
        {
            try { DialogResult = false; }
            catch { Close(); }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try { DialogResult = false; }
            catch { Close(); }
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void SetBusy(bool busy)
        {
            ActivateButton.IsEnabled = !busy;
            LicenseKeyBox.IsEnabled = !busy;
            ActivateButton.Content = busy ? "Prüfe Lizenz..." : "Jetzt aktivieren";
        }
    }
}
