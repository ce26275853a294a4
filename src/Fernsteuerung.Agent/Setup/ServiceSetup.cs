using System.ServiceProcess;

namespace Fernsteuerung.Agent.Setup;

/// <summary>Der Windows-Dienst „Welrovan“: ob er eingerichtet ist, sein Zustand, Starten und Neustarten.</summary>
internal static class ServiceSetup
{
    public const string ServiceName = "Welrovan";

    public static bool IsInstalled() => Status() is not null;

    /// <summary>Der Zustand des Dienstes; null, wenn er nicht eingerichtet ist.</summary>
    public static ServiceControllerStatus? Status()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using var service = new ServiceController(ServiceName);
            return service.Status;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    public static void Start(TimeSpan timeout)
    {
        using var service = new ServiceController(ServiceName);
        if (service.Status != ServiceControllerStatus.Running)
        {
            if (service.Status != ServiceControllerStatus.StartPending)
                service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, timeout);
        }
    }

    public static void Restart()
    {
        using var service = new ServiceController(ServiceName);
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            if (service.Status != ServiceControllerStatus.StopPending)
                service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
        Start(TimeSpan.FromSeconds(30));
    }
}
