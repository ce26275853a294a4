/*
 * Client side of the control channel. A background loop keeps a named-pipe connection to the
 * service, retries 1.5 s after each failure, and reads newline-separated JSON messages. Messages
 * with an "op" are pushed events: they replace the cached state, fill the log buffer or raise
 * events. Messages with an "id" answer a request. RequestAsync writes a request line, parks a
 * completion source under a fresh id and waits for the matching answer or a timeout. The
 * properties read the latest state snapshot and fall back to defaults while no service is
 * connected.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using Fernsteuerung.Agent.Licensing;
using Fernsteuerung.Agent.Setup;
using Fernsteuerung.Agent.Web;

namespace Fernsteuerung.Agent.App;

/// <summary>
/// Die Bedienoberfläche als Gegenstück des Dienstes: Sie nutzt nicht einfach den
/// Arbeitsspeicher des Dienstes, sondern verbindet sich mit ihm über einen Steuerkanal
/// (benannte Pipe) und erhält von dort Zustand, Logbuch und Meldungen.
/// </summary>
internal sealed class PipeAgentControl : IAgentControl, IDisposable
{
    private readonly string _name;
    private NamedPipeClientStream? _pipe;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Each "state" message replaces this as a whole, and a disconnect sets it to null, so readers
    /// see one complete snapshot or none.
    /// </summary>
    private volatile StateDto? _state;
    /// <summary>
    /// Set once per connection from VerifyServer, before the pipe is published.
    /// </summary>
    private volatile bool _verified;
    /// <summary>
    /// Requests still waiting for an answer, keyed by request id. An entry is removed by its
    /// answer, a timeout, a failed write or the loss of the connection.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private int _nextId;
    /// <summary>
    /// Serialises writers so that two requests never interleave their bytes on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly Lock _logLock = new();
    /// <summary>
    /// The latest log lines from the service. _logLock guards them because the read loop fills the
    /// list while other callers read it.
    /// </summary>
    private readonly List<string> _log = [];

    public PipeAgentControl(string dataDir) => _name = ControlPipe.NameFor(dataDir);

    /// <summary>Beginnt, den Kanal zu halten und Verbindungsabbrüche geduldig zu überbrücken.</summary>
    public void Start() => _ = Task.Run(RunAsync);

    public bool IsService => true;
    public bool Available => _state is not null;
    /// <summary>
    /// Die Gegenstelle ließ sich als die Dienst-Datei beweisen (Programmpfade beider
    /// Seiten verglichen) – nur dann wird ihr ein Passwort geschickt.
    /// </summary>
    public bool Verified => _verified;
    public string HostName => _state?.Host ?? Environment.MachineName;
    public IReadOnlyList<string> Urls => _state?.Urls ?? [];
    public string CaFingerprint => _state?.Fingerprint ?? "";
    public int RightsLevel => _state?.Level ?? 0;
    public bool CanChange => _state?.CanChange ?? false;
    public bool ViewOnly => _state?.ViewOnly ?? false;
    public bool LockOnDisconnect => _state?.LockOnDisconnect ?? false;
    public int IdleMinutes => _state?.IdleMinutes ?? 0;
    /// <summary>
    /// Unlike the other flags, this reads as true while no state is known.
    /// </summary>
    public bool PasswordSet => _state?.PasswordSet ?? true;

    /// <summary>
    /// Gives LicenseInfo.Unknown without state; otherwise copies the transmitted license fields one
    /// to one.
    /// </summary>
    public LicenseInfo License =>
        _state?.License is not { } l ? LicenseInfo.Unknown :
        new LicenseInfo(l.Pro, l.Edition, l.Holder, l.Key, l.Seats, l.Site, l.Expires, l.Status, l.Machine, l.Transmitted);

    /// <summary>
    /// Builds a new list on each access, with start times converted to local time. The list is
    /// empty while disconnected.
    /// </summary>
    public IReadOnlyList<SessionInfo> Sessions =>
        _state?.Sessions.Select(s => new SessionInfo(s.Peer, s.Since.ToLocalTime(), s.Address)).ToList()
        ?? new List<SessionInfo>();

    public IReadOnlyList<HistoryEntry> History =>
        _state?.History.Select(h => new HistoryEntry(h.Peer, h.Address, h.When.ToLocalTime(), h.Seconds, h.Kind)).ToList()
        ?? new List<HistoryEntry>();

    /// <summary>Die Logdatei des Dienstes.</summary>
    public string LogFilePath =>
        string.IsNullOrEmpty(_state?.LogFile)
            ? Path.Combine(Config.ConfigStore.MachineDataDir, "agent.log")
            : _state!.LogFile;

    /// <summary>
    /// Returns a copy, so callers may enumerate it while the read loop keeps adding lines.
    /// </summary>
    public string[] RecentLog()
    {
        lock (_logLock) return _log.ToArray();
    }

    /// <summary>
    /// All of these events are raised from the background connection loop.
    /// </summary>
    public event Action? Changed;
    public event Action<string>? Connected;
    public event Action<string, string>? Notice;
    public event Action<string>? LogLine;
    public event Action? LogReset;

    private async Task RunAsync()
    {
        var ct = _cts.Token;
        // Makes sure Changed fires once per outage, including the very first failed attempt when
        // no state was ever received.
        var reportedMissing = false;
        while (!ct.IsCancellationRequested)
        {
            // Each attempt gets a fresh client stream. Identification lets the server learn the
            // client's identity but not impersonate it.
            var pipe = new NamedPipeClientStream(".", _name, PipeDirection.InOut,
                PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Identification);
            try
            {
                // Waits at most 1.5 s for the server. A timeout or any later error lands in the
                // empty catch and leads to another attempt.
                await pipe.ConnectAsync(1500, ct);
                _verified = VerifyServer(pipe);
                // The pipe is published only after verification, so RequestAsync sees _verified
                // already set for this connection.
                _pipe = pipe;
                reportedMissing = false;
                await ReadLoopAsync(pipe, ct);
            }
            catch
            {
                // kein Dienst da / Verbindung weg – unten wird neu versucht
            }
            finally
            {
                _pipe = null;
                await pipe.DisposeAsync();
                // Every request still waiting fails with an IOException instead of running into
                // its timeout.
                foreach (var (key, tcs) in _pending)
                    if (_pending.TryRemove(key, out _))
                        tcs.TrySetException(new IOException("Keine Verbindung zum Welrovan-Dienst."));
                // Changed is raised only if there was state to drop or the outage has not been
                // reported yet, so repeated failed attempts stay silent.
                if (_state is not null || !reportedMissing)
                {
                    _state = null;
                    reportedMissing = true;
                    Changed?.Invoke();
                }
            }
            // Dispose cancels this delay and ends the loop; otherwise the next attempt follows
            // after 1.5 s.
            try { await Task.Delay(1500, ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Beweist die Gegenstelle an einer Pipe: Ihr Prozess muss dieselbe Programmdatei
    /// ausführen wie dieser.
    /// </summary>
    private static bool VerifyServer(NamedPipeClientStream pipe)
    {
        if (!ControlPipe.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid))
            return false;
        var image = ControlPipe.ImagePath(pid);
        var own = Environment.ProcessPath;
        return image is not null && own is not null && InstallInfo.SamePath(image, own);
    }

    private async Task ReadLoopAsync(NamedPipeClientStream pipe, CancellationToken ct)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        while (true)
        {
            var line = await ControlPipe.ReadLineAsync(pipe, buffer, chunk, ct);
            // A null line ends this loop, and RunAsync then reconnects.
            if (line is null)
                return;
            if (line.Length == 0)
                continue;
            // Malformed JSON throws out of the loop and is handled like a lost connection.
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.TryGetProperty("op", out var ev))
            {
                switch (ev.GetString())
                {
                    case "state":
                        _state = JsonSerializer.Deserialize<StateDto>(root, ControlPipe.Json);
                        Changed?.Invoke();
                        break;
                    case "log":
                        AddLog(root.GetProperty("line").GetString() ?? "");
                        break;
                    case "log-all":
                        // A full log replaces the buffer and raises LogReset instead of one
                        // LogLine per line.
                        lock (_logLock)
                        {
                            _log.Clear();
                            _log.AddRange(root.GetProperty("lines").EnumerateArray()
                                .Select(l => l.GetString() ?? ""));
                        }
                        LogReset?.Invoke();
                        break;
                    case "connected":
                        Connected?.Invoke(root.GetProperty("peer").GetString() ?? "?");
                        break;
                    case "notice":
                        Notice?.Invoke(root.GetProperty("title").GetString() ?? "Welrovan",
                            root.GetProperty("text").GetString() ?? "");
                        break;
                }
                continue;
            }
            // An answer whose id is no longer pending, for example after its request timed out, is
            // dropped.
            if (root.TryGetProperty("id", out var id) && _pending.TryRemove(id.GetInt32(), out var tcs))
            {
                if (root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                    tcs.TrySetResult(root.TryGetProperty("result", out var result) ? result.Clone() : default);
                else
                    tcs.TrySetException(new InvalidOperationException(
                        root.TryGetProperty("error", out var err) ? err.GetString() : "Unbekannter Fehler"));
            }
        }
    }

    private void AddLog(string line)
    {
        lock (_logLock)
        {
            _log.Add(line);
            // Keeps only the newest 500 lines: at 501 lines, the oldest one is removed. LogLine is
            // raised outside the lock.
            if (_log.Count > 500)
                _log.RemoveRange(0, _log.Count - 500);
        }
        LogLine?.Invoke(line);
    }

    private async Task<JsonElement> RequestAsync(string op, object? value = null, int timeoutMs = 15_000)
    {
        // Fails at once while no connection is published.
        var pipe = _pipe ?? throw new IOException("Keine Verbindung zum Welrovan-Dienst.");
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously, so completing this source from the read loop does not
        // run the caller's code on the reader and stall further messages.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so an answer cannot arrive before its id is known.
        _pending[id] = tcs;
        // The message carries id and op, plus value only when one is given.
        object message = value is not null ? new { id, op, value } : new { id, op };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, ControlPipe.Json);
        await _writeLock.WaitAsync();
        try
        {
            await pipe.WriteAsync(bytes);
            await pipe.WriteAsync("\n"u8.ToArray());
            await pipe.FlushAsync();
        }
        catch
        {
            // A failed write removes the pending entry and surfaces as an IOException.
            _pending.TryRemove(id, out _);
            throw new IOException("Keine Verbindung zum Welrovan-Dienst.");
        }
        finally
        {
            _writeLock.Release();
        }
        // The default wait is 15 s. On timeout the entry is removed, so the read loop drops a late
        // answer.
        if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) != tcs.Task)
        {
            _pending.TryRemove(id, out _);
            throw new TimeoutException("Der Welrovan-Dienst antwortet nicht.");
        }
        // Awaiting the completed task rethrows an error answer or a lost-connection IOException.
        return await tcs.Task;
    }

    public Task SetViewOnlyAsync(bool value) => RequestAsync("viewOnly", value);
    public Task SetLockOnDisconnectAsync(bool value) => RequestAsync("lockOnDisconnect", value);
    public Task SetIdleMinutesAsync(int value) => RequestAsync("idleMinutes", value);
    public Task DisconnectAllAsync() => RequestAsync("disconnect");
    public Task ActivateLicenseAsync(string key) => RequestAsync("licenseActivate", key, 45_000);
    /// <summary>Übergibt dem Dienst einen Lizenz-Eintrag.</summary>
    public Task ApplyLicenseAsync(string token) => RequestAsync("licenseApply", token);
    public async Task<string> ReleaseLicenseAsync() =>
        (await RequestAsync("licenseRelease", timeoutMs: 45_000)).GetString() ?? "";
    public async Task<string> LicenseRequestAsync(string key) =>
        (await RequestAsync("licenseRequest", key)).GetString() ?? "";
    public Task ChangePasswordAsync(string password)
    {
        // The password is sent only over a connection whose server passed VerifyServer.
        if (!_verified)
            throw new UnauthorizedAccessException(
                "Die Gegenstelle ließ sich nicht als Welrovan-Dienst bestätigen – Passwort wird nicht übertragen.");
        return RequestAsync("password", password);
    }
    public async Task<string> GetCaPemAsync() => (await RequestAsync("ca")).GetString() ?? "";
    /// <summary>
    /// Longer waits apply here than the default 15 s: license calls 45 s, diagnosis 60 s, benchmark
    /// 180 s.
    /// </summary>
    public async Task<string> DiagnoseAsync() => (await RequestAsync("diagnose", timeoutMs: 60_000)).GetString() ?? "";
    /// <summary>Lässt den Dienst eine Messung ausführen.</summary>
    public async Task<string> BenchmarkAsync() =>
        (await RequestAsync("benchmark", timeoutMs: 180_000)).GetString() ?? "";

    /// <summary>
    /// Only cancels the background loop, which disposes the current pipe in its finally block.
    /// </summary>
    public void Dispose() => _cts.Cancel();

    /// <summary>Abbild des Diensts, so wie er im Steuerkanal meldet.</summary>
    private sealed class StateDto
    {
        public string Host { get; set; } = "";
        public string Version { get; set; } = "";
        public List<string> Urls { get; set; } = [];
        public string Fingerprint { get; set; } = "";
        public bool ViewOnly { get; set; }
        public bool LockOnDisconnect { get; set; }
        public int IdleMinutes { get; set; }
        public bool Service { get; set; }
        public int Level { get; set; }
        public bool CanChange { get; set; }
        public bool PasswordSet { get; set; }
        public LicenseDto License { get; set; } = new();
        public List<SessionDto> Sessions { get; set; } = [];
        public List<HistoryDto> History { get; set; } = [];
        public string LogFile { get; set; } = "";
    }

    private sealed class LicenseDto
    {
        public bool Pro { get; set; }
        public string Edition { get; set; } = "Standard";
        public string Holder { get; set; } = "";
        public string Key { get; set; } = "";
        public int Seats { get; set; }
        public bool Site { get; set; }
        public DateTime? Expires { get; set; }
        public string Status { get; set; } = "";
        public string Machine { get; set; } = "";
        public string Transmitted { get; set; } = "";
    }

    private sealed class SessionDto
    {
        public string Peer { get; set; } = "";
        public DateTime Since { get; set; }
        public string Address { get; set; } = "";
    }

    private sealed class HistoryDto
    {
        public string Peer { get; set; } = "";
        public string Address { get; set; } = "";
        public DateTime When { get; set; }
        public int Seconds { get; set; }
        public string Kind { get; set; } = "";
    }
}
