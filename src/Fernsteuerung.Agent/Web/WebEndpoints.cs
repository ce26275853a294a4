/*
 * Builds the agent's whole HTTP surface on a WebApplication. A first middleware rejects peers the
 * NetworkFilter refuses, sets restrictive headers and a CSP, and blocks non-GET/HEAD requests
 * whose Origin is not this host. After that come the static assets, the CA certificate, session,
 * login and logout, file upload and download, clipboard images, update upload and install, and the
 * /ws remote-control socket. Login issues the fs_sitzung cookie through AuthService, and each
 * endpoint behind login re-checks it with auth.IsValid. Password checks share one semaphore
 * created in Map, and WebSocket sessions stay in the SessionRegistry from accept until disconnect.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Licensing;
using Fernsteuerung.Agent.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Fernsteuerung.Agent.Web;

/// <summary>
/// Der gesamte HTTP-Server des Agenten per Minimal-API: Warnhinweis, Login, Upload, Download
/// und die WebSocket-Sitzung. Alles läuft über TLS, der Zugriff ist auf das private Netz
/// beschränkt.
/// </summary>
internal static partial class WebEndpoints
{
    // Nur Hostnamen/IPv4 – niemals Sonderzeichen oder Anführungszeichen in den
    // 'wss://…'-String einer CSP fließen lassen (XSS/Header-Injection).
    [GeneratedRegex(@"^[A-Za-z0-9.\-:\[\]]{1,255}$")]
    private static partial Regex SafeHost();

    /// <summary>
    /// Must run once at startup. The middleware added here with app.Use runs before any mapped
    /// endpoint executes, so the network filter, the headers and the Origin rule cover every route
    /// below, /ws included.
    /// </summary>
    public static void Map(
        WebApplication app,
        AgentConfig config,
        AuthService auth,
        NetworkFilter filter,
        CertificateManager.TlsInfo tls,
        RuntimeSettings settings,
        SessionRegistry registry,
        FileTransfer files,
        ClipboardImages images,
        SelfUpdate update)
    {
        // One asset source is created here and shared by every asset route mapped in the loop
        // below.
        var assets = new EmbeddedAssets();
        // The semaphore lives as long as the app and is shared by all login requests, so at most
        // one Argon2id verification runs at any moment.
        var verifyLock = new SemaphoreSlim(1, 1);  // Passwortprüfungen laufen nacheinander
        // The machine name is read once at mapping time, and /api/session returns it unchanged.
        var host = Dns.GetHostName();

        // Sicherheitsregeln: Herkunft prüfen und einschränkende Kopfzeilen setzen (bewusst
        // keine unsichere-eval-Regel – die Browser-Seiten brauchen kein eval()).
        app.Use(async (ctx, next) =>
        {
            // Filtering comes first, so rejected peers get a bare 403 with none of the security
            // headers and never reach next().
            var ip = ctx.Connection.RemoteIpAddress;
            if (!filter.IsAllowed(ip))
            {
                Log.Warn($"Abgewiesen (nicht aus dem lokalen Netz): {ip}");
                ctx.Response.StatusCode = 403;
                return;
            }

            // This host is the request's Host header, which is separate from the machine name
            // captured in Map.
            var host = ctx.Request.Host.Value ?? "";
            var wsSrc = SafeHost().IsMatch(host) ? $" wss://{host}" : "";
            var headers = ctx.Response.Headers;
            headers.XContentTypeOptions = "nosniff";
            headers.XFrameOptions = "DENY";                       // kein Einbetten in fremde Seiten
            headers.CacheControl = "no-store";                    // Bildschirminhalte nicht zwischenspeichern
            headers["Referrer-Policy"] = "no-referrer";
            headers["Cross-Origin-Opener-Policy"] = "same-origin";
            headers.ContentSecurityPolicy =
                "default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' blob: data:; " +
                "connect-src 'self'" + wsSrc + "; frame-ancestors 'none'; base-uri 'none'; form-action 'self'";

            // GET and HEAD pass without an Origin check. Any other method needs an Origin header
            // that OriginMatches accepts, which turns away cross-site form posts and fetches.
            if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method)
                && !OriginMatches(ctx))
            {
                ctx.Response.StatusCode = 403;
                return;
            }

            // The pipeline continues only after both the network check and the Origin check have
            // passed.
            await next();
        });

        // Pings every 20 seconds keep idle remote-control sockets from being dropped by
        // intermediaries, and they also surface dead peers.
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });

        // Startseite mit Warnhinweis/Login
        app.MapGet("/", () => assets.Serve("index.html"));

        // Browser-Dateien (eingebettete Ressourcen)
        foreach (var name in assets.Files.Where(f => !f.Equals("index.html", StringComparison.OrdinalIgnoreCase)))
            app.MapGet("/" + name, () => assets.Serve(name));

        // Eigene Stammzertifizierungsstelle, damit Handys/Tablets ihr vertrauen können.
        // Ausgeliefert wird nur das Zertifikat, niemals der private Schlüssel.
        app.MapGet("/ca.crt", () => Results.File(
            File.ReadAllBytes(tls.CaPath), "application/x-x509-ca-cert", "Welrovan-CA.crt"));

        // Sitzungsstatus und Laufzeitschalter für den Browser
        app.MapGet("/api/session", (HttpContext ctx) => Results.Json(new
        {
            loggedIn = auth.IsValid(ctx.Request.Cookies["fs_sitzung"]),
            host,
            viewOnly = settings.ViewOnly,
            edition = settings.Pro ? "pro" : "standard"
        }));

        // Login flow: check for a lockout, parse and bound the password, then re-check the lockout
        // and verify under the semaphore. Failures are recorded, delayed and answered with 401.
        // Success is recorded and answered with a session cookie.
        app.MapPost("/api/login", async (HttpContext ctx) =>
        {
            // Peers without a remote address all fall into the single "?" bucket for lockout
            // counting.
            var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
            // Schon vor der Prüfung: gesperrte Herkünfte kosten keine Argon2id-Durchläufe.
            if (auth.LockedFor(ip) is { } pre)
                return Locked(pre);

            LoginRequest? req;
            // Any exception while reading the body gives 400, whether from malformed JSON or from
            // a cancelled read.
            try { req = await ctx.Request.ReadFromJsonAsync<LoginRequest>(ctx.RequestAborted); }
            catch (Exception) { return Results.BadRequest(); }

            var password = req?.Password;
            // An empty, missing or over-1024-character password is rejected before hashing, which
            // caps the work one request can cause.
            if (password is null || password.Length == 0 || password.Length > 1024)
                return Results.BadRequest();

            // Argon2id-Prüfung einzeln nehmen: gleichzeitige Anfragen belegen sonst alle
            // Kerne gleichzeitig und legen den Rechner lahm.
            bool ok;
            // The wait sits outside the try, so Release only runs once the lock was actually
            // taken. A client that disconnects while queued throws here and leaves the semaphore
            // untouched.
            await verifyLock.WaitAsync(ctx.RequestAborted);
            try
            {
                // Fehlversuche, die während des Wartens aufgelaufen sind, sollen auch
                // hier bereits zur Sperre führen.
                if (auth.LockedFor(ip) is { } lockedNow)
                    return Locked(lockedNow);

                // The CPU-bound hash runs on the thread pool instead of blocking the request
                // thread.
                ok = await Task.Run(() => PasswordHasher.Verify(config, password));

                if (!ok)
                {
                    // The returned duration is non-null only when this failure triggers a lockout,
                    // and that decides which warning is logged.
                    var lockout = auth.RegisterFailure(ip);
                    if (lockout is { } wait)
                        Log.Warn($"Zu viele Fehlversuche von {PeerNames.Describe(ip)} – gesperrt für {wait.TotalSeconds:0} s.");
                    else
                        Log.Warn($"Falsches Passwort von {PeerNames.Describe(ip)}.");
                    // The registry is told about every failure, together with whether it caused a
                    // lockout.
                    registry.NoteLoginFailure(ip, lockout.HasValue);
                }
            }
            finally
            {
                // The lock is released before the 400 ms delay below, so the penalty pause never
                // holds up other logins.
                verifyLock.Release();
            }

            if (!ok)
            {
                // kleine Verzögerung bremst Ausprobieren
                await Task.Delay(400);
                return Results.Json(new { error = "Falsches Passwort." }, statusCode: 401);
            }

            // Success is only reported to AuthService after a verified password, once the
            // semaphore has been released.
            auth.RegisterSuccess(ip);

            var token = auth.CreateSession();
            // HttpOnly keeps scripts from reading the token, and Secure with SameSite Strict keeps
            // it on HTTPS same-site requests. MaxAge follows AuthService.SessionLifetime.
            ctx.Response.Cookies.Append("fs_sitzung", token, new CookieOptions
            {
                HttpOnly = true,
                Secure = true,
                SameSite = SameSiteMode.Strict,
                Path = "/",
                MaxAge = AuthService.SessionLifetime,
                IsEssential = true
            });
            Log.Ok($"Anmeldung erfolgreich: {ip}");
            return Results.Ok(new { ok = true });
        });

        app.MapPost("/api/logout", (HttpContext ctx) =>
        {
            // The token is revoked on the server, so a copied cookie stops working even if the
            // browser keeps it.
            auth.Revoke(ctx.Request.Cookies["fs_sitzung"]);
            // Delete repeats the Secure, SameSite and Path options used when the cookie was set,
            // so the browser matches and removes the same cookie.
            ctx.Response.Cookies.Delete("fs_sitzung", new CookieOptions
            {
                Secure = true, SameSite = SameSiteMode.Strict, Path = "/"
            });
            return Results.Ok(new { ok = true });
        });

        // Datei vom Browser auf die Zielmaschine senden (Rohdaten im Rumpf, Name als ?name=)
        app.MapPost("/api/upload", async (HttpContext ctx) =>
        {
            // The checks run in a fixed order: session (401), view-only mode (403), then declared
            // size (413).
            if (!auth.IsValid(ctx.Request.Cookies["fs_sitzung"]))
                return Results.Unauthorized();
            if (settings.ViewOnly)
                return Results.Json(new { error = "Im Modus „Nur ansehen“ lassen sich keine Dateien senden." }, statusCode: 403);
            // 4294967296 bytes is 4 GiB. A request without Content-Length compares as false and
            // passes, so the body-size limit set below is what bounds it.
            if (ctx.Request.ContentLength > 4294967296L)
                return Results.Json(new { error = "Die Datei ist größer als 4 GB." }, statusCode: 413);
            // The server's default request-body limit is raised to the same 4 GiB. This only works
            // while the feature is still writable, that is, before the body has been read.
            var feature = ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            if (feature is { IsReadOnly: false })
                feature.MaxRequestBodySize = 4294967296L;
            var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
            try
            {
                var query = ctx.Request.Query;
                // Missing query parameters become empty strings, and FileTransfer decides what an
                // empty name, folder, path or dest means.
                var saved = await files.ReceiveAsync(
                    query["name"].ToString(), ctx.Request.Body, ip, ctx.RequestAborted,
                    folder: query["folder"].ToString(), path: query["path"].ToString(),
                    dest: query["dest"].ToString());
                return Results.Json(new { ok = true, saved });
            }
            catch (OperationCanceledException)
            {
                // Status 499 marks uploads the client abandoned, and they are not logged as
                // failures.
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
            catch (Exception ex)
            {
                Log.Warn($"Datei von {ip} nicht gespeichert: {ex.Message}");
                // The exception message goes back to the browser with 409 so the user sees why the
                // file was not saved.
                return Results.Json(new { error = ex.Message }, statusCode: 409);
            }
        });

        // Ordner für einen Ordner-Upload anlegen: mit "?folder=" einen Unterordner,
        // sonst den Hauptordner am gewählten Ziel
        app.MapPost("/api/upload/folder", (HttpContext ctx) =>
        {
            if (!auth.IsValid(ctx.Request.Cookies["fs_sitzung"]))
                return Results.Unauthorized();
            if (settings.ViewOnly)
                return Results.Json(new { error = "Im Modus „Nur ansehen“ lassen sich keine Dateien senden." }, statusCode: 403);
            var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
            var query = ctx.Request.Query;
            try
            {
                var folder = query["folder"].ToString();
                // With a folder value the request only creates a subfolder inside an upload
                // already in progress. Without it the top-level folder is created at dest, and the
                // response returns opened and landing.
                if (!string.IsNullOrEmpty(folder))
                {
                    files.CreateSubfolder(folder, query["path"].ToString());
                    return Results.Json(new { ok = true });
                }
                var (opened, landing) = files.CreateFolder(
                    query["name"].ToString(), ip, dest: query["dest"].ToString());
                return Results.Json(new { ok = true, opened, landing });
            }
            catch (Exception ex)
            {
                Log.Warn($"Ordner von {ip} nicht angelegt: {ex.Message}");
                return Results.Json(new { error = ex.Message }, statusCode: 409);
            }
        });

        // Ordner-Upload abschließen
        app.MapPost("/api/upload/folder/done", (HttpContext ctx) =>
        {
            if (!auth.IsValid(ctx.Request.Cookies["fs_sitzung"]))
                return Results.Unauthorized();
            var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
            // The upload counts as complete only when the query has complete=1 exactly. Any other
            // value, or a missing one, passes false.
            files.FinishFolder(ctx.Request.Query["folder"].ToString(),
                ctx.Request.Query["complete"] == "1", ip);
            return Results.Json(new { ok = true });
        });

        // Kopierte Dateien (auf der Zielseite abgelegt) an den Browser ausliefern – streamend,
        // bei mehreren als ZIP gebündelt
        app.MapGet("/api/download/{token}", (HttpContext ctx, string token) =>
        {
            if (!auth.IsValid(ctx.Request.Cookies["fs_sitzung"]))
                return Results.Unauthorized();
            if (settings.ViewOnly)
                return Results.StatusCode(403);
            var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
            try
            {
                // OpenOffered gives null for an unknown or expired token, and that becomes a 404
                // asking the user to fetch again.
                var dl = files.OpenOffered(token, ip);
                if (dl is null)
                    return Results.Text("Der Link ist abgelaufen – bitte im Browser erneut „Kopierte Dateien holen“ wählen.",
                        statusCode: 404);
                // ZIP-Archiv direkt in die Antwort schreiben; dafür synchrone Schreibzugriffe erlauben
                if (dl.WriteZip is { } zip)
                {
                    // The ZIP writer writes synchronously into the response stream, which Kestrel
                    // refuses unless this flag is set. It is set only when the feature exists.
                    var bodyControl = ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpBodyControlFeature>();
                    if (bodyControl is not null)
                        bodyControl.AllowSynchronousIO = true;
                    // The abort token is captured so the ZIP callback can stop writing once the
                    // client disconnects.
                    var aborted = ctx.RequestAborted;
                    return Results.Stream(
                        output => zip(output, aborted),
                        "application/zip", dl.Name);
                }
                // A single file is streamed whole, and range requests are turned off.
                return Results.Stream(dl.File, "application/octet-stream", dl.Name, enableRangeProcessing: false);
            }
            catch (Exception ex)
            {
                Log.Warn($"Datei für {ip} nicht lesbar: {ex.Message}");
                return Results.Text("Datei nicht lesbar: " + ex.Message, statusCode: 409);
            }
        });

        app.MapPost("/api/clipimage", (HttpContext ctx) => PasteClipImageAsync(ctx, auth, settings, images));

        app.MapGet("/api/clipimage/{token}", (HttpContext ctx, string token) =>
        {
            if (!auth.IsValid(ctx.Request.Cookies["fs_sitzung"]))
                return Results.Unauthorized();
            // Get gives null once the image is gone, which leads to a 404 asking the user to copy
            // again.
            var png = images.Get(token);
            if (png is null)
                return Results.Text("Das Bild ist nicht mehr da – bitte erneut kopieren.", statusCode: 404);
            return Results.File(png, "image/png", "Zwischenablage.png");
        });

        // Update-Paket hochladen und prüfen (nur PRO)
        app.MapPost("/api/update", async (HttpContext ctx) =>
        {
            if (!auth.IsValid(ctx.Request.Cookies["fs_sitzung"]))
                return Results.Unauthorized();
            if (settings.ViewOnly)
                return Results.StatusCode(403);
            if (!settings.Pro)
                return Results.Json(new { error = ProFeatures.Hint("update") }, statusCode: 403);
            // 314572800 bytes is 300 × 1024 × 1024, the cap for an update package. It is checked
            // against Content-Length here and applied to the body limit below.
            if (ctx.Request.ContentLength > 314572800L)
                return Results.Json(new { error = "Die Datei ist zu groß für ein Welrovan-Setup." }, statusCode: 413);
            var feature = ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            if (feature is { IsReadOnly: false })
                feature.MaxRequestBodySize = 314572800L;
            var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
            try
            {
                // ReceiveAsync returns an offer whose Token is later passed to /api/update/install
                // together with the version comparison and whether installing is allowed.
                var offer = await update.ReceiveAsync(ctx.Request.Body, ip, ctx.RequestAborted);
                return Results.Json(new
                {
                    ok = true, offer.Token, offer.Version, offer.Current,
                    relation = offer.Relation,
                    offer.CanInstall, offer.Reason
                });
            }
            catch (OperationCanceledException)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
            catch (Exception ex)
            {
                Log.Warn($"Update von {ip} abgelehnt: {ex.Message}");
                return Results.Json(new { error = ex.Message }, statusCode: 409);
            }
        });

        app.MapPost("/api/update/install", (HttpContext ctx) =>
        {
            if (!auth.IsValid(ctx.Request.Cookies["fs_sitzung"]))
                return Results.Unauthorized();
            if (settings.ViewOnly)
                return Results.StatusCode(403);
            if (!settings.Pro)
                return Results.Json(new { error = ProFeatures.Hint("update") }, statusCode: 403);
            var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
            try
            {
                // The query token picks a package that was received earlier, and Install returns
                // the value sent back as extracted.
                return Results.Json(new { ok = true, extracted = update.Install(ctx.Request.Query["token"].ToString(), ip) });
            }
            catch (Exception ex)
            {
                Log.Warn($"Update für {ip} nicht gestartet: {ex.Message}");
                return Results.Json(new { error = ex.Message }, statusCode: 409);
            }
        });

        // ---- Fernsteuerung über WebSocket ----
        app.Map("/ws", async ctx =>
        {
            // The checks run in order: upgrade request (400), Origin (403), session (401). The
            // upgrade is a GET, so the middleware skipped its Origin check and this is where it is
            // enforced.
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400; return;
            }
            if (!OriginMatches(ctx))
            {
                ctx.Response.StatusCode = 403; return;
            }
            if (!auth.IsValid(ctx.Request.Cookies["fs_sitzung"]))
            {
                ctx.Response.StatusCode = 401; return;
            }

            var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "?";
            // The using declaration disposes the socket once the handler returns, after the
            // finally block below.
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var started = DateTime.Now;
            Log.Ok($"Fernsteuerung verbunden: {PeerNames.Describe(ip)}{(settings.ViewOnly ? " (nur ansehen)" : "")}");
            var session = new RemoteSession(ws, ip, settings, files, images, update, registry);
            // The new session is added before KeepOnly runs, so it is the one kept and older ones
            // are dropped.
            registry.Add(session, ip);
            // Standard: nur eine Verbindung gleichzeitig, ältere werden abgelöst
            if (!settings.Pro)
            {
                // KeepOnly returns how many other sessions it dropped, and a log line is written
                // only when that count is positive.
                var dropped = registry.KeepOnly(session);
                if (dropped > 0)
                    Log.Info($"Standard-Ausgabe: {dropped} ältere Verbindung abgelöst – mehrere Fenster gleichzeitig gehören zu PRO.");
            }
            try
            {
                // RunAsync keeps the socket open until the session ends or the request is aborted.
                await session.RunAsync(ctx.RequestAborted);
            }
            finally
            {
                // The finally block unregisters the session and logs its duration even when
                // RunAsync throws.
                registry.Remove(session);
                Log.Info($"Fernsteuerung getrennt: {PeerNames.Describe(ip)} (Dauer {DateTime.Now - started:hh\\:mm\\:ss})");
            }
        });
    }

    /// <summary>
    /// The wait is rounded up to whole seconds, so 12.3 s reads as 13 seconds, and the response
    /// carries status 429.
    /// </summary>
    private static IResult Locked(TimeSpan wait) =>
        Results.Json(new { error = $"Zu viele Fehlversuche – bitte {Math.Ceiling(wait.TotalSeconds):0} Sekunden warten." },
            statusCode: (int)HttpStatusCode.TooManyRequests);

    private static bool OriginMatches(HttpContext ctx)
    {
        var origin = ctx.Request.Headers.Origin.ToString();
        if (origin.Length == 0)
            return false;
        return string.Equals(origin, "https://" + ctx.Request.Host.Value, StringComparison.OrdinalIgnoreCase);
    }
}
