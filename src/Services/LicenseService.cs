/*
 * Keeps this device's licence state. A server holds trials and activations keyed by a hardware id,
 * and a JSON file in the app data folder caches its last answers. GetStatusAsync is the entry
 * point: with a cached activated key it sends a heartbeat, otherwise it asks for the trial status
 * and starts a trial when the server has none. Every usable online answer updates and saves the
 * cache. When a request fails, BuildOfflineStatus derives the status from the cache, giving an
 * activated device a grace period and counting trial days locally.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MyMailFinder.Services;

/// <summary>
/// Lizenz-Service für MyMailFinder.
/// Unterstützt 28-Tage-Testphase, Lizenzschlüssel-Aktivierung und Heartbeat-Checks.
/// </summary>
public class LicenseService
{
    /// <summary>
    /// Example: last successful check 5 days ago still counts as licensed offline; 8 days ago falls
    /// through to the trial check.
    /// </summary>
    private const int OfflineToleranceDays = 7; // Offline-Toleranz vor Sperre

    private readonly HttpClient _http;
    private readonly string _apiBaseUrl;
    /// <summary>
    /// Loaded once in the constructor. Methods change this instance and write it out through
    /// SaveCache.
    /// </summary>
    private LicenseCache _cache;

    // Aktueller Lizenz-Status (für GUI-Anzeige)
    public LicenseStatus CurrentStatus { get; private set; } = new() { Mode = LicenseMode.Unknown };

    public LicenseService(string apiBaseUrl)
    {
        // Trailing slashes are removed, because every path is appended with a leading slash.
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        // Ten-second timeout per request; a timeout throws and is caught by the offline fallbacks.
        _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        _cache = LoadCache();
    }

    // ===================================================================
    // Status / Heartbeat
    // ===================================================================

    /// <summary>
    /// Lädt den aktuellen Lizenz-Status (online wenn möglich, sonst offline).
    /// </summary>
    public async Task<LicenseStatus> GetStatusAsync()
    {
        // Both the flag and a non-empty key are required, so after Deactivate the status comes
        // from the trial path even though the key is kept.
        if (_cache.IsActivated && !string.IsNullOrEmpty(_cache.LicenseKey))
        {
            // Heartbeat: Prüfe ob Lizenz noch gültig ist
            CurrentStatus = await HeartbeatAsync();
        }
        else
        {
            // Prüfe Trial-Status
            CurrentStatus = await GetTrialStatusAsync();
        }

        return CurrentStatus;
    }

    // ===================================================================
    // Trial
    // ===================================================================

    /// <summary>
    /// Startet die 28-Tage-Testphase (einmalig pro Gerät).
    /// </summary>
    public async Task<LicenseStatus> StartTrialAsync(string? email = null)
    {
        try
        {
            // The email is optional and sent as null when missing.
            var response = await _http.PostAsJsonAsync(
                $"{_apiBaseUrl}/api/mmf/trial/start",
                new { hardwareId = HardwareIdService.GetHardwareId(), email });

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<TrialResponse>();
                if (result != null)
                {
                    // The server's end date replaces any locally cached one.
                    _cache.TrialEndsAt = result.TrialEndsAt;
                    _cache.LastOnlineCheck = DateTime.UtcNow;
                    _cache.IsConverted = result.IsConverted;
                    SaveCache();
                    return new LicenseStatus
                    {
                        Mode = result.IsConverted ? LicenseMode.Licensed : LicenseMode.Trial,
                        TrialEndsAt = result.TrialEndsAt,
                        DaysLeft = result.DaysLeft,
                        IsExpired = result.IsExpired,
                        IsOnline = true
                    };
                }
            }
        }
        catch { /* Fallback auf offline */ }

        // Offline-Fallback: Trial lokal starten
        if (_cache.TrialEndsAt == default)
        {
            // A local trial is only started when no end date is cached, so repeated offline calls
            // do not extend it. Example: nothing cached gives now plus 28 days.
            _cache.TrialEndsAt = DateTime.UtcNow.AddDays(28);
            SaveCache();
        }
        return BuildOfflineStatus();
    }

    // ===================================================================
    // Lizenzschlüssel aktivieren
    // ===================================================================

    /// <summary>
    /// Aktiviert eine Lizenz mit dem übergebenen Schlüssel.
    /// </summary>
    public async Task<(bool success, string message)> ActivateAsync(string licenseKey)
    {
        try
        {
            var response = await _http.PostAsJsonAsync(
                $"{_apiBaseUrl}/api/mmf/activate",
                new { licenseKey, hardwareId = HardwareIdService.GetHardwareId(), deviceName = Environment.MachineName });

            // The body is read before the status check, so a server message is shown on success
            // and on failure. A body that cannot be read as JSON throws and ends in the
            // no-connection message below.
            var result = await response.Content.ReadFromJsonAsync<MessageResponse>();
            var message = result?.Message ?? (response.IsSuccessStatusCode ? "OK" : "Unbekannter Fehler");

            if (response.IsSuccessStatusCode)
            {
                // The cache changes only on a successful response.
                _cache.IsActivated = true;
                _cache.LicenseKey = licenseKey;
                _cache.LastOnlineCheck = DateTime.UtcNow;
                SaveCache();
                return (true, message);
            }
            else
            {
                return (false, message);
            }
        }
        catch (Exception ex)
        {
            return (false, $"Keine Verbindung zum Server möglich.\n\n{ex.Message}");
        }
    }

    public void Deactivate()
    {
        // Only the flag is cleared; the key stays in the cache file.
        _cache.IsActivated = false;
        SaveCache();
    }

    // ===================================================================
    // Interne Methoden
    // ===================================================================

    private async Task<LicenseStatus> HeartbeatAsync()
    {
        try
        {
            var response = await _http.PostAsJsonAsync(
                $"{_apiBaseUrl}/api/mmf/heartbeat",
                new { licenseKey = _cache.LicenseKey, hardwareId = HardwareIdService.GetHardwareId() });

            if (response.IsSuccessStatusCode)
            {
                // A successful heartbeat refreshes LastOnlineCheck, which restarts the offline
                // grace period.
                _cache.LastOnlineCheck = DateTime.UtcNow;
                SaveCache();
                return new LicenseStatus { Mode = LicenseMode.Licensed, IsOnline = true };
            }
            else
            {
                var result = await response.Content.ReadFromJsonAsync<MessageResponse>();
                // Any non-success status clears the activation, so the next GetStatusAsync takes
                // the trial path.
                _cache.IsActivated = false;
                SaveCache();
                return new LicenseStatus { Mode = LicenseMode.Invalid, ErrorMessage = result?.Message ?? "Lizenz ungültig.", IsOnline = true };
            }
        }
        catch
        {
            // Network failures and timeouts fall back to the cached state.
            return BuildOfflineStatus();
        }
    }

    private async Task<LicenseStatus> GetTrialStatusAsync()
    {
        try
        {
            var hwId = HardwareIdService.GetHardwareId();
            // The hardware id is placed in the query string as returned.
            var response = await _http.GetAsync(
                $"{_apiBaseUrl}/api/mmf/trial/status?hardwareId={hwId}");

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<TrialResponse>();
                if (result != null)
                {
                    _cache.TrialEndsAt = result.TrialEndsAt;
                    _cache.LastOnlineCheck = DateTime.UtcNow;
                    _cache.IsConverted = result.IsConverted;
                    SaveCache();
                    return new LicenseStatus
                    {
                        Mode = result.IsConverted ? LicenseMode.Licensed
                             : result.IsExpired ? LicenseMode.Expired : LicenseMode.Trial,
                        TrialEndsAt = result.TrialEndsAt,
                        DaysLeft = result.DaysLeft,
                        IsExpired = result.IsExpired,
                        IsOnline = true
                    };
                }
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // Noch kein Trial aktiv → Trial starten
                return await StartTrialAsync();
            }
        }
        catch { /* Offline */ }

        // Non-success codes other than 404, an empty body and request failures all end here.
        return BuildOfflineStatus();
    }

    private LicenseStatus BuildOfflineStatus()
    {
        // Prüfe Offline-Toleranz
        if (_cache.IsActivated)
        {
            // Fractional days since the last online check. A LastOnlineCheck left at default never
            // grants offline use.
            var daysSinceCheck = (DateTime.UtcNow - _cache.LastOnlineCheck).TotalDays;
            if (_cache.LastOnlineCheck != default && daysSinceCheck <= OfflineToleranceDays)
            {
                return new LicenseStatus { Mode = LicenseMode.Licensed, IsOnline = false };
            }
        }

        // Trial offline
        if (_cache.TrialEndsAt != default)
        {
            // The cast truncates: an end 2.9 days away gives 2. After the end date the negative
            // value is clamped to 0 below.
            var daysLeft = (int)(_cache.TrialEndsAt - DateTime.UtcNow).TotalDays;
            var isExpired = _cache.TrialEndsAt < DateTime.UtcNow;
            return new LicenseStatus
            {
                Mode = isExpired ? LicenseMode.Expired : LicenseMode.Trial,
                TrialEndsAt = _cache.TrialEndsAt,
                DaysLeft = Math.Max(0, daysLeft),
                IsExpired = isExpired,
                IsOnline = false
            };
        }

        // Noch nicht registriert → kein Offline-Zugriff
        return new LicenseStatus { Mode = LicenseMode.Unknown, IsOnline = false };
    }

    /// <summary>
    /// The cache file sits in the application data folder under a fixed name.
    /// </summary>
    private static readonly string CacheFilePath = Path.Combine(AppConfig.AppDataPath, "license.json");

    private LicenseCache LoadCache()
    {
        try
        {
            // A missing, unreadable or invalid file gives an empty cache, which reads as a device
            // with no trial and no activation.
            if (File.Exists(CacheFilePath))
            {
                var json = File.ReadAllText(CacheFilePath);
                return JsonSerializer.Deserialize<LicenseCache>(json) ?? new LicenseCache();
            }
        }
        catch { }
        return new LicenseCache();
    }

    private void SaveCache()
    {
        try
        {
            var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
            // Write failures are ignored; the in-memory cache still holds the new values for this
            // session.
            File.WriteAllText(CacheFilePath, json);
        }
        catch { }
    }
}

