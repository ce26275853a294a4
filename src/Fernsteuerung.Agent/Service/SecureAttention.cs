using Microsoft.Win32;
using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Config;

namespace Fernsteuerung.Agent.Service;

/// <summary>
/// Strg+Alt+Entf: Der Sitzungsagent setzt ein Ereignis, auf das der Dienst mit SendSAS antwortet
/// (SendSAS wirkt nur aus einem Dienst und nur, wenn die Richtlinie SoftwareSASGeneration es zulässt).
/// </summary>
internal static class SecureAttention
{
    private const string PolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string PolicyName = "SoftwareSASGeneration";

    /// <summary>Name des Ereignisses (global, nur für System zugänglich).</summary>
    public static string SignalName => NamedSignal.NameFor("StrgAltEntf", ConfigStore.MachineDataDir, global: true);

    /// <summary>Legt das Ereignis für den Dienst an, der darauf wartet.</summary>
    public static NamedSignal CreateForService() => NamedSignal.Create(SignalName, out _, NamedSignal.SystemSddl);

    /// <summary>Bittet den Dienst um Strg+Alt+Entf; false, wenn kein Dienst das Ereignis bereithält.</summary>
    public static bool Request() => NamedSignal.TrySignal(SignalName);

    /// <summary>Wert der Richtlinie (1 = Dienste, 2 = Erleichterte Bedienung, 3 = beide); null = nicht gesetzt.</summary>
    public static int? PolicyValue()
    {
        using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
        return key?.GetValue(PolicyName) is int value ? value : null;
    }

    /// <summary>Ob Dienste Strg+Alt+Entf auslösen dürfen.</summary>
    public static bool ServicesAllowed => PolicyValue() is 1 or 3;
}
