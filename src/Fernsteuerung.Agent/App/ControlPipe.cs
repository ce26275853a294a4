using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Fernsteuerung.Agent.Native;
using Microsoft.Win32.SafeHandles;

namespace Fernsteuerung.Agent.App;

/// <summary>
/// Der lokale Steuerkanal zwischen Agent (<see cref="ControlServer"/>) und Tray-Symbol (<see cref="PipeAgentControl"/>):
/// eine benannte Pipe, ein JSON-Objekt je Zeile.
/// </summary>
internal static class ControlPipe
{
    private const uint ProcessQueryLimitedInformation = 0x1000;

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Name der Pipe für diesen Datenordner.</summary>
    public static string NameFor(string dataDir) => NamedSignal.BaseName("Steuerung", dataDir);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, char[] name, ref uint size);

    /// <summary>Programmdatei eines Prozesses, oder null, wenn er sich nicht befragen lässt.</summary>
    public static string? ImagePath(uint processId)
    {
        var process = Win32.OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero)
            return null;
        try
        {
            var name = new char[32768];
            var size = (uint)name.Length;
            return QueryFullProcessImageNameW(process, 0, name, ref size) ? new string(name, 0, (int)size) : null;
        }
        finally
        {
            Win32.CloseHandle(process);
        }
    }

    /// <summary>
    /// Die nächste Zeile (UTF-8, ohne '\n'); null am Ende des Datenstroms. Was nach der Zeile schon gelesen wurde,
    /// bleibt in <paramref name="buffer"/> für den nächsten Aufruf.
    /// </summary>
    public static async Task<string?> ReadLineAsync(PipeStream pipe, MemoryStream buffer, byte[] chunk, CancellationToken ct)
    {
        var searched = 0;
        while (true)
        {
            var data = buffer.GetBuffer();
            var length = (int)buffer.Length;
            var end = Array.IndexOf(data, (byte)'\n', searched, length - searched);
            if (end >= 0)
            {
                var line = Encoding.UTF8.GetString(data, 0, end);
                var rest = length - end - 1;
                Buffer.BlockCopy(data, end + 1, data, 0, rest);
                buffer.SetLength(rest);
                buffer.Position = rest;
                return line;
            }
            searched = length;

            var read = await pipe.ReadAsync(chunk, ct);
            if (read == 0)
                return null;
            buffer.Position = buffer.Length;
            buffer.Write(chunk, 0, read);
        }
    }
}
