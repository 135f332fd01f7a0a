/*
 * Runs LicenseService against a local HTTP listener that answers every request with 403 and a JSON
 * message, so only offline paths and refusals are tested. The constructor deletes the licence
 * cache, starts the listener on a free port and points the API URL variable at it; Dispose undoes
 * all three. The licence collection runs these tests one at a time, since they share the cache
 * file and the variable.
 */
using System.Net;
using System.Text;
using MyMailFinder.Services;

namespace MyMailFinder.Tests;

/// <summary>
/// LicenseService as App and LicenseWindow use it, against a server on 127.0.0.1 that refuses every
/// request, with the licence cache in the test run's own data folder.
/// </summary>
[Collection("licence")]
public sealed class LicenseTests : IDisposable
{
    private const string RefusalMessage = "Lizenzschlüssel unbekannt.";
    private static readonly string CacheFile = Path.Combine(AppConfig.AppDataPath, "license.json");
    private readonly HttpListener _server = new();
    private readonly string? _previousUrl = Environment.GetEnvironmentVariable("MYMAILFINDER_API_URL");

    public LicenseTests()
    {
        File.Delete(CacheFile);
        var port = DovecotServer.FreePort();
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        // Discarded so the loop runs in the background; GetContextAsync throws once the listener
        // stops, which ends it.
        _ = RefuseAllAsync();
        Environment.SetEnvironmentVariable("MYMAILFINDER_API_URL", $"http://127.0.0.1:{port}");
    }

    private async Task RefuseAllAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            try { context = await _server.GetContextAsync(); }
            catch { return; }
            var body = Encoding.UTF8.GetBytes($"{{\"message\": \"{RefusalMessage}\"}}");
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _server.Stop();
        _server.Close();
        // Setting the saved value back, null included, leaves the variable as it was before.
        Environment.SetEnvironmentVariable("MYMAILFINDER_API_URL", _previousUrl);
        File.Delete(CacheFile);
    }

    [Fact]
    public async Task FirstStartWithTheServerRefusingIsUnknownAndCannotBeUsed()
    {
        var license = new LicenseService(AppConfig.ApiBaseUrl);

        var status = await license.GetStatusAsync();

        Assert.Equal(LicenseMode.Unknown, status.Mode);
        Assert.False(license.CurrentStatus.CanUse);
    }

    [Fact]
    public async Task ContinuingTheTrialStartsItOfflineAndTheCacheKeepsIt()
    {
        var trial = await new LicenseService(AppConfig.ApiBaseUrl).StartTrialAsync();

        Assert.Equal(LicenseMode.Trial, trial.Mode);
        // The range accepts either count of whole days left.
        Assert.InRange(trial.DaysLeft, 27, 28);
        // A new service reads the cache the first one wrote, so the trial holds on the next start
        // without the server.
        var nextStart = await new LicenseService(AppConfig.ApiBaseUrl).GetStatusAsync();
        Assert.Equal(LicenseMode.Trial, nextStart.Mode);
        Assert.True(nextStart.CanUse);
    }

    [Fact]
    public async Task ActivationFailsWithTheServersMessageOrTheConnectionMessage()
    {
        var license = new LicenseService(AppConfig.ApiBaseUrl);

        var (refused, refusal) = await license.ActivateAsync("MMF-1234-5678");
        // A port without a listener gives the connection failure instead of a server message.
        var (unreachable, connection) = await new LicenseService($"http://127.0.0.1:{DovecotServer.FreePort()}")
            .ActivateAsync("MMF-1234-5678");

        Assert.False(refused);
        Assert.Equal(RefusalMessage, refusal);
        Assert.Equal(LicenseMode.Unknown, (await license.GetStatusAsync()).Mode);
        Assert.False(unreachable);
        Assert.StartsWith("Keine Verbindung zum Server möglich.", connection);
    }

    [Fact]
    public async Task ATrialThatHasEndedIsExpired()
    {
        // A cache whose trial end has passed, written before the service starts, gives Expired.
        File.WriteAllText(CacheFile, "{\"IsActivated\": false, \"TrialEndsAt\": \"2025-01-31T00:00:00Z\"}");

        var status = await new LicenseService(AppConfig.ApiBaseUrl).GetStatusAsync();

        Assert.Equal(LicenseMode.Expired, status.Mode);
        Assert.False(status.CanUse);
    }
}