// ===================================================================
// Datenmodelle
// ===================================================================

public class LicenseStatus
{
    public LicenseMode Mode { get; set; }
    public DateTime? TrialEndsAt { get; set; }
    public int DaysLeft { get; set; }
    public bool IsExpired { get; set; }
    public bool IsOnline { get; set; }
    public string? ErrorMessage { get; set; }

    public bool IsFullyLicensed => Mode == LicenseMode.Licensed;
    /// <summary>
    /// Expired, Invalid and Unknown all leave CanUse false; Trial is usable but not fully licensed.
    /// </summary>
    public bool CanUse => Mode == LicenseMode.Trial || Mode == LicenseMode.Licensed;
}

/// <summary>
/// Written to the cache file with default property names. A DateTime left at default means no trial
/// known or no online check yet.
/// </summary>
internal class LicenseCache
{
    public bool IsActivated { get; set; }
    public string? LicenseKey { get; set; }
    public DateTime TrialEndsAt { get; set; }
    public DateTime LastOnlineCheck { get; set; }
    public bool IsConverted { get; set; }
}

internal class TrialResponse
{
    /// <summary>
    /// Maps the server's camelCase JSON names onto these properties.
    /// </summary>
    [JsonPropertyName("trialEndsAt")]
    public DateTime TrialEndsAt { get; set; }

    [JsonPropertyName("daysLeft")]
    public int DaysLeft { get; set; }

    [JsonPropertyName("isExpired")]
    public bool IsExpired { get; set; }

    [JsonPropertyName("isConverted")]
    public bool IsConverted { get; set; }
}
