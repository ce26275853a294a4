using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Native;

/// <summary>
/// Windows liegt nicht immer auf demselben Bildschirm-Desktop: Sperrbildschirm, Benutzerwechsel und
/// UAC-Abfragen laufen auf eigenen Desktops (winsta0\Winlogon). Dort arbeitet der Hintergrund-Agent,
/// damit Strg+Alt+Entf am fremden PC ferngesteuert werden kann.
///
/// Warum im Netzwerk steuerbar, aber am Sperrbildschirm nicht?
/// Bildaufnahme (GDI BitBlt) und Eingabe-Einspeisung (SendInput) arbeiten quer über Sitzungsgrenzen
/// hinweg gar nicht: sie sehen und liefern nur den Desktop DIESER Windows-Sitzung. Der Sperrbildschirm
/// liegt auf dem Desktop «Winlogon», der Agent über Autostart aber auf dem Desktop des
/// angemeldeten Benutzers. Die Eingabe würde an einem anderen Fenster landen und das Bild schwarz
/// bleiben – das gilt für jeden SendInput-Agenten.
///
/// Abhilfe: den Agenten aus dem Dienst (Session 0, läuft immer – auch am Sperrbildschirm) als
/// Sitzungs-Prozess starten (WTSQueryUserToken/CreateProcessAsUser). Dieser Prozess wechselt mit
/// <see cref="Follow"/> auf den Desktop mit, den Windows gerade für die Eingabe verwendet.
/// </summary>
static class InputDesktop
{
    private const uint GenericAll = 0x10000000;
    private const int UoiName = 2;

    [ThreadStatic] private static nint _ownedHandle;
    [ThreadStatic] private static string? _threadDesktop;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(nint desktop);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetThreadDesktop(uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(nint desktop);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformationW(nint handle, int index,
        [Out] char[]? info, int length, out int needed);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>Name des Desktops, auf dem der aufrufende Thread gerade arbeitet.</summary>
    public static string ThreadDesktopName => _threadDesktop ??= NameOf(GetThreadDesktop(GetCurrentThreadId())) ?? "?";

    /// <summary>
    /// Name des Desktops, der gerade Tastatur- und Mauseingaben empfängt, oder null, wenn er sich
    /// nicht öffnen lässt.
    /// </summary>
    public static string? InputName()
    {
        var desktop = OpenInputDesktop(0, false, GenericAll);
        if (desktop == nint.Zero) return null;
        try { return NameOf(desktop); }
        finally { CloseDesktop(desktop); }
    }

    /// <summary>
    /// Falls das Eingabedesktop ein anderes ist, den aufrufenden Thread dorthin legen. Um den Bildschirm
    /// «sehen» und Tasten «senden» zu können, muss der arbeitende Thread auf diesem Desktop liegen.
    /// Gibt true, wenn gewechselt wurde – dann muss der Aufrufer alles neu auflösen (Monitore,
    /// Bildausschnitt).
    ///
    /// Geschlossen wird nur der selbst geöffnete Griff des vorherigen Wechsels. Schlägt der Wechsel
    /// fehl, bleibt der Thread auf dem bisherigen Desktop.
    /// </summary>
    public static bool Follow()
    {
        var desktop = OpenInputDesktop(0, false, GenericAll);
        if (desktop == nint.Zero) return false;
        var name = NameOf(desktop);
        if (name == null || string.Equals(name, ThreadDesktopName, StringComparison.OrdinalIgnoreCase))
        {
            CloseDesktop(desktop);
            return false;
        }
        if (!SetThreadDesktop(desktop))
        {
            CloseDesktop(desktop);
            return false;
        }
        if (_ownedHandle != nint.Zero) CloseDesktop(_ownedHandle);
        _ownedHandle = desktop;
        _threadDesktop = name;
        return true;
    }

    /// <summary>
    /// Der von <see cref="Follow"/> geöffnete Griff des aufrufenden Threads (oder 0). Solange der Thread darauf
    /// liegt, schlägt CloseDesktop fehl – geschlossen wird er nach dem Ende des Threads mit <see cref="Close"/>.
    /// </summary>
    public static nint OwnedHandle => _ownedHandle;

    public static void Close(nint desktop)
    {
        if (desktop != nint.Zero) CloseDesktop(desktop);
    }

    private static string? NameOf(nint desktop)
    {
        if (desktop == nint.Zero) return null;
        GetUserObjectInformationW(desktop, UoiName, null, 0, out var needed);
        if (needed <= 0) return null;
        var buffer = new char[needed / 2 + 1];
        return GetUserObjectInformationW(desktop, UoiName, buffer, buffer.Length * 2, out _)
            ? new string(buffer).TrimEnd('\0') : null;
    }

    /// <summary>
    /// Benutzerfreundliche Beschreibung für den Desktop. «Default» ist der normale Arbeitsdesktop,
    /// «Winlogon» der sichere Desktop (Strg+Alt+Entf, UAC), «Screen-Saver» der Bildschirmschoner.
    /// Der Agent behandelt alle gleich – erkennen und anzeigen reicht.
    /// </summary>
    public static string Describe(string? name) => name?.ToLowerInvariant() switch
    {
        "default" => "normaler Desktop",
        "winlogon" => "sicherer Desktop (Sperr-/Anmeldebildschirm, Strg+Alt+Entf oder UAC-Abfrage)",
        "screen-saver" => "Bildschirmschoner",
        _ => name ?? "unbekannt",
    };
}

/// <summary>
/// Dedizierter Thread, der Arbeit aus einer Warteschlange nacheinander ausführt und vor jedem
/// Auftrag auf das aktuelle Eingabedesktop wechselt (<see cref="InputDesktop.Follow"/>). So landen
/// Bildaufnahme und Eingaben auch am Sperrbildschirm auf dem richtigen Desktop.
/// </summary>
sealed class DesktopWorker : IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<Action> _queue = new();
    private volatile string _desktop = "?";
    private int _generation;
    private nint _ownedDesktop;

