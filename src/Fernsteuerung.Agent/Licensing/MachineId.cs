using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Fernsteuerung.Agent.Licensing;

/// <summary>
/// Die Fingerabdruck-Kennung dieses Rechners – an sie ist jede Freischaltung gebunden.
///
/// Die eindeutige Windows-Kennung (MachineGuid) ist die Basis, ersatzweise der Rechnername; sie wird gehasht, bevor
/// sie hinausgeht, der Roh-Schlüssel bleibt im Rechner.
/// </summary>
internal static class MachineId
{
    /// <summary>
    /// Computed once per process; ExecutionAndPublication makes concurrent first callers share a
    /// single registry read.
    /// </summary>
    private static readonly Lazy<string> Lazy = new(Compute, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>Die volle Kennung (32 Hex-Zeichen) – stabil, solange Windows nicht neu aufgesetzt wird.</summary>
    public static string Current => Lazy.Value;

    /// <summary>Die kurze Form für die Anzeige im Statusfenster (und abzulesen beim Freischalten).</summary>
    public static string Short(string id) =>
        id.Length < 16 ? id.ToUpperInvariant() : string.Join('-', Enumerable.Range(0, 4).Select(i => id.Substring(i * 4, 4).ToUpperInvariant()));

    private static string Compute()
    {
        // Der Roh-Schlüssel hat nichts unter den Leuten zu suchen – gehasht wird, die Kennung bleibt stabil,
        // solange MachineGuid es tut (ein neu aufgesetztes Windows meldet sich wie ein neuer Rechner).
        var raw = ReadMachineGuid() is { Length: > 0 } guid
            ? $"guid:{guid.ToLowerInvariant()}"
            : $"name:{Environment.MachineName.ToUpperInvariant()}";
        // The fixed prefix is part of every ID; changing it gives every PC a new ID and breaks
        // every license already issued.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("Welrovan-Maschine-1\n" + raw));
        // 16 bytes give the 32 hex characters that the signing tool requires.
        return Convert.ToHexString(hash.AsSpan(0, 16)).ToLowerInvariant();
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view reads the real key even from a 32-bit process, which would otherwise
            // be redirected to WOW6432Node.
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
