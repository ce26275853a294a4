using System.IO.Pipes;
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Licensing;
using Fernsteuerung.Agent.Security;
using Fernsteuerung.Agent.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Welrovan.Tests;

/// <summary>Der echte Web-Teil des Agenten (WebEndpoints.Map) auf Kestrel mit HTTPS über 127.0.0.1.</summary>
public sealed class AgentWebServer : IAsyncLifetime
{
    public const string Password = "Kaffee am Morgen";
    private readonly string _dir = Directory.CreateTempSubdirectory("welrovan-web-").FullName;
    private WebApplication _app = null!;

    internal CertificateManager.TlsInfo Tls { get; private set; } = null!;
    internal SessionRegistry Registry { get; } = new();
    internal List<string> Notices { get; } = [];
    public HttpClient Client { get; private set; } = null!;
    public string Origin { get; private set; } = "";
    public int Port { get; private set; }
    /// <summary>Endpunkt hinter der Vermittlung: vor TLS kommt die Adresszeile.</summary>
    public int RelayPort { get; private set; }
    public X509ChainPolicy Policy { get; } =
        new() { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck };
    /// <summary>Anmeldung, die vor allen Fehlversuchen entstand.</summary>
    public string Cookie { get; private set; } = "";

    public async Task InitializeAsync()
    {
        Tls = CertificateManager.LoadOrCreate(_dir, regenerate: false);
        var config = new AgentConfig { PasswordIterations = 1000 };
        PasswordHasher.SetPassword(config, Password);
        var settings = new RuntimeSettings(viewOnly: false);
        Registry.Notice += (title, _) => { lock (Notices) Notices.Add(title); };

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        ListenOptions direct = null!, relayed = null!;
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, 0, l => (direct = l).UseHttps(Tls.Certificate));
            k.Listen(IPAddress.Loopback, 0, l =>
            {
                (relayed = l).Use(AgentHost.ReadRelayAddress);
                l.UseHttps(Tls.Certificate);
            });
        });
        _app = builder.Build();
        WebEndpoints.Map(_app, config, new AuthService(_dir), new NetworkFilter(config), Tls, settings, Registry,
            new FileTransfer(settings, Registry), new ClipboardImages(), new SelfUpdate(_dir, settings, Registry));
        await _app.StartAsync();

        Port = direct.IPEndPoint!.Port;
        RelayPort = relayed.IPEndPoint!.Port;
        Origin = $"https://127.0.0.1:{Port}";
        Policy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(File.ReadAllText(Tls.CaPath)));
        Client = new HttpClient(new SocketsHttpHandler { UseCookies = false, SslOptions = { CertificateChainPolicy = Policy } })
        {
            BaseAddress = new Uri(Origin),
        };
        Cookie = SessionCookie(await Send(HttpMethod.Post, "/api/login", JsonContent.Create(new { password = Password })))!;
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await _app.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    public Task<HttpResponseMessage> Send(HttpMethod method, string path, HttpContent? body = null, string? cookie = null,
        string? origin = "")
    {
        var request = new HttpRequestMessage(method, path) { Content = body };
        if (cookie is not null)
            request.Headers.Add("Cookie", "fs_sitzung=" + cookie);
        if (origin is not null)
            request.Headers.Add("Origin", origin.Length == 0 ? Origin : origin);
        return Client.SendAsync(request);
    }

    public static string? SessionCookie(HttpResponseMessage response) =>
        response.Headers.TryGetValues("Set-Cookie", out var values)
            ? values.Select(v => Regex.Match(v, "^fs_sitzung=([^;]+);.*httponly", RegexOptions.IgnoreCase))
                    .FirstOrDefault(m => m.Success)?.Groups[1].Value
            : null;

    public async Task<bool> LoggedIn(string? cookie) =>
        (await (await Send(HttpMethod.Get, "/api/session", cookie: cookie)).Content.ReadFromJsonAsync<JsonElement>())
            .GetProperty("loggedIn").GetBoolean();
}

public sealed class AgentWebTests(AgentWebServer server) : IClassFixture<AgentWebServer>
{
    private static JsonContent Login(string password) => JsonContent.Create(new { password });

    [Fact]
    public async Task LoginSetsTheCookieUntilLogoutAndWrongPasswordsLockOut()
    {
        Assert.False(await server.LoggedIn(null));
        var login = await server.Send(HttpMethod.Post, "/api/login", Login(AgentWebServer.Password));
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        var cookie = AgentWebServer.SessionCookie(login);
        Assert.True(await server.LoggedIn(cookie));

        Assert.Equal(HttpStatusCode.OK, (await server.Send(HttpMethod.Post, "/api/logout", cookie: cookie)).StatusCode);
        Assert.False(await server.LoggedIn(cookie));
        Assert.True(await server.LoggedIn(server.Cookie));

        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized,
                (await server.Send(HttpMethod.Post, "/api/login", Login("falsches Passwort"))).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests,
            (await server.Send(HttpMethod.Post, "/api/login", Login(AgentWebServer.Password))).StatusCode);