    public DesktopWorker(string name)
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = name };
        _thread.Start();
    }

    public string Desktop => _desktop;

    /// <summary>Zählt jeden Desktop-Wechsel des Threads hoch.</summary>
    public int Generation => Volatile.Read(ref _generation);

    public Task<T> RunAsync<T>(Func<T> work)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!TryPost(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception error) { tcs.SetException(error); }
        }))
            tcs.SetCanceled();
        return tcs.Task;
    }

    public Task RunAsync(Action work) => RunAsync(() => { work(); return true; });

    /// <summary>Arbeit einreihen, ohne auf das Ergebnis zu warten; false, wenn der Thread schon beendet ist.</summary>
    public bool TryPost(Action work)
    {
        try { _queue.Add(work); return true; }
        catch (InvalidOperationException) { return false; } // bereits geschlossen
    }

    private void Loop()
    {
        _desktop = InputDesktop.ThreadDesktopName;
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            if (InputDesktop.Follow())
            {
                _desktop = InputDesktop.ThreadDesktopName;
                Interlocked.Increment(ref _generation);
            }
            try { work(); }
            catch (Exception error) { Log.Error($"Fehler im Desktop-Thread {_thread.Name}: {error.Message}"); }
        }
        _ownedDesktop = InputDesktop.OwnedHandle;
    }

    /// <summary>Einmalige Arbeit auf einem eigenen, kurzlebigen Desktop-Thread ausführen und auf das Ergebnis warten.</summary>
    public static T RunOnce<T>(Func<T> work)
    {
        using var worker = new DesktopWorker("Desktop-Einmal");
        return worker.RunAsync(work).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _queue.CompleteAdding();
        if (!ReferenceEquals(Thread.CurrentThread, _thread) && _thread.Join(3000))
            InputDesktop.Close(Interlocked.Exchange(ref _ownedDesktop, nint.Zero));
    }
}
