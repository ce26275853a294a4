using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using Fernsteuerung.Agent.Setup;

namespace Fernsteuerung.Agent.Config;

internal sealed class ConfigStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    // German umlauts etc. stay readable
    { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static readonly SecurityIdentifier SystemSid = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier AdminsSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    // ---- shared machine dir (service) vs per-user dir ------------------

    public static string UserDataDir =>
        Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Welrovan");

    public static string MachineDataDir =>
        Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "Welrovan");

    /// <summary>The installed service keeps machine-wide agent state in MachineDataDir,
    /// otherwise the per-user directory is used.</summary>
    public static string DefaultDataDir =>
        ServiceSetup.IsInstalled() ? MachineDataDir : UserDataDir;

    private static string LegacyDataDir =>
        Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "PC-Fernsteuerung");

    // Files copied between data directories.
    private static readonly string[] DataFiles = { "config.json", "server.pfx", "Welrovan-CA.crt", "sessions.json" };

    /// <summary>True if dataDir is one of the default data directories
    /// (compared as full paths, case-insensitive, ignoring trailing separators).</summary>
    public static bool IsDefault(string dataDir) =>
        SamePath(dataDir, UserDataDir) || SamePath(dataDir, MachineDataDir);

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                      StringComparison.OrdinalIgnoreCase);

    /// <summary>Copies only when the target has no config. With ifNewer also when the source
    /// is newer than the target.</summary>
    public static bool CopyIfMissing(string fromDir, string toDir, bool ifNewer = false)
    {
        if (SamePath(fromDir, toDir))
            return false;   // never copy onto itself

        var src = new FileInfo(Path.Combine(fromDir, "config.json"));
        var dst = new FileInfo(Path.Combine(toDir, "config.json"));
        if (!src.Exists)
            return false;

        if (dst.Exists)
            if (!ifNewer || src.LastWriteTimeUtc <= dst.LastWriteTimeUtc)
                return false;

        Directory.CreateDirectory(toDir);
        foreach (var file in DataFiles)
        {
            var from = Path.Combine(fromDir, file);
            if (File.Exists(from))
                File.Copy(from, Path.Combine(toDir, file), overwrite: true);
        }
        return true;
    }

    /// <summary>Removes everything in the shared data dir not owned by LocalSystem, Administrators
    /// or the current user, then locks the directory down to LocalSystem and Administrators.</summary>
    public static void SecureMachineDataDir()
    {
        var me = WindowsIdentity.GetCurrent().User;

        bool Trusted(FileSystemSecurity s)
        {
            if (s.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner)
                return false;
            return owner == SystemSid || owner == AdminsSid || owner == me;
        }

        var dir = new DirectoryInfo(MachineDataDir);
        // Reparse point (junction/symlink): remove it outright, never walk it.
        if (dir.Exists && dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            dir.Delete();
        }
        else if (dir.Exists && !Trusted(dir.GetAccessControl()))
        {
            dir.Delete(recursive: true);   // untrusted owner -> let it be created anew
        }

        dir.Refresh();                      // could have been deleted just before
        if (!dir.Exists)
            dir.Create();

        foreach (var f in dir.EnumerateFiles())
        {
            // Reparse-point files are removed as well as files with an untrusted owner.
            if (f.Attributes.HasFlag(FileAttributes.ReparsePoint) || !Trusted(f.GetAccessControl()))
                f.Delete();
        }

        // Subdirectories are removed, except the Laufzeit directory (unless it is a reparse point
        // or has an untrusted owner).
        foreach (var d in dir.EnumerateDirectories())
        {
            if (d.Name.Equals("Laufzeit", StringComparison.OrdinalIgnoreCase)
                && !d.Attributes.HasFlag(FileAttributes.ReparsePoint) && Trusted(d.GetAccessControl()))
                continue;
            try { d.Delete(recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        ProtectMachineDataDir(dir);

        foreach (var f in dir.EnumerateFiles())
        {
            // files inherit the directory's ACL; owner becomes Administrators
            var acl = new FileSecurity();
            acl.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
            f.SetAccessControl(acl);
            try
            {
                var own = new FileSecurity();
                own.SetOwner(AdminsSid);
                f.SetAccessControl(own);
            }
            catch (Exception) { }
        }
    }

    /// <summary>Creates the machine data directory with a protected ACL if it does not exist yet.</summary>
    public static void EnsureMachineDataDir()
    {
        var dir = new DirectoryInfo(MachineDataDir);
        if (dir.Exists)
            return;
        dir.Create();
        ProtectMachineDataDir(dir);
    }

    private static void ProtectMachineDataDir(DirectoryInfo dir)
    {
        // protected ACL: only LocalSystem and Administrators, inherited by files and subdirectories
        var dirAcl = new DirectorySecurity();
        dirAcl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { SystemSid, AdminsSid })
            dirAcl.AddAccessRule(new FileSystemAccessRule(
                sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        dir.SetAccessControl(dirAcl);
        try
        {
            var own = new DirectorySecurity();
            own.SetOwner(AdminsSid);
            dir.SetAccessControl(own);
        }
        catch (Exception) { }
    }

    private void MigrateLegacyData()
    {
        try
        {
            if (File.Exists(Path.Combine(DataDir, "config.json")))
                return;
            if (!File.Exists(Path.Combine(LegacyDataDir, "config.json")))
                return;

            Directory.CreateDirectory(DataDir);
            foreach (var (src, dst) in new[]
                     {
                         ("config.json", "config.json"),
                         ("server.pfx", "server.pfx"),
                         ("PC-Fernsteuerung-CA.crt", "Welrovan-CA.crt"),
                     })
            {
                var from = Path.Combine(LegacyDataDir, src);
                if (File.Exists(from))
                    File.Copy(from, Path.Combine(DataDir, dst), overwrite: false);
            }
        }
        catch
        {
            // Migration is best-effort; the app should still start even if the old data is unreadable.
        }
    }

    public string DataDir { get; }
    public string ConfigPath { get; }

    public ConfigStore(string? dataDir)
    {
        DataDir = dataDir ?? DefaultDataDir;
        // The legacy directory is only migrated into the per-user data directory.
        if (SamePath(DataDir, UserDataDir))
            MigrateLegacyData();
        Directory.CreateDirectory(DataDir);
        ConfigPath = Path.Combine(DataDir, "config.json");
    }

    public AgentConfig Load()
    {
        if (!File.Exists(ConfigPath))
            return new AgentConfig();
        var json = File.ReadAllText(ConfigPath);
        return JsonSerializer.Deserialize<AgentConfig>(json, JsonOptions) ?? new AgentConfig();
    }

    public void Save(AgentConfig config)
    {
        var tmp = ConfigPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(config, JsonOptions));
        File.Move(tmp, ConfigPath, overwrite: true);
    }
}
