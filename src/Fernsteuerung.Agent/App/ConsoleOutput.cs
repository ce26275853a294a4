using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.App;

/// <summary>
/// Die Konsole des Programms: Welrovan.exe ist ein Fenster-Programm, hängt sich aber an die Konsole, aus der es
/// gestartet wurde – dann gehen Meldungen, Hilfe und Diagnose dorthin statt in ein Fenster.
/// </summary>
internal static class ConsoleOutput
{
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    private static readonly Lock Sync = new();

    private static readonly Lazy<bool> Attached = new(() =>
    {
        if (Console.IsOutputRedirected) return true;
        return OperatingSystem.IsWindows() && AttachConsole(AttachParentProcess);
    });

    /// <summary>Gibt es eine Konsole (oder eine umgeleitete Ausgabe), auf die geschrieben werden kann?</summary>
    public static bool Available => Attached.Value;

    /// <summary>Führt <paramref name="work"/> aus und gibt zurück, was sie auf die Konsole geschrieben hat.</summary>
    public static string Capture(Action work)
    {
        var writer = new StringWriter();
        lock (Sync)
        {
            var previous = Console.Out;
            Console.SetOut(writer);
            try { work(); }
            finally { Console.SetOut(previous); }
        }
        return writer.ToString();
    }
}
