using Fernsteuerung.Agent.Config;

namespace Fernsteuerung.Agent.App;

/// <summary>
/// Einzelinstanz der Bedienoberfläche bzw. des Dienstes und ihr Beenden.
/// Drei Signale: das Exemplar-Ereignis (wer es nicht neu anlegt, ist ein zweiter
/// Programmstart und schickt nur das Anzeigen-Signal), das Anzeigen-Signal und das
/// Beenden-Signal.
/// </summary>
internal sealed class SingleInstance : IInstanceSignals, IDisposable
{
    private readonly NamedSignal _instance;   // bleibt offen, solange das Exemplar lebt
    private readonly NamedSignal? _show;      // nur die Oberfläche hat eins
    private readonly NamedSignal _quit;

    private SingleInstance(NamedSignal instance, NamedSignal? show, NamedSignal quit)
    {
        _instance = instance;
        _show = show;
        _quit = quit;
    }

    public WaitHandle Show => _show ?? throw new InvalidOperationException("Ohne Fenster.");
    public WaitHandle Quit => _quit;

    /// <summary>
    /// Nimmt das Exemplar dieses Daten-Ordners: null heißt, ein anderes Exemplar läuft
    /// schon (dem wird das Anzeigen-Signal geschickt).
    /// </summary>
    public static SingleInstance? TryAcquire(string dataDir, out bool runningInOtherSession,
        bool forService = false)
    {
        var instance = NamedSignal.Create(NamedSignal.NameFor("Instanz", dataDir, global: true),
            out var firstInstance, NamedSignal.OpenSddl);
        if (!firstInstance)
        {
            instance.Dispose();
            runningInOtherSession = forService || !RequestShow(dataDir);
            return null;
        }
        runningInOtherSession = false;
        // Der Dienst (forService) braucht kein Anzeigen-Signal; sein Beenden-Signal dürfen
        // nur System und Administratoren setzen.
        NamedSignal? show = forService ? null
            : NamedSignal.Create(NamedSignal.NameFor("Zeigen", dataDir, false), out _, NamedSignal.OpenSddl);
        var quit = NamedSignal.Create(NamedSignal.NameFor("Beenden", dataDir, global: true),
            out _, forService ? NamedSignal.AdminSddl : NamedSignal.OpenSddl);
        return new SingleInstance(instance, show, quit);
    }

    /// <summary>
    /// Läuft in irgendeiner Sitzung ein Exemplar dieses Daten-Ordners?
    /// </summary>
    public static bool IsRunning(string dataDir) =>
        NamedSignal.Exists(NamedSignal.NameFor("Instanz", dataDir, global: true));

    /// <summary>Zeigt ein laufendes Exemplar an.</summary>
    public static bool RequestShow(string dataDir) =>
        NamedSignal.TrySignal(NamedSignal.NameFor("Zeigen", dataDir, false));

    /// <summary>Lässt das laufende Exemplar beenden.</summary>
    public static bool RequestQuit(string dataDir) =>
        NamedSignal.TrySignal(NamedSignal.NameFor("Beenden", dataDir, global: true));

    /// <summary>
    /// Gibt Exemplar- und Anzeigen-Signal frei, damit ein Nachfolger nicht an einem
    /// veralteten Besitz scheitert.
    /// </summary>
    public void Release()
    {
        _instance.Dispose();
        _show?.Dispose();
    }

    public void Dispose()
    {
        _instance.Dispose();
        _show?.Dispose();
        _quit.Dispose();
    }
}

/// <summary>
/// Einzelinstanz des <b>Symbols</b> – getrennt vom Oberflächen-Exemplar. Das
/// Beenden-Signal ist hier manuell rücksetzend: Einmal gesetzt, bleibt es gesetzt.
/// </summary>
internal sealed class TrayInstance : IInstanceSignals, IDisposable
{
    private readonly NamedSignal _instance;
    private readonly NamedSignal _show;
    private readonly NamedSignal _quit;

    private TrayInstance(NamedSignal instance, NamedSignal show, NamedSignal quit)
    {
        _instance = instance;
        _show = show;
        _quit = quit;
    }

    public WaitHandle Show => _show;
    public WaitHandle Quit => _quit;

    /// <summary>Nimmt das Symbol dieses Daten-Ordners; null, wenn es schon eins gibt.</summary>
    public static TrayInstance? TryAcquire(string dataDir)
    {
        var instance = NamedSignal.Create(NamedSignal.NameFor("Symbol", dataDir, false), out var first);
        if (!first)
        {
            instance.Dispose();
            RequestShow(dataDir);
            return null;
        }
        var show = NamedSignal.Create(NamedSignal.NameFor("Zeigen", dataDir, false), out _);
        var quit = NamedSignal.Create(NamedSignal.NameFor("Symbol-Beenden", dataDir, global: true),
            out _, manualReset: true);
        return new TrayInstance(instance, show, quit);
    }

    /// <summary>Läuft ein Symbol dieses Daten-Ordners?</summary>
    public static bool IsRunning(string dataDir) =>
        NamedSignal.Exists(NamedSignal.NameFor("Symbol", dataDir, false));

    /// <summary>Zeigt ein laufendes Symbol an.</summary>
    public static bool RequestShow(string dataDir) => SingleInstance.RequestShow(dataDir);

    /// <summary>Lässt das Symbol in jeder Sitzung beenden.</summary>
    public static bool RequestQuitAll(string dataDir) =>
        NamedSignal.TrySignal(NamedSignal.NameFor("Symbol-Beenden", dataDir, global: true));

    public void Release()
    {
        _instance.Dispose();
        _show.Dispose();
    }

    public void Dispose()
    {
        _instance.Dispose();
        _show.Dispose();
        _quit.Dispose();
    }
}
