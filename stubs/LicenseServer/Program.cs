// Stand-in for the account server konto.example: it answers the agent's licence API but refuses every request
// (HTTP 403 with a German "error" text). No licence can be issued here – no signing key exists.
// Usage: dotnet run -- [port]   (listens on 127.0.0.1, default port 5080)

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapPost("/api/aktivieren.php", () => Results.Json(
    new { error = "Dieser Konto-Server stellt keine Freischaltungen aus – die Anfrage wurde abgelehnt." },
    statusCode: StatusCodes.Status403Forbidden));

app.MapPost("/api/freigeben.php", () => Results.Json(
    new { error = "Dieser Konto-Server verwaltet keine Arbeitsplätze – die Freigabe wurde abgelehnt." },
    statusCode: StatusCodes.Status403Forbidden));

app.Run();
