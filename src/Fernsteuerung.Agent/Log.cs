/*
 * Writes timestamped log lines to four places in turn: a bounded in-memory queue of the last 500
 * lines, an optional log file, the console if one is attached, and the LineWritten event. Until
 * OpenFile succeeds, _file is null and lines go only to memory, the console and subscribers. The
 * queue and the file writer are shared state, guarded by the Sync lock.
 */
namespace Fernsteuerung.Agent;

internal static class Log
{
    /// <summary>Letzte Zeilen, für die IPC-Abfrage aus dem Programm (<c>log-recent</c>). Der Dienst zeigt sein Log so.</summary>
    private static readonly Lock Sync = new();
    /// <summary>
    /// Holds at most MaxRecent lines. When a new line pushes the count past the limit, the oldest
    /// line is dropped.
    /// </summary>
    private static readonly Queue<string> Recent = new();
    private const int MaxRecent = 500;

    public static string[] RecentLines()
    {
        // Returns a copied snapshot taken under the lock, so callers can read it while other
        // threads keep logging.
        lock (Sync) return [.. Recent];
    }

    /// <summary>Neue Protokollzeilen – das Programm kann loggen, was der Dienst tut.</summary>
    public static event Action<string>? LineWritten;

    public static void Info(string message) => Write(message, null);

    public static void Ok(string message) => Write(message, ConsoleColor.Green);

    public static void Warn(string message) => Write(message, ConsoleColor.Yellow);

    public static void Error(string message) => Write(message, ConsoleColor.Red);

    private static void Write(string message, ConsoleColor? color)
    {
        // The timestamp has no date. Only the start marker written by OpenFile carries one.
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        lock (Sync)
        {
            // Enqueues first, then trims. With a limit of 500, the 501st line removes the first.
            Recent.Enqueue(line);
            while (Recent.Count > MaxRecent) Recent.Dequeue();
            // File write errors are swallowed, so logging never throws because of the file.
            try { _file?.WriteLine(line); } catch { /* ignore */ }
            if (App.ConsoleOutput.Available)
            try
            {
                // Colour is applied only when one is given and output is not redirected. The
                // previous colour is restored afterwards. Info passes null and always prints
                // plainly.
                if (color is { } c && !Console.IsOutputRedirected)
                {
                    var previous = Console.ForegroundColor;
                    Console.ForegroundColor = c;
                    Console.WriteLine(line);
                    Console.ForegroundColor = previous;
                }
                else
                {
                    Console.WriteLine(line);
                }
            }
            catch { /* no console / pipe closed */ }
        }

        // The event is raised after the lock is released, so slow handlers do not hold up other
        // writers.
        LineWritten?.Invoke(line);
    }

    /// <summary>
    /// 1 MiB, that is 1,048,576 bytes.
    /// </summary>
    private const long MaxFileBytes = 1024 * 1024;
    private static StreamWriter? _file;

    public static void OpenFile(string dataDir, string fileName = "agent.log")
    {
        lock (Sync)
        {
            try
            {
                var path = Path.Combine(dataDir, fileName);
                // Size is checked only when the file is opened. A larger file is moved aside,
                // replacing any earlier copy: for example "agent.log" becomes "agent.alt.log".
                if (File.Exists(path) && new FileInfo(path).Length > MaxFileBytes)
                    File.Move(path, Path.Combine(dataDir, Path.GetFileNameWithoutExtension(fileName) + ".alt.log"), overwrite: true);
                // FileShare.ReadWrite lets other processes read the file while it is open.
                // AutoFlush pushes each line out immediately.
                _file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), System.Text.Encoding.UTF8)
                {
                    AutoFlush = true,
                };
                _file.WriteLine();
                _file.WriteLine($"===== Start {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====");
            }
            catch
            {
                // Any failure switches file logging off. Other log targets keep working.
                _file = null;
            }
        }
    }
}
