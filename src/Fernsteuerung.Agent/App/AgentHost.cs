using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Licensing;
using Fernsteuerung.Agent.Native;
using Fernsteuerung.Agent.Security;
using Fernsteuerung.Agent.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace Fernsteuerung.Agent.App;

/// <summary>
/// Der laufende Agent: HTTPS-Server (Kestrel) mit den Browser-Endpunkten, die Sitzungen, die Laufzeitschalter, die
/// Lizenz, das Zertifikat und das Passwort. <c>--port</c> wird gespeichert; <c>--adresse</c>, <c>--nur-ansicht</c> und
/// <c>--daten</c> gelten nur für diesen Lauf.
/// </summary>
internal sealed class AgentHost
{
    private const int StartAttempts = 5;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private readonly string? _relayPipe;
    private readonly IPAddress? _bind;
    private readonly RuntimeSettings _settings;
    private readonly AuthService _auth;
    private readonly NetworkFilter _filter;
    private readonly SelfUpdate _update;
    private readonly FileTransfer _files;
    private readonly ClipboardImages _images = new();
    private readonly KeepAwake _keepAwake = new();
    private readonly Lock _configLock = new();
    private WebApplication? _app;

    /// <param name="serviceMode">Läuft als Systemkonto unter dem Dienst (Sitzungs-Agent).</param>
    public AgentHost(ConfigStore store, AgentConfig config, CommandLineOptions options, bool serviceMode)
    {
        Store = store;
        Config = config;
        ServiceMode = serviceMode;
        _relayPipe = options.RelayPipe;

        if (options.Port is { } port && port != config.Port)
        {
            config.Port = port;
            store.Save(config);
        }
        Port = config.EffectivePort;
        _bind = options.BindAddress ?? ParseBindAddress(config.BindAddress);
        HostName = Dns.GetHostName();

        Tls = CertificateManager.LoadOrCreate(DataDir, options.NewCertificate);
        License = new LicenseService(DataDir, config.LicenseServer, config.LicenseSendHostName);
        _settings = new RuntimeSettings(options.ViewOnly || config.ViewOnly)
        {
            ServiceMode = serviceMode,
            LockOnDisconnect = config.LockOnDisconnect,
            IdleMinutes = config.IdleMinutes,
        };
        ApplyLicense();
        Sessions = new SessionRegistry();
        _update = new SelfUpdate(DataDir, _settings, Sessions);
        _files = new FileTransfer(_settings, Sessions);
        _auth = new AuthService(DataDir);
        _filter = new NetworkFilter(config);
        Urls = BuildUrls();

        License.Changed += () =>
        {
            ApplyLicense();
            Sessions.BroadcastSettings();
            Changed?.Invoke();
        };
        Sessions.Changed += () => _keepAwake.Set(Sessions.Count > 0);
    }

    /// <summary>Einstellungen, Passwort oder Lizenz haben sich geändert.</summary>
    public event Action? Changed;

    public ConfigStore Store { get; }
    public AgentConfig Config { get; }
    public string DataDir => Store.DataDir;
    public string HostName { get; }
    public int Port { get; }
    public IReadOnlyList<string> Urls { get; }
    public CertificateManager.TlsInfo Tls { get; }
    public string CaPem => File.ReadAllText(Tls.CaPath);
    public SessionRegistry Sessions { get; }
    public LicenseService License { get; }
    public bool IsPro => License.IsPro;
    public bool ServiceMode { get; }
    public bool HasPassword => !string.IsNullOrEmpty(Config.PasswordHash);

    public bool ViewOnly
    {
        get => _settings.ViewOnly;
        set
        {
            _settings.ViewOnly = value;
            SaveAndAnnounce(() => Config.ViewOnly = value);
        }
    }

    public bool LockOnDisconnect
    {
        get => _settings.LockOnDisconnect;
        set
        {
            _settings.LockOnDisconnect = value;
            SaveAndAnnounce(() => Config.LockOnDisconnect = value);
        }
    }

    public int IdleMinutes
    {
        get => _settings.IdleMinutes;
        set
        {
            var minutes = Math.Max(0, value);
            _settings.IdleMinutes = minutes;
            SaveAndAnnounce(() => Config.IdleMinutes = minutes);
        }
    }

    /// <summary>Neues Passwort: gespeichert, alle Browser-Anmeldungen ungültig, alle Verbindungen getrennt.</summary>
    public void ChangePassword(string password)
    {
        lock (_configLock)
        {
            PasswordHasher.SetPassword(Config, password);
            Store.Save(Config);
        }
        _auth.RevokeAll();
        Sessions.DisconnectAll(goingAway: true);
        Changed?.Invoke();
    }

