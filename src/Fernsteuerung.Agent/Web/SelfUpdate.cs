using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Fernsteuerung.Agent.Service;
using Fernsteuerung.Agent.Setup;

namespace Fernsteuerung.Agent.Web;

/// <summary>
/// Updating from the web panel.
/// 
/// The browser hands a setup to the running agent, which checks the package, keeps it, and on request starts it through the service.
/// The old agent ends when the service is stopped, so it does not get to answer with a success message.
/// What it can do is announce the update beforehand and leave a note in the log.
/// </summary>
internal sealed class SelfUpdate(string dataDir, RuntimeSettings settings, SessionRegistry registry)
{
    private readonly Lock _sync = new();
    private Pending? _pending;

    private string Folder => Path.Combine(dataDir, "Update");

    private static bool TestMode =>
        false;

    /// <summary>Der letzte Update-Versuch, für die Anzeige.</summary>
    public RemoteUpdate.Result? Recent() =>
        RemoteUpdate.Recent(dataDir);

    /// <summary>
    /// Empfängt ein hochgeladenes Setup, gibt seine Versionsnummer her und merkt sie vor.
    /// Die Installation selbst bleibt ein eigener Schritt.
    /// </summary>
    public async Task<Offer> ReceiveAsync(Stream body, string peer, CancellationToken ct)
    {
        PrepareFolder();
        var setupPath = Path.Combine(Folder, "Welrovan-Setup.exe");
        await using (var file = new FileStream(setupPath, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.Asynchronous))
        {
            var buffer = new byte[262144];
            long written = 0;
            int read;
            while ((read = await body.ReadAsync(buffer, ct)) > 0)
            {
                written += read;
                if (written > 300L * 1024 * 1024)
                    throw new InvalidOperationException("Die Datei ist zu groß für ein Welrovan-Setup.");
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
            }
        }

        // Unter einem zufälligen Namen auspacken.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        SetupPackage.Unpacked unpacked;
        try
        {
            unpacked = await Task.Run(() => SetupPackage.Extract(setupPath, Path.Combine(Folder, token)), ct);
        }
        finally
        {
            try { File.Delete(setupPath); } catch { }
        }

        var current = InstallInfo.Version;
        var relation = SetupPackage.Compare(unpacked.Version, current);

        string? reason = null;
        if (!settings.ServiceMode && !TestMode)
            reason = "Aus dem Browser lässt sich nur aktualisieren, wenn Welrovan als Windows-Dienst läuft. " +
                     "Bitte das Setup auf dem Ziel-PC von Hand ausführen.";
        else if (SetupPackage.Compare(unpacked.Version, MinimumVersion) < 0)
            reason = $"Version {unpacked.Version} lässt sich nicht aus dem Browser installieren " +
                     $"(das geht erst ab {MinimumVersion}). Bitte das Setup auf dem Ziel-PC von Hand ausführen.";

        lock (_sync)
            _pending = new Pending(token, unpacked, reason == null, DateTime.UtcNow + PendingLifetime);

        Log.Info($"Update von {peer} hochgeladen und geprüft: Welrovan {unpacked.Version} (installiert: {current})" +
                 (reason == null ? "." : " – nicht installierbar."));
        return new Offer(token, unpacked.Version, current, relation, reason == null, reason);
    }

    /// <summary>Startet die hochgeladene Installation: Dienst und Fernsteuerung bekommen sie gleich zu spüren.</summary>
    public string Install(string token, string peer)
    {
        Pending pending;
        lock (_sync)
        {
            if (_pending is not { } p || p.Token != token || p.Expires < DateTime.UtcNow)
                throw new InvalidOperationException("Das Update ist nicht mehr da – bitte noch einmal hochladen.");
            pending = p;
            _pending = null;
        }
        if (!pending.CanInstall)
            throw new InvalidOperationException("Dieses Update lässt sich nicht aus dem Browser installieren.");
        if (!File.Exists(pending.Program.Path))
            throw new FileNotFoundException("Das ausgepackte Update fehlt – bitte noch einmal hochladen.");

        Log.Ok($"Update auf Welrovan {pending.Program.Version} von {peer} gestartet – Dienst und Fernsteuerung starten gleich neu.");
        registry.RaiseNotice("Welrovan wird aktualisiert",
            $"Version {pending.Program.Version}, ausgelöst von {PeerNames.Label(peer)}. Die Fernsteuerung ist gleich kurz weg.");
        Launch(pending.Program.Path);
        return pending.Program.Version;
    }

    /// <summary>
    /// Startet das Setup mit <c>--aktualisieren</c> über den Dienst in Sitzung 0; im Testbetrieb als Probelauf.
    /// </summary>
    private void Launch(string exe)
    {
        if (TestMode)
        {
            var probe = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var argument in new[] { "--aktualisieren", "--probelauf", "--daten", dataDir })
                probe.ArgumentList.Add(argument);
            Process.Start(probe)?.Dispose();
            return;
        }

        using var agent = SessionLauncher.Start(0u, exe, "--aktualisieren");
    }

    private void PrepareFolder()
    {
        Directory.CreateDirectory(Folder);
        foreach (var old in Directory.EnumerateDirectories(Folder))
            try { Directory.Delete(old, true); } catch { }
        lock (_sync)
            _pending = null;
    }

    /// <summary>Ältestes Setup, das sich aus dem Browser installieren lässt.</summary>
    private const string MinimumVersion = "1.6.8";

    private static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(10);

    private sealed record Pending(string Token, SetupPackage.Unpacked Program, bool CanInstall, DateTime Expires);

    /// <summary>Was vor dem Update geantwortet wird.</summary>
    public sealed record Offer(string Token, string Version, string Current, int Relation, bool CanInstall, string? Reason);
}
