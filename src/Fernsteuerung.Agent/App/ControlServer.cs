/*
 * Runs a local named-pipe server through which a tray process reads the agent's state and log, and
 * sends JSON requests to change settings. AcceptLoopAsync creates one pipe instance at a time and
 * waits for a client. It hands each connected pipe to HandleClientAsync on its own task, then
 * creates the next instance. Each client is checked once by Inspect, and the resulting flag gates
 * every change request through RequireAdmin in HandleRequestAsync. Outgoing state snapshots, log
 * lines, notices and replies all pass through a per-client bounded channel, which a single writer
 * task drains one line at a time. Dispose cancels the one token shared by the accept loop and
 * every client handler.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Fernsteuerung.Agent.Licensing;
using Fernsteuerung.Agent.Native;
using Fernsteuerung.Agent.Setup;

namespace Fernsteuerung.Agent.App;

// Was das Tray-Symbol (im Benutzerbereich!) dem Agenten (Systemkonto) erzählt: die Einstellungen,
// das Protokoll, ein neues Passwort. Ändern darf nur, wer Administratorrechte hat oder unter
// demselben Konto läuft wie der Agent; alle anderen bekommen nur die Anzeige.
internal sealed class ControlServer : IDisposable
{
    /// <summary>
    /// Passed as the maximum number of server instances. A ninth simultaneous instance fails to
    /// create, and the accept loop logs it and retries after 2 seconds.
    /// </summary>
    private const int MaxClients = 8;

    private readonly AgentHost _host;
    private readonly string _name;
    /// <summary>
    /// Its token feeds the accept loop and, through linked sources, every client handler.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public ControlServer(AgentHost host)
    {
        _host = host;
        _name = ControlPipe.NameFor(host.DataDir);
    }

    public void Start() => _ = Task.Run(AcceptLoopAsync);

    private async Task AcceptLoopAsync()
    {
        var ct = _cts.Token;
        // Stays true until a pipe is actually created, because CreatePipe throws before the
        // assignment below. While another process holds the name, every 2-second retry still asks
        // for FirstPipeInstance.
        var firstInstance = true;

        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = CreatePipe(firstInstance);
                firstInstance = false;
                // Once cancellation is requested, the catch filter no longer matches, so the
                // exception leaves the loop and ends the accept task.
                await pipe.WaitForConnectionAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                pipe?.Dispose();
                Log.Warn("Lokaler Kontrollkanal: " + ex.Message);
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                continue;
            }

            // The loop does not await the handler, so it can immediately create the next instance
            // for another client.
            _ = Task.Run(() => HandleClientAsync(pipe, ct), CancellationToken.None);
        }
    }

    /// <summary>
    /// The ACL controls only who may open the pipe. LocalSystem and the agent's own account get
    /// full control, while Administrators and interactive users get read/write and attribute access
    /// without permission or ownership changes. Whether a client may change anything is decided
    /// separately by Inspect.
    /// </summary>
    private NamedPipeServerStream CreatePipe(bool firstInstance)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite | PipeAccessRights.ReadExtendedAttributes
            | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes
            | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions
            | PipeAccessRights.Synchronize, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite | PipeAccessRights.ReadExtendedAttributes
            | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes
            | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions
            | PipeAccessRights.Synchronize, AccessControlType.Allow));

        // When the agent runs as the system account, this repeats the LocalSystem rule; otherwise
        // it covers whichever account the agent runs under.
        using var current = WindowsIdentity.GetCurrent();
        var userSid = current.User!;
        security.AddAccessRule(new PipeAccessRule(userSid,
            PipeAccessRights.FullControl, AccessControlType.Allow));

        // FirstPipeInstance makes creation fail if any pipe with this name already exists.
        var options = PipeOptions.Asynchronous
                    | (firstInstance ? PipeOptions.FirstPipeInstance : 0);
        // Buffer sizes of 0 leave the in and out buffer sizing to the system.
        return NamedPipeServerStreamAcl.Create(_name, PipeDirection.InOut, MaxClients,
            PipeTransmissionMode.Byte, options, 0, 0, security);
    }

    // Ändern darf, wessen Prozess Administratorrechte hat oder unter demselben Konto läuft wie der Agent.
    private static (bool CanChange, string Who) Inspect(NamedPipeServerStream pipe)
    {
        // Identifies the client by the PID behind the pipe, then by its process token. Any failed
        // step returns CanChange false, so a client that cannot be identified is view-only. The
        // name is "?" without a PID, "Prozess <pid>" without a token, and the account name
        // otherwise.
        if (!ControlPipe.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid))
            return (false, "?");

        // PROCESS_QUERY_LIMITED_INFORMATION
        var process = Win32.OpenProcess(0x1000u, false, pid);
        if (process == IntPtr.Zero)
            return (false, $"Prozess {pid}");
        try
        {
            // TOKEN_QUERY | TOKEN_DUPLICATE
            if (!Win32.OpenProcessToken(process, 0x000Au, out var token))
                return (false, $"Prozess {pid}");
            try
            {
                using var identity = new WindowsIdentity(token);
                using var current = WindowsIdentity.GetCurrent();
                // A UAC-filtered token of an administrator does not pass this check, so an
                // unelevated tray counts as view-only unless it runs under the agent's own
                // account.
                var admin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                // Compares SIDs. For example, with the agent under SYSTEM, a tray also running as
                // SYSTEM gets sameUser true.
                var sameUser = identity.User is { } sid && sid == current.User;
                return (admin || sameUser, identity.Name);
            }
            finally
            {
                // The handles close in reverse order of opening, even when building the identity
                // throws.
                Win32.CloseHandle(token);
            }
        }
        finally
        {
            Win32.CloseHandle(process);
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken serverCt)
    {
        // This lets the writer task stop the read loop as well: a failed write cancels it and ends
        // ReadLineAsync.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
        var ct = linked.Token;

        // Checked once, so the access level holds for the whole connection.
        var (canChange, who) = Inspect(pipe);
        Log.Info($"Tray-Symbol verbunden: {who}" + (canChange ? "" : " (nur Anzeige)") + ".");

        // Alles, was an das Tray-Symbol geht, landet in dieser Warteschlange; nur eine Task schreibt
        // in die Pipe. Läuft sie voll, fällt die älteste Nachricht weg, statt den Aufrufer zu blockieren.
        var outbox = Channel.CreateBounded<object>(new BoundedChannelOptions(2000)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
        });

        // These handlers only enqueue. With DropOldest, TryWrite does not wait on a slow tray, so
        // host events never block; after TryComplete the writes are silently refused. BuildState
        // runs on whichever thread raised the event.
        void OnChanged() => outbox.Writer.TryWrite(BuildState(canChange));
        void OnLine(string line) => outbox.Writer.TryWrite(new { op = "log", line });
        void OnConnected(string peer) => outbox.Writer.TryWrite(new { op = "connected", peer });
        void OnNotice(string title, string text) => outbox.Writer.TryWrite(new { op = "notice", title, text });

        // The subscriptions happen before the initial state is queued, so any change after that
        // snapshot still produces a later state message.
        _host.Changed += OnChanged;
        _host.Sessions.Changed += OnChanged;
        _host.Sessions.Connected += OnConnected;
        _host.Sessions.Notice += OnNotice;
        Log.LineWritten += OnLine;

        var writer = Task.Run(async () =>
        {
            try
            {
                // Ends when the channel is completed and drained, or when ct is cancelled.
                await foreach (var msg in outbox.Reader.ReadAllAsync(ct))
                {
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(msg, ControlPipe.Json);
                    await pipe.WriteAsync(bytes, ct);
                    await pipe.WriteAsync("\n"u8.ToArray(), ct);
                    await pipe.FlushAsync(ct);
                }
            }
            catch
            {
                // Any failure, such as a broken pipe or cancellation, cancels the linked source
                // and so also ends the read loop below.
                linked.Cancel();
            }
        }, CancellationToken.None);

        try
        {
            // The full state and the recent log backlog are queued first, ahead of any reply.
            outbox.Writer.TryWrite(BuildState(canChange));
            outbox.Writer.TryWrite(new { op = "log-all", lines = Log.RecentLines() });

            var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            while (!ct.IsCancellationRequested)
            {
                var line = await ControlPipe.ReadLineAsync(pipe, buffer, chunk, ct);
                // A null line ends the connection; empty lines are ignored.
                if (line is null) break;
                if (line.Length == 0) continue;

                // Requests are handled one at a time. A slow diagnose or benchmark delays reading
                // the next line, while events keep flowing through the writer.
                var reply = await HandleRequestAsync(line, canChange, who);
                // A null reply means the line was not a JSON object, so nothing is sent back.
                if (reply is not null)
                    outbox.Writer.TryWrite(reply);
            }
        }
        catch (Exception)
        {
            // Das Tray-Symbol wird beendet, startet neu – normal.
        }
        finally
        {
            // Unsubscribing first stops new messages. Completing and cancelling then lets the
            // writer end, and it is awaited before the pipe is disposed so no write hits a
            // disposed pipe.
            _host.Changed -= OnChanged;
            _host.Sessions.Changed -= OnChanged;
            _host.Sessions.Connected -= OnConnected;
            _host.Sessions.Notice -= OnNotice;
            Log.LineWritten -= OnLine;

            outbox.Writer.TryComplete();
            linked.Cancel();
            try
            {
                await writer;
            }
            catch
            {
            }
            await pipe.DisposeAsync();
        }
    }

    /// <summary>
    /// Each connected client builds its own snapshot on every Changed event. Session history is
    /// filled only when IsPro is set and is an empty list otherwise. The canChange flag is included
    /// so the client learns its own access level.
    /// </summary>
    private object BuildState(bool canChange)
    {
        var live = _host.Sessions.Snapshot();
        var history = _host.IsPro ? _host.Sessions.History() : [];
        return new
        {
            op = "state",
            host = _host.HostName,
            version = InstallInfo.Version,
            urls = _host.Urls,
            fingerprint = _host.Tls.CaFingerprint,
            viewOnly = _host.ViewOnly,
            lockOnDisconnect = _host.LockOnDisconnect,
            idleMinutes = _host.IdleMinutes,
            sessions = live.Select(s => new { peer = s.Peer, since = s.Since, address = s.Address }),
            history = history.Select(h => new { peer = h.Peer, address = h.Address, when = h.When, seconds = h.Seconds, kind = h.Kind }),
            service = _host.ServiceMode,
            level = Elevation.OwnLevel,
            canChange,
            passwordSet = _host.HasPassword,
            license = LicenseInfo.From(_host.License),
            logFile = Path.Combine(_host.DataDir, "agent.log"),
        };
    }

    /// <summary>
    /// Returns either {id, ok=true, result} or {id, ok=false, error} with the exception message;
    /// the only exception is input that is not a JSON object, which gets null. The id is echoed
    /// back and stays 0 when it is absent, not a number, or if parsing fails first. For example,
    /// {"op":"ca","id":7} yields {id:7, ok:true, result:&lt;PEM&gt;}.
    /// </summary>
    private async Task<object?> HandleRequestAsync(string line, bool canChange, string who)
    {
        int id = 0;

        void RequireAdmin()
        {
            if (!canChange)
                throw new UnauthorizedAccessException(
                    "Dafür sind Administratorrechte nötig – Welrovan-Symbol mit Adminrechten starten.");
        }

        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (root.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.Number)
                id = idProp.GetInt32();
            var op = root.TryGetProperty("op", out var opProp) && opProp.ValueKind == JsonValueKind.String
                ? opProp.GetString()
                : null;

            object? result = null;
            switch (op)
            {
                case "viewOnly":
                    RequireAdmin();
                    // A missing or non-boolean value throws before the setting is assigned, which
                    // produces an error reply and leaves the setting unchanged.
                    _host.ViewOnly = root.GetProperty("value").GetBoolean();
                    break;
                case "lockOnDisconnect":
                    RequireAdmin();
                    _host.LockOnDisconnect = root.GetProperty("value").GetBoolean();
                    break;
                case "idleMinutes":
                    RequireAdmin();
                    _host.IdleMinutes = root.GetProperty("value").GetInt32();
                    break;
                case "disconnect":
                    RequireAdmin();
                    _host.Sessions.DisconnectAll(goingAway: true);
                    break;
                case "licenseActivate":
                {
                    RequireAdmin();
                    // Activate and Apply return null on success or a problem text. That text
                    // becomes an error reply here.
                    var problem = await _host.License.ActivateAsync(root.GetProperty("value").GetString());
                    if (problem is not null)
                        throw new InvalidOperationException(problem);
                    Log.Info("PRO freigeschaltet über das Statusfenster von " + who + ".");
                    break;
                }
                case "licenseApply":
                {
                    RequireAdmin();
                    var problem = _host.License.Apply(root.GetProperty("value").GetString());
                    if (problem is not null)
                        throw new InvalidOperationException(problem);
                    Log.Info("Freischaltung eingefügt über das Statusfenster von " + who + ".");
                    break;
                }
                case "licenseRelease":
                {
                    RequireAdmin();
                    var problem = await _host.License.ReleaseAsync();
                    // Release reports its problem text as a successful result instead, with ""
                    // meaning no problem.
                    result = problem ?? "";
                    break;
                }
                case "licenseRequest":
                {
                    RequireAdmin();
                    var key = LicenseKey.Normalize(root.GetProperty("value").GetString());
                    if (key is null)
                        throw new ArgumentException(
                            "Der Lizenzschlüssel stimmt nicht – bitte noch einmal prüfen (DEXP-XXXXX-XXXXX-XXXXX-XXXXX).");
                    result = _host.License.OfflineRequest(key);
                    break;
                }
                case "password":
                {
                    RequireAdmin();
                    var pw = root.GetProperty("value").GetString() ?? "";
                    // Accepts 10 to 1024 characters. For example, 9 or 1025 characters are both
                    // rejected.
                    if (pw.Length < 10 || pw.Length > 1024)
                        throw new ArgumentException("Das Passwort braucht mindestens 10 Zeichen.");
                    await Task.Run(() => _host.ChangePassword(pw));
                    Log.Info("Passwort geändert über das Tray-Symbol von " + who + ".");
                    break;
                }
                // ca and diagnose skip RequireAdmin, so view-only clients can use them.
                case "ca":
                    result = _host.CaPem;
                    break;
                case "diagnose":
                    result = await Task.Run(() => Diagnostics.Run(_host.Store, _host.Config, _host.ServiceMode));
                    break;
                case "benchmark":
                    RequireAdmin();
                    // The benchmark gets a function that reads the live session count.
                    result = await Task.Run(() => Benchmark.RunText(() => _host.Sessions.Count));
                    break;
                // This also catches a missing or non-string op, where op is null and the message
                // ends after the colon.
                default:
                    throw new ArgumentException("Unbekannte Anfrage: " + op);
            }
            return new { id, ok = true, result };
        }
        catch (Exception ex)
        {
            return new { id, ok = false, error = ex.Message };
        }
    }

    /// <summary>
    /// Only cancels the token. Client pipes are closed by their own handlers once the linked tokens
    /// fire.
    /// </summary>
    public void Dispose() => _cts.Cancel();
}