    /// <summary>Startet den Server; ist der Port noch belegt (gleich nach einem Neustart), ein paar weitere Versuche.</summary>
    public void StartWithRetry()
    {
        Exception? last = null;
        for (var attempt = 1; attempt <= StartAttempts; attempt++)
        {
            if (last is not null)
            {
                Log.Warn($"Start fehlgeschlagen ({last.Message}) – neuer Versuch in {RetryDelay.TotalSeconds:0} s.");
                Thread.Sleep(RetryDelay);
            }
            var app = Build();
            try
            {
                app.StartAsync().GetAwaiter().GetResult();
                _app = app;
                Log.Ok(_relayPipe is null
                    ? $"Bereit – lausche auf Port {Port}."
                    : $"Bereit – Verbindungen kommen über den Dienst (Port {Port}).");
                Log.Info("Erreichbar unter " + string.Join("  ", Urls));
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                app.DisposeAsync().AsTask().GetAwaiter().GetResult();
                if (ex is not IOException)
                    break;
            }
        }
        ExceptionDispatchInfo.Throw(last!);
    }

    public void Stop()
    {
        Sessions.DisconnectAll(goingAway: true);
        if (Interlocked.Exchange(ref _app, null) is { } app)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                app.StopAsync(timeout.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
            }
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        _keepAwake.Dispose();
    }

    /// <summary>Startfehler als Satz für Benutzer und Protokoll.</summary>
    public static string DescribeStartError(Exception error, int port)
    {
        for (var e = error; e is not null; e = e.InnerException)
        {
            if (e is AddressInUseException or SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse })
                return $"Port {port} ist schon belegt – läuft Welrovan bereits, oder nutzt ein anderes Programm diesen Port? " +
                       "Einen anderen Port wählen: Welrovan.exe --port <nummer>";
            if (e is UnauthorizedAccessException or SocketException { SocketErrorCode: SocketError.AccessDenied })
                return $"Port {port} lässt sich nicht öffnen: Zugriff verweigert (von Windows reserviert oder von einer " +
                       "Sicherheitssoftware gesperrt). Einen anderen Port wählen: Welrovan.exe --port <nummer>";
        }
        return "Die Fernsteuerung ließ sich nicht starten: " + error.Message;
    }

    private WebApplication Build()
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = [],
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Configuration.Sources.Clear();
        builder.Logging.ClearProviders();
        if (_relayPipe is not null)
            builder.WebHost.UseNamedPipes();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.AddServerHeader = false;
            if (_relayPipe is not null)
                kestrel.ListenNamedPipe(_relayPipe, listen =>
                {
                    listen.Use(ReadRelayAddress);
                    listen.UseHttps(Tls.Certificate);
                });
            else
                kestrel.Listen(_bind ?? (Socket.OSSupportsIPv6 ? IPAddress.IPv6Any : IPAddress.Any), Port,
                    listen => listen.UseHttps(Tls.Certificate));
        });

        var app = builder.Build();
        WebEndpoints.Map(app, Config, _auth, _filter, Tls, _settings, Sessions, _files, _images, _update);
        return app;
    }

    /// <summary>
    /// Verbindungs-Middleware vor TLS: liest die Adresszeile der Vermittlung und setzt sie als Gegenstelle, damit
    /// Netzfilter, Sperre und Protokoll die echte Gegenstelle sehen. Ohne gültige Zeile wird die Verbindung geschlossen.
    /// </summary>
    internal static ConnectionDelegate ReadRelayAddress(ConnectionDelegate next) => async connection =>
    {
        IPAddress? peer;
        try
        {
            peer = await RelayFront.ReadAddressLineAsync(connection.Transport.Input, connection.ConnectionClosed);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
            return;
        }
        if (peer is null)
        {
            Log.Warn("Vermittlung: Verbindung ohne gültige Adresszeile verworfen.");
            return;
        }
        connection.RemoteEndPoint = new IPEndPoint(peer, 0);
        await next(connection);
    };

    private IReadOnlyList<string> BuildUrls()
    {
        if (_bind is { } bind && !bind.Equals(IPAddress.Any) && !bind.Equals(IPAddress.IPv6Any))
            return [Url(bind.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{bind}]" : bind.ToString())];
        return [Url(HostName), .. CertificateManager.LocalIPv4Addresses().Select(Url)];
    }

    private string Url(string host) => $"https://{host}:{Port}/";

    private static IPAddress? ParseBindAddress(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        if (IPAddress.TryParse(text.Trim(), out var address))
            return address;
        Log.Warn($"Adresse „{text}“ in config.json ist keine IP-Adresse – es wird auf allen Adressen gelauscht.");
        return null;
    }

    private void ApplyLicense()
    {
        _settings.Pro = License.IsPro;
        _settings.Licensee = License.State.Holder;
    }

    private void SaveAndAnnounce(Action change)
    {
        lock (_configLock)
        {
            change();
            Store.Save(Config);
        }
        Sessions.BroadcastSettings();
        Changed?.Invoke();
    }
}
