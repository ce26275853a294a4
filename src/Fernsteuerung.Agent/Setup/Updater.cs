using System.Diagnostics;

namespace Fernsteuerung.Agent.Setup;

/// <summary>
/// <c>--aktualisieren [--probelauf]</c>: spielt ein im Browser hochgeladenes Update ein. Läuft als SYSTEM in Sitzung 0
/// aus dem ausgepackten Setup (gestartet von <c>SelfUpdate</c>): Dienst anhalten, installiertes Programm durch dieses
/// ersetzen, Dienst starten und das Ergebnis für <see cref="RemoteUpdate.Recent"/> im Datenordner hinterlassen.
/// </summary>
internal static class Updater
{
    public static int Run(string dataDir, bool dryRun)
    {
        Log.OpenFile(dataDir, "update.log");
        var state = UpdateState.Read();
        Log.Info($"Update auf Welrovan {state.NewVersion}{(dryRun ? " (Probelauf)" : "")} aus {state.NewExe}.");
        var result = dryRun ? DryRun(dataDir, state) : Apply(dataDir, state);
        return result.Ok ? 0 : 1;
    }

    /// <summary>Prüft jeden Schritt, ändert nichts und hält fest, was geschähe.</summary>
    public static RemoteUpdate.Result DryRun(string dataDir, UpdateState state)
    {
        var problem = state.Problem();
        var result = new RemoteUpdate.Result(problem is null, state.NewVersion, "Probelauf: " + (problem ?? state.Plan()));
        if (problem is null)
            Log.Ok(result.Message!);
        else
            Log.Warn(result.Message!);
        RemoteUpdate.Write(dataDir, result);
        return result;
    }

    private static RemoteUpdate.Result Apply(string dataDir, UpdateState state)
    {
        var failure = state.Problem();
        if (failure is null)
        {
            try
            {
                if (Installer.StopService())
                    Log.Info("Dienst angehalten.");
                Installer.ReplaceFile(state.NewExe, state.TargetExe);
                Log.Ok($"{state.TargetExe}: Version {state.TargetVersion} durch {state.NewVersion} ersetzt.");
            }
            catch (Exception e)
            {
                failure = "Das Programm ließ sich nicht ersetzen: " + e.Message;
            }
            // Auch nach einem Fehler: der Dienst soll wieder laufen, notfalls in der alten Version.
            try
            {
                ServiceSetup.Start(TimeSpan.FromSeconds(60));
                Log.Ok("Dienst gestartet.");
            }
            catch (Exception e)
            {
                failure = (failure is null ? "" : failure + " ") + "Der Dienst startet nicht: " + e.Message;
            }
        }
        if (failure is not null)
            Log.Error(failure);

        var result = new RemoteUpdate.Result(failure is null, state.NewVersion, failure);
        RemoteUpdate.Write(dataDir, result);
        return result;
    }
}

/// <summary>Was vor einem Update feststeht: Dienst, neues und installiertes Programm.</summary>
internal sealed record UpdateState(
    bool ServiceInstalled, string NewExe, string NewVersion, string TargetExe, string? TargetVersion, bool TargetWritable)
{
    public static UpdateState Read()
    {
        var target = InstallInfo.InstalledExePath;
        string? version = null;
        if (File.Exists(target))
        {
            var info = FileVersionInfo.GetVersionInfo(target);
            version = $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
        }
        return new UpdateState(ServiceSetup.IsInstalled(), InstallInfo.ExePath, InstallInfo.Version, target, version,
            CanWrite(Path.GetDirectoryName(target)!));
    }

    /// <summary>Warum das Update nicht geht; null, wenn alles bereit ist.</summary>
    public string? Problem() =>
        !ServiceInstalled ? $"Der Windows-Dienst „{ServiceSetup.ServiceName}“ ist nicht eingerichtet."
        : TargetVersion is null ? $"Welrovan ist nicht installiert: {TargetExe} fehlt."
        : InstallInfo.SamePath(NewExe, TargetExe) ? "Das Update muss aus dem ausgepackten Setup starten, nicht aus dem installierten Programm."
        : !TargetWritable ? $"In {Path.GetDirectoryName(TargetExe)} lässt sich nicht schreiben."
        : null;

    public string Plan() =>
        $"Dienst „{ServiceSetup.ServiceName}“ anhalten, {TargetExe} (Version {TargetVersion}) durch Version {NewVersion} " +
        "ersetzen, Dienst wieder starten.";

    private static bool CanWrite(string dir)
    {
        try
        {
            using (File.Create(Path.Combine(dir, $".schreibprobe-{Guid.NewGuid():N}"), 1, FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