        Assert.Equal(["locked", "failed", "failed", "failed", "failed"], server.Registry.History().Select(h => h.Kind));
        Assert.All(server.Registry.History(), h => Assert.Equal("127.0.0.1", h.Address));
        lock (server.Notices)
            Assert.Equal(["Falsches Passwort", "Zugriff gesperrt"], server.Notices);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("https://andere-seite.example")]
    public async Task PostWithoutMatchingOriginIsRefused(string? origin)
    {
        var response = await server.Send(HttpMethod.Post, "/api/logout", cookie: server.Cookie, origin: origin);
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.True(await server.LoggedIn(server.Cookie));
    }

    [Fact]
    public async Task PageAndEveryFileItLoadsAreServedWithTheirTypes()
    {
        var page = await server.Send(HttpMethod.Get, "/");
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        var csp = page.Headers.GetValues("Content-Security-Policy").Single();
        Assert.Contains("script-src 'self';", csp);
        Assert.Contains("style-src 'self';", csp);

        var types = new Dictionary<string, string>
        {
            [".js"] = "text/javascript", [".css"] = "text/css", [".crt"] = "application/x-x509-ca-cert",
        };
        var html = await page.Content.ReadAsStringAsync();
        var files = Regex.Matches(html, "(?:src|href)=\"/?([^\":#]+)\"").Select(m => m.Groups[1].Value).ToList();
        Assert.Contains("app.js", files);
        Assert.Contains("app.css", files);
        foreach (var file in files)
        {
            var response = await server.Send(HttpMethod.Get, "/" + file);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(types[Path.GetExtension(file)], response.Content.Headers.ContentType?.MediaType);
        }
        Assert.Equal(File.ReadAllBytes(server.Tls.CaPath), await server.Client.GetByteArrayAsync("/ca.crt"));
    }

    [Fact]
    public async Task ClipboardImageIsStoredAndFetchedByToken()
    {
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4];
        var posted = await server.Send(HttpMethod.Post, "/api/clipimage", new ByteArrayContent(png), server.Cookie);
        var token = (await posted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();

        var fetched = await server.Send(HttpMethod.Get, "/api/clipimage/" + token, cookie: server.Cookie);
        Assert.Equal("image/png", fetched.Content.Headers.ContentType?.MediaType);
        Assert.Equal(png, await fetched.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task UpdateWithoutProAnswersTheProHint()
    {
        var response = await server.Send(HttpMethod.Post, "/api/update", new ByteArrayContent([1, 2, 3]), server.Cookie);
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Equal(ProFeatures.Hint("update"),
            (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task UploadWithoutLoginIsUnauthorized()
    {
        var response = await server.Send(HttpMethod.Post, "/api/upload?name=notiz.txt", new ByteArrayContent([1, 2, 3]));
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task RelayedConnectionsCountAsThePeerOfTheirAddressLine()
    {
        async Task<string?> Through(string line)
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Loopback, server.RelayPort);
            await tcp.GetStream().WriteAsync(Encoding.ASCII.GetBytes(line));
            using var tls = new SslStream(tcp.GetStream());
            try
            {
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = "localhost", CertificateChainPolicy = server.Policy,
                });
            }
            catch (Exception e) when (e is IOException or AuthenticationException)
            {
                return null;
            }
            await tls.WriteAsync("GET /api/session HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\n\r\n"u8.ToArray());
            return await new StreamReader(tls).ReadLineAsync();
        }

        Assert.Equal("HTTP/1.1 200 OK", await Through("192.168.5.7\n"));
        Assert.Equal("HTTP/1.1 403 Forbidden", await Through("8.8.8.8\n"));
        Assert.Null(await Through("keine Adresse\n"));
    }

    [Fact]
    public async Task StartErrorsAreExplained()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, server.Port));
        await using var second = builder.Build();
        var busy = await Assert.ThrowsAnyAsync<Exception>(() => second.StartAsync());

        Assert.Contains("ist schon belegt", AgentHost.DescribeStartError(busy, server.Port));
        Assert.Contains("--port", AgentHost.DescribeStartError(busy, server.Port));
        Assert.Contains("Zugriff verweigert", AgentHost.DescribeStartError(
            new IOException("bind", new SocketException((int)SocketError.AccessDenied)), 80));
        Assert.EndsWith("kaputt", AgentHost.DescribeStartError(new InvalidOperationException("kaputt"), 80));
    }

    [Fact]
    public void HistoryKeepsTheNewestEntries()
    {
        var registry = new SessionRegistry();
        for (var i = 0; i < SessionRegistry.MaxHistory + 5; i++)
            registry.NoteLoginFailure("10.0.0." + i, locked: false);
        var history = registry.History();
        Assert.Equal(SessionRegistry.MaxHistory, history.Count);
        Assert.Equal("10.0.0." + (SessionRegistry.MaxHistory + 4), history[0].Address);
    }

    [Fact]
    public async Task ControlPipeLinesAreSplitAcrossReads()
    {
        var name = "welrovan-test-" + Guid.NewGuid().ToString("N");
        using var writer = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var reader = new NamedPipeClientStream(".", name, PipeDirection.In, PipeOptions.Asynchronous);
        await Task.WhenAll(writer.WaitForConnectionAsync(), reader.ConnectAsync());
        await writer.WriteAsync(Encoding.UTF8.GetBytes("eins\n{\"op\":\"grüße\"}\n\nRest ohne Zeilenende"));
        writer.Dispose();

        var buffer = new MemoryStream();
        var chunk = new byte[3];   // zerteilt auch das ü
        var lines = new List<string?>();
        for (var i = 0; i < 4; i++)
            lines.Add(await ControlPipe.ReadLineAsync(reader, buffer, chunk, CancellationToken.None));
        Assert.Equal(["eins", "{\"op\":\"grüße\"}", "", null], lines);
    }
}
