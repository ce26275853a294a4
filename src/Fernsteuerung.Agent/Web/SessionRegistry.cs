using System.Collections.Concurrent;

namespace Fernsteuerung.Agent.Web;

internal sealed record SessionInfo(string Peer, DateTime Since, string Address = "");

/// <summary>Connections that have ended and failed logins, kept for the control panel.</summary>
internal sealed record HistoryEntry(string Peer, string Address, DateTime When, int Seconds, string Kind = "");

/// <summary>
/// The live sessions, seen by the agent. What the user wants to know from the control panel is "who is in front of my desktop right now".
/// </summary>
internal sealed class SessionRegistry
{
    public event Action? Changed;
    public event Action<string>? Connected;

    /// <summary>A serious event (Passwort falsch, Zugriff gesperrt). Subscribers turn it into a balloon notification shown to whoever is in front of the screen.</summary>
    public event Action<string, string>? Notice;

    public void RaiseNotice(string title, string text) => Notice?.Invoke(title, text);

    public int Count => _sessions.Count;

    /// <summary>Takes over every session except <paramref name="keep"/> and returns how many that were.</summary>
    public int KeepOnly(RemoteSession keep)
    {
        var others = 0;
        // Enumerating a ConcurrentDictionary does not throw on concurrent changes; a session added
        // during the loop may or may not be taken over.
        foreach (var session in _sessions.Keys)
        {
            if (ReferenceEquals(session, keep))
                continue;
            session.Takeover();
            others++;
        }
        return others;
    }

    /// <summary>Closes every open session.</summary>
    public void DisconnectAll(bool goingAway = false)
    {
        foreach (var session in _sessions.Keys)
            session.Disconnect(goingAway);
    }

    /// <summary>
    /// Tells every open session that the settings have changed. Without this a session that began in full-control mode
    /// keeps accepting input for as long as it stays open, no matter what the panel now says.
    /// </summary>
    public void BroadcastSettings()
    {
        foreach (var session in _sessions.Keys)
            session.NotifySettingsChanged();
    }

    /// <summary>An independent copy: nothing mutable is handed to whoever calls this.</summary>
    public IReadOnlyList<SessionInfo> Snapshot()
    {
        var list = new List<SessionInfo>();
        // Oldest session first.
        list.AddRange(_sessions.Values.OrderBy(s => s.Since));
        return list.AsReadOnly();
    }

    public void Add(RemoteSession session, string peer)
    {
        var address = PeerNames.Address(peer);
        var info = new SessionInfo(PeerNames.Label(peer), DateTime.Now, address);
        _sessions[session] = info;
        Changed?.Invoke();
        // Not awaited: Add returns before the name lookup, and Connected is raised later.
        AnnounceAsync(session, peer, info);
    }

    private async Task AnnounceAsync(RemoteSession session, string peer, SessionInfo info)
    {
        var resolved = await PeerNames.ResolveAsync(peer);
        if (resolved != null && resolved != info.Peer)
        {
            Log.Info($"Gegenstelle {info.Address} heißt {resolved}.");
            // Replaces only if the entry is still the one added here; if the session was removed
            // meanwhile, nothing is written back.
            if (_sessions.TryUpdate(session, info with { Peer = resolved }, info))
                Changed?.Invoke();
        }
        // Raised even when the session has already ended, with the resolved name when there is
        // one.
        Connected?.Invoke(resolved ?? info.Peer);
    }

    public void Remove(RemoteSession session)
    {
        if (!_sessions.TryRemove(session, out var info))
            return;
        // Clamped at 0 because DateTime.Now can jump back on a clock change; 89.6 s is stored as
        // 90.
        var seconds = (int)Math.Max(0, Math.Round((DateTime.Now - info.Since).TotalSeconds));
        Remember(new HistoryEntry(info.Peer, info.Address, info.Since, seconds));
        Changed?.Invoke();
    }

    /// <summary>Ein gescheiterter Anmeldeversuch: kommt ins Heft und wird gemeldet.</summary>
    public void NoteLoginFailure(string peer, bool locked)
    {
        Remember(new HistoryEntry(PeerNames.Label(peer), PeerNames.Address(peer), DateTime.Now, 0, locked ? "locked" : "failed"));
        Changed?.Invoke();

        // Falsche Passwörter höchstens einmal pro Minute melden, Sperren immer.
        var now = Environment.TickCount64;
        // Lockouts are always reported; other failures only if 60 s have passed since the last
        // report.
        if (!locked && now - _lastFailureNotice < 60_000)
            return;
        _lastFailureNotice = now;
        RaiseNotice(locked ? "Zugriff gesperrt" : "Falsches Passwort",
            locked ? PeerNames.Label(peer) + " hat es zu oft falsch versucht und ist jetzt kurz gesperrt."
                   : PeerNames.Label(peer) + " hat ein falsches Passwort eingegeben.");
    }

    public IReadOnlyList<HistoryEntry> History()
    {
        lock (_history)
            return _history.ToArray();
    }

    private void Remember(HistoryEntry entry)
    {
        lock (_history)
        {
            // Newest first; anything beyond MaxHistory drops off the old end.
            _history.AddFirst(entry);
            while (_history.Count > MaxHistory)
                _history.RemoveLast();
        }
    }

    public const int MaxHistory = 25;

    private readonly ConcurrentDictionary<RemoteSession, SessionInfo> _sessions = new();
    private readonly LinkedList<HistoryEntry> _history = new();

    /// <summary>
    /// Starts at -60 000 so the first failure is reported even when TickCount64 is still below 60
    /// 000 just after boot.
    /// </summary>
    private long _lastFailureNotice = -60_000;
}
