using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Native;

/// <summary>
/// Windows-Sperren: Solange jemand verbunden ist, hält der PC wach.
///
/// Schläft Windows während einer Sitzung ein, bricht die Fernsteuerung ab und der PC lässt sich
/// aus der Ferne nicht wieder aufwecken.
///
/// Daher: Anforderung «kein Bereitschafts-Energiesparen» (PowerRequestSystemRequired) plus
/// «Bildschirm anlassen» (PowerRequestDisplayRequired), solange eine Sitzung verbunden ist. Beim
/// Trennen werden beide Anforderungen wieder gelöscht; danach gelten wieder die
/// Energieeinstellungen von Windows.
/// </summary>
sealed class KeepAwake : IDisposable
{
    private readonly Lock _sync = new();
    private nint _request;
    private bool _active;

    [StructLayout(LayoutKind.Explicit, Size = 32)]
    private struct REASON_CONTEXT
    {
        [FieldOffset(0)] public uint Version;
        [FieldOffset(4)] public uint Flags;
        [FieldOffset(8)] public nint SimpleReasonString;
    }

    private const uint POWER_REQUEST_CONTEXT_VERSION = 0;
    private const uint POWER_REQUEST_CONTEXT_SIMPLE_STRING = 0x00000001;
    private const int PowerRequestDisplayRequired = 0;
    private const int PowerRequestSystemRequired = 1;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint PowerCreateRequest(ref REASON_CONTEXT context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(nint request, int type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerClearRequest(nint request, int type);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("powrprof.dll")]
    private static extern uint CallNtPowerInformation(int level,
        nint input, uint inputLength, out uint output, uint outputLength);

    private static readonly nint Invalid = new(-1);

    /// <summary>Aktueller Ausführungsstatus von Windows (SystemExecutionState); 0, wenn unbekannt.</summary>
    private static uint ExecutionState()
        => CallNtPowerInformation(16, 0, 0, out var state, sizeof(uint)) == 0 ? state : 0;

    public bool Set(bool awake)
    {
        using (_sync.EnterScope())
        {
            if (awake == _active) return true;

            if (awake)
            {
                if (_request == 0 && !Create()) return false;
                var systemKept = PowerSetRequest(_request, PowerRequestSystemRequired);
                var displayKept = PowerSetRequest(_request, PowerRequestDisplayRequired);
                _active = systemKept;
                if (!systemKept)
                {
                    Log.Warn($"Energiesparmodus ließ sich nicht verhindern (Fehler {Marshal.GetLastWin32Error()}).");
                    return false;
                }
                var confirmed = (ExecutionState() & ES_SYSTEM_REQUIRED) != 0;
                Log.Info((displayKept
                    ? "Verbunden: Energiesparmodus und Bildschirmabschaltung sind ausgesetzt"
                    : "Verbunden: Energiesparmodus ist ausgesetzt")
                    + (confirmed ? " (von Windows bestätigt)." : "."));
                return true;
            }

            PowerClearRequest(_request, PowerRequestDisplayRequired);
            PowerClearRequest(_request, PowerRequestSystemRequired);
            _active = false;
            Log.Info("Niemand mehr verbunden: Energiesparmodus wieder wie in Windows eingestellt.");
            return true;
        }
    }

    public bool Active { get { using (_sync.EnterScope()) return _active; } }

    private bool Create()
    {
        // Kurzer Grund, falls Windows ihn anzeigt.
        var reason = Marshal.StringToHGlobalUni("Welrovan: Fernsteuerung verbunden – aus dem " +
                                                "Standby ließe sich der PC nicht wieder aufwecken.");
        try
        {
            var context = new REASON_CONTEXT { Version = POWER_REQUEST_CONTEXT_VERSION, Flags = POWER_REQUEST_CONTEXT_SIMPLE_STRING, SimpleReasonString = reason };
            var request = PowerCreateRequest(ref context);
            if (request == 0 || request == Invalid)
            {
                Log.Warn($"Energieanforderung nicht anlegbar (Fehler {Marshal.GetLastWin32Error()}).");
                return false;
            }
            _request = request;
            return true;
        }
        finally { Marshal.FreeHGlobal(reason); }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_request == 0) return;
            if (_active)
            {
                PowerClearRequest(_request, PowerRequestDisplayRequired);
                PowerClearRequest(_request, PowerRequestSystemRequired);
                _active = false;
            }
            CloseHandle(_request);
            _request = 0;
        }
    }
}
