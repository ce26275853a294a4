using System.Reflection;
using Microsoft.Win32;

namespace Fernsteuerung.Agent.Setup;

/// <summary>Was über die Installation bekannt ist: Version, Programmpfad, Installationsordner, geplante Aufgabe.</summary>
internal static class InstallInfo
{
    /// <summary>Name der geplanten Aufgabe, die das Programm bei der Anmeldung startet.</summary>
    public const string TaskName = "Welrovan";

    /// <summary>Registrierungsschlüssel, in dem die Installation ihren Ordner ablegt.</summary>
    public const string RegistryKey = @"SOFTWARE\Welrovan";

    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    public static string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Welrovan.exe");

    /// <summary>Der Installationsordner (eingetragen vom Setup, sonst der Standardordner).</summary>
    public static string InstallDir
    {
        get
        {
            try
            {
                using var key = OperatingSystem.IsWindows() ? Registry.LocalMachine.OpenSubKey(RegistryKey) : null;
                if (key?.GetValue("InstallDir") is string dir && dir.Length > 0)
                    return dir;
            }
            catch (Exception) { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Welrovan");
        }
    }

    public static string InstalledExePath => Path.Combine(InstallDir, "Welrovan.exe");

    /// <summary>Ist Welrovan auf diesem PC eingerichtet?</summary>
    public static bool IsInstalled() => File.Exists(InstalledExePath);

    public static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
                      StringComparison.OrdinalIgnoreCase);

    public static bool IsRunningFromInstallation() => SamePath(ExePath, InstalledExePath);

    public static bool TaskExists() => Schtasks($"/Query /TN \"{TaskName}\"") == 0;

    public static bool StartTask() => Schtasks($"/Run /TN \"{TaskName}\"") == 0;

    /// <summary>Ruft schtasks.exe auf und gibt den Rückgabewert zurück (-1, wenn es nicht startet).</summary>
    public static int Schtasks(string arguments)
    {
        try
        {
            return Installer.Execute("schtasks.exe", arguments).Code;
        }
        catch (Exception)
        {
            return -1;
        }
    }
}
