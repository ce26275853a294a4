using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.App;

/// <summary>
/// Die Konsole des Programms: Welrovan.exe ist ein Fenster-Programm, hängt sich aber an die Konsole, aus der es
/// gestartet wurde – dann gehen Meldungen, Hilfe und Diagnose dorthin statt in ein Fenster.
/// </summary>
internal static class ConsoleOutput
{
    private const int AttachParentProcess = -1;

    private const int StdOutputHandle = -11;
    private const uint FileTypeDisk = 1, FileTypePipe = 3;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int handle);

    [DllImport("kernel32.dll")]
    private static extern uint GetFileType(IntPtr file);

    private static readonly Lock Sync = new();

    // Windows: .NET nennt auch die leeren Standard-Handles eines Fenster-Programms „umgeleitet“ –
    // nur eine Datei oder Pipe ist es wirklich; sonst die Konsole, aus der gestartet wurde.
    private static readonly Lazy<bool> Attached = new(() =>
    {
        if (!OperatingSystem.IsWindows()) return Console.IsOutputRedirected;
        return GetFileType(GetStdHandle(StdOutputHandle)) is FileTypeDisk or FileTypePipe
            || AttachConsole(AttachParentProcess);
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
