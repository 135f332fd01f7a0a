/*
 * Collects the subject, start time and reminder for a calendar entry taken from an email, and
 * connects to Google Calendar on demand. The constructor prefills the fields from the mail. On OK
 * the time is normalized and the inputs are validated. A description is then built from the mail's
 * direction, partner, notes and stored EML path. Ergebnis is set and the dialog closes with true.
 * Ergebnis stays null on cancel, and InGoogleCalendarEintragen reads the checkbox state live.
 */
using System;
using System.Linq;
using System.Windows;
using MyMailFinder.Models;

namespace MyMailFinder.Views
{
    public partial class TerminDialog : Window
    {
        private readonly Email _mail;
        public MyMailFinder.Services.TerminDaten? Ergebnis { get; private set; }
        public bool InGoogleCalendarEintragen =>
            GoogleCheckBox.IsChecked == true;

        public TerminDialog(Email mail, bool googleVerbunden = false)
        {
            InitializeComponent();
            _mail = mail;

            BetreffBox.Text = mail.Subject;

            // Without a due date, the entry defaults to tomorrow at 09:00.
            if (mail.DueDate.HasValue)
            {
                DatumPicker.SelectedDate = mail.DueDate.Value.Date;
                UhrzeitBox.Text = mail.DueDate.Value.ToString("HH:mm");
            }
            else
            {
                DatumPicker.SelectedDate = DateTime.Now.AddDays(1).Date;
                UhrzeitBox.Text = "09:00";
            }

            // The checkbox stays clickable even when not connected, because ticking it is what
            // starts the connection.
            GoogleCheckBox.IsEnabled = true;
            GoogleCheckBox.IsChecked = googleVerbunden;

            if (!googleVerbunden)
            {
                GoogleCheckBox.Content = "In Google Calendar eintragen (Klick zum Verbinden)";
            }
            else
            {
                GoogleCheckBox.Content = "In Google Calendar eintragen";
            }
        }

        /// <summary>
        /// Connects only when the box was ticked while disconnected. The box is disabled during the
        /// awaited connect and stays ticked only if connecting succeeded.
        /// </summary>
        private async void GoogleCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (App.GoogleCalendar.IstVerbunden() || GoogleCheckBox.IsChecked == false)
            {
                if (App.GoogleCalendar.IstVerbunden())
                {
                    GoogleCheckBox.Content = "In Google Calendar eintragen";
                }
                return;
            }

            GoogleCheckBox.IsEnabled = false;
            GoogleCheckBox.Content = "Verbinde mit Google ...";

            try
            {
                if (await App.GoogleCalendar.VerbindenAsync())
                {
                    GoogleCheckBox.IsChecked = true;
                    GoogleCheckBox.Content = "In Google Calendar eintragen";
                }
                else
                {
                    GoogleCheckBox.IsChecked = false;
                    GoogleCheckBox.Content = "In Google Calendar eintragen (Verbindung fehlgeschlagen)";
                }
            }
            catch (Exception ex)
            {
                GoogleCheckBox.IsChecked = false;
                GoogleCheckBox.Content = "In Google Calendar eintragen (Fehler)";
                MessageBox.Show("Google-Verbindung fehlgeschlagen:\n" + ex.Message,
                                "MyMail-Finder", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                GoogleCheckBox.IsEnabled = true;
            }
        }

        private void UhrzeitBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UhrzeitBox.Text = KorrigiereUhrzeit(UhrzeitBox.Text);
        }

        /// <summary>
        /// Empty input becomes 09:00. Text that parses as a TimeSpan is kept only if it contains a
        /// colon, because a bare number such as 1430 would parse as days. Otherwise only the digits
        /// count: 9 gives 09:00, 14 gives 14:00, 9.30 gives 09:30 and 1430 gives 14:30. With no
        /// digits or five or more, the input is returned unchanged.
        /// </summary>
        private static string KorrigiereUhrzeit(string eingabe)
        {
            if (string.IsNullOrWhiteSpace(eingabe)) return "09:00";

            if (TimeSpan.TryParse(eingabe, out _) && eingabe.Contains(':'))
                return eingabe;

            var nur_ziffern = new string(eingabe.Where(char.IsDigit).ToArray());

            string ergebnis = nur_ziffern.Length switch
            {
                1 => $"0{nur_ziffern}:00",
                2 => $"{nur_ziffern}:00",
                3 => $"0{nur_ziffern[0]}:{nur_ziffern[1..]}",
                4 => $"{nur_ziffern[0..2]}:{nur_ziffern[2..]}",
                _ => eingabe
            };

            return ergebnis;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Normalizes first so the validation below and the stored time both use the corrected
            // text.
            UhrzeitBox.Text = KorrigiereUhrzeit(UhrzeitBox.Text);

            if (string.IsNullOrWhiteSpace(BetreffBox.Text))
            {
                MessageBox.Show("Bitte einen Betreff eingeben.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!DatumPicker.SelectedDate.HasValue)
            {
                MessageBox.Show("Bitte ein Datum auswählen.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!TimeSpan.TryParse(UhrzeitBox.Text, out var uhrzeit))
            {
                MessageBox.Show("Bitte eine gültige Uhrzeit eingeben (z.B. 09:00).", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 1440 minutes, one day, is used when no reminder is selected or its Tag is not a
            // number.
            int erinnerungMin = 1440;
            if (ErinnerungBox.SelectedItem is System.Windows.Controls.ComboBoxItem item
                && int.TryParse(item.Tag?.ToString(), out int tag))
            {
                erinnerungMin = tag;
            }

            // For outgoing mail the recipients follow "An"; otherwise the sender name and address
            // follow "Von".
            var richtung = _mail.Direction == EmailDirection.Outgoing ? "An" : "Von";
            var partner = _mail.Direction == EmailDirection.Outgoing
                ? _mail.ToAddresses
                : $"{_mail.SenderName} <{_mail.SenderAddress}>";

            var beschreibung =
                $"Betreff: {_mail.Subject}\n" +
                $"{richtung}: {partner}\n" +
                $"Datum: {_mail.SentDateDisplay}";

            if (!string.IsNullOrWhiteSpace(_mail.Notes))
                beschreibung += "\n\nAufgabe: " + _mail.Notes.Trim();

            if (!string.IsNullOrWhiteSpace(_mail.EmlFileName))
            {
                var emlPfad = System.IO.Path.Combine(
                    MyMailFinder.AppConfig.EmlStoragePath,
                    _mail.EmlFileName);
                var emlUrl = "file:///" + emlPfad.Replace('\\', '/');
                beschreibung += $"\n\nEmail:\n\n{emlUrl}";
            }

            // StartZeit is the picked date plus the parsed time of day, for example the selected
            // day at 09:30.
            Ergebnis = new MyMailFinder.Services.TerminDaten
            {
                Betreff = BetreffBox.Text.Trim(),
                Beschreibung = beschreibung,
                StartZeit = DatumPicker.SelectedDate.Value.Add(uhrzeit),
                ErinnerungMinuten = erinnerungMin
            };

            DialogResult = true;
        }

        /// <summary>
        /// Leaves Ergebnis null, so callers can rely on it only after a true result.
        /// </summary>
        private void Abbrechen_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
