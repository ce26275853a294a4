using System.IO;

using Fernsteuerung.Agent.Native;

namespace Fernsteuerung.Agent.Web;

/// <summary>Ein Ordner auf dem Ziel-PC: Inhalt, übergeordneter Ordner und die bekannten Orte.</summary>
internal sealed record FileListing(string Path, string Name, string? Parent,
    IReadOnlyList<FileEntry> Entries, IReadOnlyList<FilePlace> Places,
    bool Truncated = false, string? Note = null, string? Error = null);

/// <summary>
/// Der Datei-Browser des Ziel-PCs:
/// ein Ordner auf dem Ziel-PC — die eigenen Dateien des angemeldeten Benutzers, genau wie in
/// jeder App bei einem Öffnen-/Speichern-Dialog. Lesen und Verwalten (neuer Ordner, Umbenennen,
/// in den <see cref="RecycleBin">Papierkorb</see>) laufen in der Nutzer-Session; was der
/// Benutzer über den Ziel-PC darf, darf er hier ebenfalls.
/// </summary>
internal sealed class FileBrowser(RuntimeSettings settings, SessionRegistry registry)
{
    /// <summary>Obergrenze der aufgelisteten Einträge je Ordner.</summary>
    public const int MaxEntries = 2000;

    // Reihenfolge = PlacesBar wie im Explorer, plus der Benutzerordner.
    // Unbekannte Ordner werden übersprungen.
    private static readonly (string Label, Guid Id)[] KnownFolders =
    [
        ("Downloads",      new Guid("374DE290-123F-4565-9164-39C4925E467B")),
        ("Desktop",        new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641")),
        ("Dokumente",      new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7")),
        ("Bilder",         new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB")),
        ("Videos",         new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC")),
        ("Musik",          new Guid("4BD8D571-6D19-48D3-BE97-422220080E43")),
        ("Benutzerordner", new Guid("5E6C858F-0E22-4760-9AFE-EA3317B67173")),
    ];

    /// <summary>Listet einen Ordner auf; ohne (gültigen) Pfad den Downloads-Ordner.</summary>
    public FileListing List(string? path, string? note = null) => Guarded(token =>
    {
        var (folder, error) = Resolve(path, token);
        var info = new DirectoryInfo(folder);
        var entries = new List<FileEntry>();
        var truncated = false;
        if (error == null)
        {
            // The default options skip Hidden and System entries. None lets hidden entries
            // through, and the loop drops only entries that are both.
            var options = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.None,
                RecurseSubdirectories = false,
            };
            // Was im Explorer „ausgeblendet“ UND Systemdatei ist, bleibt dem Browser fern;
            // nur ausgeblendete Einträge werden mit Kennzeichen aufgelistet.
            foreach (var item in info.EnumerateFileSystemInfos("*", options))
            {
                // Reading attributes can fail for a single entry. The fallback keeps it listed
                // instead of aborting the whole folder.
                var attributes = Attributes(item);
                // Skipped entries are dropped before the limit check, so they never count toward
                // MaxEntries.
                if ((attributes & FileAttributes.Hidden) != 0 && (attributes & FileAttributes.System) != 0)
                    continue;
                // This is checked before adding, so at most MaxEntries entries are kept. Truncated
                // is set only when a further visible entry actually exists.
                if (entries.Count >= MaxEntries) { truncated = true; break; }
                var dir = (attributes & FileAttributes.Directory) != 0;
                entries.Add(new FileEntry(
                    item.Name,
                    dir ? 0 : item is FileInfo file ? file.Length : 0,
                    Millis(item),
                    dir,
                    (attributes & FileAttributes.Hidden) != 0));
            }
            // Sorting happens after truncation. A cut-off listing holds the first MaxEntries in
            // enumeration order, not the alphabetically first ones.
            entries.Sort((a, b) => a.Dir != b.Dir
                ? (a.Dir ? -1 : 1)
                : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        }
        return new FileListing(
            folder,
            DisplayName(folder),
            Directory.GetParent(folder)?.FullName,
            entries,
            Places(token),
            truncated, note, error);
    });

    /// <summary>Bekannte Ordner des Benutzers, danach die bereiten Laufwerke.</summary>
    private static List<FilePlace> Places(Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token)
    {
        var places = new List<FilePlace>();
        foreach (var (label, id) in KnownFolders)
        {
            try
            {
                // A known folder that cannot be resolved for this user, or does not exist, is left
                // out without an error.
                var folder = UserSession.KnownFolder(token, id);
                if (Directory.Exists(folder))
                    places.Add(new FilePlace(label, folder, false));
            }
            catch (Exception) { }
        }
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Drives that are not ready, such as an empty card reader, are skipped. A
                // VolumeLabel that throws drops only that drive.
                if (!drive.IsReady)
                    continue;
                var volume = drive.VolumeLabel;
                var root = drive.RootDirectory.FullName;
                places.Add(new FilePlace(
                    volume.Length > 0 ? $"{volume} ({root.TrimEnd('\\')})" : root.TrimEnd('\\'),
                    root, true));
            }
            catch (Exception) { }
        }
        return places;
    }

    /// <summary>Neuen Ordner anlegen, dann den aufgelisteten Ordner neu aufbauen.</summary>
    public FileListing NewFolder(string? path, string? name, string peer) => Change(
        path, peer, folder =>
        {
            var created = FileTransfer.CreateUniqueDirectory(folder, FileTransfer.SafeFileName(name));
            Log.Info($"Ordner von {peer} angelegt: {created}");
            return $"Ordner „{Path.GetFileName(created)}“ angelegt.";
        });

    /// <summary>Eintrag umbenennen; aufgelistet wird danach sein Ordner.</summary>
    public FileListing Rename(string? path, string? newName, string peer) => Change(
        Parent(path), peer, folder =>
        {
            // If path was missing or invalid, Parent gave null and Resolve fell back to Downloads.
            // Full then throws ArgumentException, which is reported as an invalid path.
            var source = Full(path!);
            var safe = FileTransfer.SafeFileName(newName);
            var target = Path.Combine(folder, safe);
            if (string.Equals(source, target, StringComparison.Ordinal))
                return null; // nichts geändert
            // Es wird auch nichts überschrieben, was es schon gibt (außer dem Eintrag selbst in anderer Schreibung)
            if (!string.Equals(source, target, StringComparison.OrdinalIgnoreCase) && (File.Exists(target) || Directory.Exists(target)))
                throw new IOException($"In diesem Ordner gibt es „{safe}“ schon.");
            if (Directory.Exists(source))
                Directory.Move(source, target);
            else
                File.Move(source, target);
            Log.Info($"Von {peer} umbenannt: {source} → {safe}");
            return $"Umbenannt in „{safe}“.";
        });

    /// <summary>Einträge in den Papierkorb legen.</summary>
    public FileListing Delete(string? path, string[] names, string peer) => Change(
        path, peer, folder =>
        {
            // Namen sind nur als Namen zulässig: nichts außerhalb des geöffneten Ordners wird
            // angerührt, und was es nicht (mehr) gibt, wird stillschweigend übersprungen
            var targets = (names ?? [])
                .Select(FileTransfer.SafeFileName)
                .Select(name => Path.Combine(folder, name))
                .Where(p => File.Exists(p) || Directory.Exists(p))
                .ToList();
            // An empty or fully vanished selection is reported as an error rather than as a silent
            // success.
            if (targets.Count == 0)
                throw new IOException("Nichts ausgewählt oder schon gelöscht.");
            var error = RecycleBin.Delete(targets);
            if (error != null)
                throw new IOException($"Nicht (vollständig) gelöscht: {error}.");
            var subject = targets.Count == 1
                ? $"„{Path.GetFileName(targets[0])}“"
                : $"{targets.Count} Einträge";
            Log.Info($"Von {peer} in den Papierkorb gelegt ({targets.Count}): {string.Join(" · ", targets)}");
            registry.RaiseNotice("In den Papierkorb gelegt",
                $"{PeerNames.Label(peer)} hat {subject} in den Papierkorb gelegt.");
            return $"{subject} in den Papierkorb gelegt.";
        });

    /// <summary>
    /// Zielordner des ankommenden Sendens: der verlangte Ordner (vom Browser gewählt), sonst
    /// der persönliche Downloads-Ordner des angemeldeten Benutzers.
    /// </summary>
    public static string TargetFolder(Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token,
        string? requested)
    {
        // Unlike Resolve, a requested folder that is missing is an error here rather than a silent
        // fallback to Downloads.
        if (requested is not { Length: > 0 })
            return UserSession.DownloadsFolder(token);
        var folder = Full(requested);
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException("Den gewählten Zielordner gibt es auf dem Ziel-PC nicht (mehr).");
        return folder;
    }

    /// <summary>Ändert in der Nutzer-Session und liefert den (vorhandenen) Ordner neu.</summary>
    private FileListing Change(string? path, string peer, Func<string, string?> action)
    {
        string? note = null;
        string? error = null;
        var folder = path;
        try
        {
            UserSession.Run(settings.ServiceMode, token =>
            {
                var (source, resolveError) = Resolve(path, token);
                folder = source;
                if (resolveError != null)
                {
                    error = resolveError;
                    return false;
                }
                // Failures of the action are caught here, not by the outer catch, so folder is
                // already set to the resolved folder for the reload.
                try { note = action(source); }
                catch (Exception ex) { error = Message(ex); }
                return true;
            });
        }
        catch (Exception ex) { error = Message(ex); }
        // The listing is rebuilt even after an error. Here folder is the resolved folder, which is
        // Downloads when the path was bad. It stays the raw path only if the session call threw
        // before resolving.
        var listing = List(folder, note);
        // An error replaces the success note. The listing's own error is also replaced, so the
        // user sees the reason the change failed.
        return error == null ? listing : listing with { Note = null, Error = error };
    }

    /// <summary>Führt die Arbeit in der Nutzer-Session aus; ein Fehler wird zur leeren Auflistung mit Meldung.</summary>
    private FileListing Guarded(Func<Microsoft.Win32.SafeHandles.SafeAccessTokenHandle, FileListing> work)
    {
        try { return UserSession.Run(settings.ServiceMode, work); }
        catch (Exception ex) { return Empty(Message(ex)); }
    }

    /// <summary>Übergeordneter Ordner des Pfads, bei fehlendem oder ungültigem Pfad null.</summary>
    private static string? Parent(string? path)
    {
        // Any invalid path yields null instead of an exception, so Change resolves it and reports
        // the problem there.
        try { return path is { Length: > 0 } ? Directory.GetParent(Full(path))?.FullName : null; }
        catch (Exception) { return null; }
    }

    private static FileListing Empty(string error) => new("", "", null,
        Array.Empty<FileEntry>(), Array.Empty<FilePlace>(), Error: error);

    private static (string Folder, string? Error) Resolve(
        string? requested, Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token)
    {
        // A bad or missing folder never throws here. It falls back to Downloads and returns a
        // message, so the user still gets a usable listing.
        if (requested is not { Length: > 0 })
            return (UserSession.DownloadsFolder(token), null);
        string path;
        try { path = Full(requested); }
        catch (Exception ex) { return (UserSession.DownloadsFolder(token), Message(ex)); }
        return Directory.Exists(path)
            ? (path, null)
            : (UserSession.DownloadsFolder(token), $"„{requested}“ gibt es auf dem Ziel-PC nicht (mehr).");
    }

    /// <summary>Vollständiger Pfad — nur vollqualifizierte Pfade, ohne abschließendes „\“ außer an Laufwerken.</summary>
    private static string Full(string path)
    {
        if (path is not { Length: > 0 } || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("Ungültiger Pfad.");
        var full = Path.GetFullPath(path);
        // Laufwerk bleibt mit „\“
        return full.Length > 3 ? full.TrimEnd('\\') : full;
    }

    private static string DisplayName(string folder)
    {
        // An Laufwerkswurzeln gibt es keinen Namen, dann zählt der Pfad
        var name = Path.GetFileName(folder.TrimEnd('\\'));
        // For "C:\", GetFileName("C:") is empty, so the name shown is "C:".
        return name.Length > 0 ? name : folder.TrimEnd('\\');
    }

    private static FileAttributes Attributes(FileSystemInfo info)
    {
        try { return info.Attributes; }
        catch (Exception) { return info is DirectoryInfo ? FileAttributes.Directory : 0; }
    }

    /// <summary>
    /// Unix-Millisekunden des letzten Änderungszeitpunkts.
    /// </summary>
    private static long Millis(FileSystemInfo info)
    {
        // LastWriteTime is local time, so the local offset is applied. A time that cannot be
        // represented yields 0.
        try { return new DateTimeOffset(info.LastWriteTime).ToUnixTimeMilliseconds(); }
        catch (Exception) { return 0; }
    }

    private static string Message(Exception ex) => ex switch
    {
        UserSession.NoUserException => "Am Ziel-PC ist gerade niemand angemeldet.",
        UnauthorizedAccessException => "Dafür fehlt dem angemeldeten Benutzer die Berechtigung.",
        FileNotFoundException or DirectoryNotFoundException => "Nicht mehr vorhanden.",
        ArgumentException => "Ungültiger Pfad.",
        _ => ex.Message,
    };
}
