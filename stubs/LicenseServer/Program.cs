// Stand-in for the maker's licence server (trial status and start, activation, heartbeat), which
// can't be had here. It listens on 127.0.0.1 at the port given as the first argument and always
// refuses: every request gets 403 with a JSON body {"message": "..."}. It never activates a key and
// never grants a trial; LicenseService's own offline rules decide what follows.
var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{port}");
app.Run(context =>
{
    context.Response.StatusCode = StatusCodes.Status403Forbidden;
    return context.Response.WriteAsJsonAsync(new { message = "Lizenzserver-Ersatz: Anfrage abgelehnt." });
});
app.Run();
