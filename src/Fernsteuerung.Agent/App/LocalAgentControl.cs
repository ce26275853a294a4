using Fernsteuerung.Agent.Licensing;
using Fernsteuerung.Agent.Native;
using Fernsteuerung.Agent.Web;

namespace Fernsteuerung.Agent.App;

/// <summary>
/// Die Bedienoberfläche zum Agenten im selben Prozess (ohne Dienst) – dieselben Regeln wie über den Steuerkanal
/// (<see cref="ControlServer"/>), nur ohne Pipe: Ändern darf hier, wer das Programm gestartet hat.
/// </summary>
internal sealed class LocalAgentControl : IAgentControl, IDisposable
{
    private readonly AgentHost _host;

    public LocalAgentControl(AgentHost host)
    {
        _host = host;
        _host.Changed += OnChanged;
        _host.Sessions.Changed += OnChanged;
        _host.Sessions.Connected += OnConnected;
        _host.Sessions.Notice += OnNotice;
        Log.LineWritten += OnLine;
    }

    public int RightsLevel => Elevation.OwnLevel;
    public bool CanChange => true;
    public bool IsService => false;
    public bool Available => true;
    public string HostName => _host.HostName;
    public IReadOnlyList<string> Urls => _host.Urls;
    public string CaFingerprint => _host.Tls.CaFingerprint;
    public bool ViewOnly => _host.ViewOnly;
    public bool LockOnDisconnect => _host.LockOnDisconnect;
    public int IdleMinutes => _host.IdleMinutes;
    public bool PasswordSet => _host.HasPassword;
    public LicenseInfo License => LicenseInfo.From(_host.License);
    public IReadOnlyList<SessionInfo> Sessions => _host.Sessions.Snapshot();
    public IReadOnlyList<HistoryEntry> History => _host.IsPro ? _host.Sessions.History() : [];
    public string LogFilePath => Path.Combine(_host.DataDir, "agent.log");

    public string[] RecentLog() => Log.RecentLines();

    public event Action? Changed;
    public event Action<string>? Connected;
    public event Action<string, string>? Notice;
    public event Action<string>? LogLine;
    /// <summary>Das Protokoll dieses Prozesses beginnt nie neu.</summary>
    public event Action? LogReset { add { } remove { } }

    private void OnChanged() => Changed?.Invoke();
    private void OnConnected(string peer) => Connected?.Invoke(peer);
    private void OnNotice(string title, string text) => Notice?.Invoke(title, text);
    private void OnLine(string line) => LogLine?.Invoke(line);

    public Task SetViewOnlyAsync(bool value) => Task.Run(() => _host.ViewOnly = value);
    public Task SetLockOnDisconnectAsync(bool value) => Task.Run(() => _host.LockOnDisconnect = value);
    public Task SetIdleMinutesAsync(int minutes) => Task.Run(() => _host.IdleMinutes = minutes);

    public Task DisconnectAllAsync()
    {
        _host.Sessions.DisconnectAll(goingAway: true);
        return Task.CompletedTask;
    }

    public async Task ActivateLicenseAsync(string key)
    {
        var problem = await _host.License.ActivateAsync(key);
        if (problem is not null)
            throw new InvalidOperationException(problem);
        Log.Info("PRO freigeschaltet über das Statusfenster.");
    }

    public Task ApplyLicenseAsync(string token)
    {
        var problem = _host.License.Apply(token);
        if (problem is not null)
            throw new InvalidOperationException(problem);
        Log.Info("Freischaltung eingefügt über das Statusfenster.");
        return Task.CompletedTask;
    }

    public async Task<string> ReleaseLicenseAsync() => await _host.License.ReleaseAsync() ?? "";

    public Task<string> LicenseRequestAsync(string key)
    {
        var normalized = LicenseKey.Normalize(key) ?? throw new ArgumentException(
            "Der Lizenzschlüssel stimmt nicht – bitte noch einmal prüfen (DEXP-XXXXX-XXXXX-XXXXX-XXXXX).");
        return Task.FromResult(_host.License.OfflineRequest(normalized));
    }

    public async Task ChangePasswordAsync(string password)
    {
        if (password.Length < 10 || password.Length > 1024)
            throw new ArgumentException("Das Passwort braucht mindestens 10 Zeichen.");
        await Task.Run(() => _host.ChangePassword(password));
        Log.Info("Passwort geändert über das Tray-Symbol.");
    }

    public Task<string> GetCaPemAsync() => Task.FromResult(_host.CaPem);

    public Task<string> DiagnoseAsync() =>
        Task.Run(() => Diagnostics.Run(_host.Store, _host.Config, _host.ServiceMode));

    public Task<string> BenchmarkAsync() => Task.Run(() => Benchmark.RunText(() => _host.Sessions.Count));

    public void Dispose()
    {
        _host.Changed -= OnChanged;
        _host.Sessions.Changed -= OnChanged;
        _host.Sessions.Connected -= OnConnected;
        _host.Sessions.Notice -= OnNotice;
        Log.LineWritten -= OnLine;
    }
}
