using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32.SafeHandles;
using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Setup;
using Fernsteuerung.Agent.Web;

namespace Fernsteuerung.Agent.Service;

/// <summary>
/// Der Windows-Dienst „Welrovan“ (<c>--dienst</c>, als LocalSystem in Sitzung 0): öffnet den TCP-Port und vermittelt
/// die Verbindungen an den Sitzungs-Agenten, hält diesen in der aktiven Konsolensitzung am Laufen und löst auf
/// Anforderung Strg+Alt+Entf aus.
/// </summary>
internal sealed class AgentService : ServiceBase
{
    private const uint NoSession = 0xFFFFFFFF;
    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan QuickExit = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan QuitTimeout = TimeSpan.FromSeconds(10);

    private readonly CancellationTokenSource _stop = new();
    private readonly AutoResetEvent _sessionChanged = new(false);
    private volatile string _pipeName = RelayFront.NewPipeName();
    private Thread? _supervisor;
    private Task? _relay;
    private NamedSignal? _sas;
    private RegisteredWaitHandle? _sasWait;

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);

    [DllImport("sas.dll")]
    private static extern void SendSAS([MarshalAs(UnmanagedType.Bool)] bool asUser);

    public AgentService()
    {
        ServiceName = ServiceSetup.ServiceName;
        CanHandleSessionChangeEvent = true;
    }

    /// <summary>Läuft als Dienst, bis der Dienststeuerungs-Manager ihn beendet.</summary>
    public static int Run()
    {
        ServiceBase.Run(new AgentService());
        return 0;
    }

    protected override void OnStart(string[] args)
    {
        ConfigStore.SecureMachineDataDir();
        Log.OpenFile(ConfigStore.MachineDataDir, "dienst.log");
        Log.Info($"Dienst startet (Version {InstallInfo.Version}).");
        try
        {
            var config = new ConfigStore(ConfigStore.MachineDataDir).Load();
            var bind = IPAddress.IPv6Any;
            if (!string.IsNullOrWhiteSpace(config.BindAddress) && !IPAddress.TryParse(config.BindAddress, out bind))
            {
                Log.Warn($"Adresse „{config.BindAddress}“ ungültig – es wird auf allen Adressen gelauscht.");
                bind = IPAddress.IPv6Any;
            }
            _relay = RelayFront.RunAsync(bind, config.EffectivePort, () => _pipeName, _stop.Token);
            _relay.ContinueWith(t => Log.Error("Vermittlung ausgefallen: " + t.Exception!.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);

            _sas = SecureAttention.CreateForService();
            _sasWait = ThreadPool.RegisterWaitForSingleObject(_sas, (_, _) => SendSecureAttention(), null,
                Timeout.Infinite, executeOnlyOnce: false);

            _supervisor = new Thread(Supervise) { IsBackground = true, Name = "Sitzungs-Agent" };
            _supervisor.Start();
        }
        catch (Exception ex)
        {
            Log.Error("Dienststart fehlgeschlagen: " + ex.Message);
            throw;
        }
    }

    protected override void OnStop()
    {
        Log.Info("Dienst wird beendet.");
        RequestAdditionalTime(30_000);
        _stop.Cancel();
        _supervisor?.Join(QuitTimeout + TimeSpan.FromSeconds(10));
        _sasWait?.Unregister(null);
        _sas?.Dispose();
        try
        {
            _relay?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
        Log.Info("Dienst beendet.");
    }

    protected override void OnSessionChange(SessionChangeDescription change)
    {
        if (change.Reason is SessionChangeReason.ConsoleConnect or SessionChangeReason.ConsoleDisconnect
            or SessionChangeReason.SessionLogon or SessionChangeReason.SessionLogoff)
        {
            Log.Info($"Sitzungswechsel: {change.Reason} (Sitzung {change.SessionId}).");
            _sessionChanged.Set();
        }
    }

    private void SendSecureAttention()
    {
        if (!SecureAttention.ServicesAllowed)
            Log.Warn("Strg+Alt+Entf angefordert, aber die Richtlinie SoftwareSASGeneration erlaubt es Diensten nicht.");
        Log.Info("Strg+Alt+Entf wird ausgelöst.");
        SendSAS(false);
    }

    /// <summary>Hält den Sitzungs-Agenten in der aktiven Konsolensitzung am Laufen, bis der Dienst endet.</summary>
    private void Supervise()
    {
        var delay = FirstDelay;
        while (!_stop.IsCancellationRequested)
        {
            var session = WTSGetActiveConsoleSessionId();
            if (session == NoSession)
            {
                WaitHandle.WaitAny([_sessionChanged, _stop.Token.WaitHandle], TimeSpan.FromSeconds(1));
                continue;
            }
            var started = Environment.TickCount64;
            if (!RunAgent(session))
            {
                delay = FirstDelay;   // Sitzungswechsel oder Dienstende: sofort weiter
                continue;
            }
            // Von selbst beendet: nach einer Pause neu starten, bei schnellen Abbrüchen immer länger warten.
            if (TimeSpan.FromMilliseconds(Environment.TickCount64 - started) >= QuickExit)
                delay = FirstDelay;
            _stop.Token.WaitHandle.WaitOne(delay);
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxDelay.Ticks));
        }
    }

    /// <summary>
    /// Startet den Sitzungs-Agenten in <paramref name="session"/> und wartet. true, wenn er von selbst endete (oder
    /// nicht startete); false, wenn er wegen Sitzungswechsel oder Dienstende beendet wurde.
    /// </summary>
    private bool RunAgent(uint session)
    {
        _pipeName = RelayFront.NewPipeName();
        SafeProcessHandle process;
        try
        {
            process = SessionLauncher.Start(session, InstallInfo.ExePath, "--sitzung --vermittlung " + _pipeName);
        }
        catch (Win32Exception ex)
        {
            Log.Error($"Sitzungs-Agent in Sitzung {session} nicht startbar: {ex.Message}");
            return true;
        }
        using (process)
        using (var exit = new ProcessExit(process))
        {
            Log.Info($"Sitzungs-Agent in Sitzung {session} gestartet.");
            while (true)
            {
                switch (WaitHandle.WaitAny([exit, _sessionChanged, _stop.Token.WaitHandle]))
                {
                    case 0:
                        GetExitCodeProcess(process, out var code);
                        Log.Warn($"Sitzungs-Agent beendet (Code {code}).");
                        return true;
                    case 1 when WTSGetActiveConsoleSessionId() is var now && (now == session || now == NoSession):
                        continue;   // Konsole unverändert oder gerade ohne Sitzung
                    default:
                        StopAgent(process, exit);
                        return false;
                }
            }
        }
    }

    /// <summary>Bittet den Sitzungs-Agenten zu enden; reagiert er nicht, wird er abgebrochen.</summary>
    private static void StopAgent(SafeProcessHandle process, WaitHandle exit)
    {
        SingleInstance.RequestQuit(ConfigStore.MachineDataDir);
        if (exit.WaitOne(QuitTimeout))
        {
            Log.Info("Sitzungs-Agent beendet.");
            return;
        }
        Log.Warn("Sitzungs-Agent reagiert nicht – er wird abgebrochen.");
        TerminateProcess(process, 1);
        exit.WaitOne(TimeSpan.FromSeconds(5));
    }

    /// <summary>Das Prozess-Handle als WaitHandle (ohne es zu besitzen).</summary>
    private sealed class ProcessExit : WaitHandle
    {
        public ProcessExit(SafeProcessHandle process) =>
            SafeWaitHandle = new SafeWaitHandle(process.DangerousGetHandle(), ownsHandle: false);
    }
}
