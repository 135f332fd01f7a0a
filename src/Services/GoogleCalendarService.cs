/*
 * Creates events in the user's primary Google Calendar through OAuth. Each public call authorizes
 * again via GoogleWebAuthorizationBroker, and the token is cached by a FileDataStore in a per-user
 * folder. IstVerbunden treats any file in that folder as a live connection, and Trennen deletes
 * the folder, so the next call has to authorize from scratch. VerbindenAsync and
 * TerminErstellenAsync catch every exception and report it only as false.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace MyMailFinder.Services;

public class GoogleCalendarService
{
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _tokenPfad;

    public GoogleCalendarService(string clientId, string clientSecret)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
        // The folder sits under LocalApplicationData, so each Windows user has a separate token.
        _tokenPfad = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MyMailFinder", "GoogleToken");
    }

    public async Task<bool> VerbindenAsync()
    {
        try
        {
            await ErstelleCalendarServiceAsync();
            // Success is judged by whether a token file now exists, not by the authorization
            // result itself.
            return IstVerbunden();
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<bool> TerminErstellenAsync(TerminDaten termin)
    {
        try
        {
            var calendarService = await ErstelleCalendarServiceAsync();

            // Every event lasts exactly one hour from StartZeit, with start and end interpreted in
            // Europe/Berlin. UseDefault is false, so the single popup reminder, ErinnerungMinuten
            // before the start, replaces the calendar's default reminders.
            var ereignis = new Event
            {
                Summary = termin.Betreff,
                Description = termin.Beschreibung,
                Start = new EventDateTime
                {
                    DateTime = termin.StartZeit,
                    TimeZone = "Europe/Berlin"
                },
                End = new EventDateTime
                {
                    DateTime = termin.StartZeit.AddHours(1),
                    TimeZone = "Europe/Berlin"
                },
                Reminders = new Event.RemindersData
                {
                    UseDefault = false,
                    Overrides = new[]
                    {
                        new EventReminder
                        {
                            Method = "popup",
                            Minutes = termin.ErinnerungMinuten
                        }
                    }
                }
            };

            await calendarService.Events.Insert(ereignis, "primary").ExecuteAsync();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool IstVerbunden()
    {
        return System.IO.Directory.Exists(_tokenPfad) && System.IO.Directory.GetFiles(_tokenPfad).Length > 0;
    }

    public void Trennen()
    {
        if (System.IO.Directory.Exists(_tokenPfad))
            System.IO.Directory.Delete(_tokenPfad, true);
    }

    private async Task<CalendarService> ErstelleCalendarServiceAsync()
    {
        // The 'user' key names the token entry in the store, and the true argument makes the
        // FileDataStore treat _tokenPfad as a full path. With no stored token, the broker starts
        // the interactive browser sign-in.
        var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
            new ClientSecrets
            {
                ClientId = _clientId,
                ClientSecret = _clientSecret
            },
            new[] { CalendarService.Scope.CalendarEvents },
            "user",
            CancellationToken.None,
            new FileDataStore(_tokenPfad, true));

        return new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "MyMailFinder"
        });
    }
}

public class TerminDaten
{
    public string Betreff { get; set; } = "";
    public string Beschreibung { get; set; } = "";
    public DateTime StartZeit { get; set; }
    public int ErinnerungMinuten { get; set; }
}
