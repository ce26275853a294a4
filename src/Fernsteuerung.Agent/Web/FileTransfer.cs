using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using Fernsteuerung.Agent.Input;
using Fernsteuerung.Agent.Native;

namespace Fernsteuerung.Agent.Web;

/// <summary>Ein angebotener Download: <c>Url</c> holt ihn einmal ab. <c>Folder</c> = ein Ordner als ZIP (mehrere
/// Einträge sind auch ein ZIP, aber kein Ordner), <c>Count</c> = enthaltene Dateien, <c>Size</c> = ihre Größe zusammen.</summary>
internal sealed record OfferedFile(string Name, long Size, string Url, bool Folder, int Count);

/// <summary>Ein geöffneter Download: eine einzelne Datei (<c>File</c>) oder ein ZIP, das <c>WriteZip</c> streamend schreibt.</summary>
internal sealed record OfferedDownload(string Name, Stream File, Func<Stream, CancellationToken, Task>? WriteZip);

/// <summary>
/// Dateien zwischen Browser und Ziel-PC: Senden in den gewählten Ordner oder die Downloads des angemeldeten
/// Benutzers (Dateien und ganze Ordner, nie wird etwas überschrieben) und Holen von kopierten oder im
/// Dateibrowser markierten Einträgen über einmalige Links. Jeder Dateizugriff läuft in der Nutzer-Session.
/// </summary>
internal sealed class FileTransfer(RuntimeSettings settings, SessionRegistry registry)
{
    private static readonly TimeSpan OfferLifetime = TimeSpan.FromMinutes(15);
    private const int MaxNameLength = 200;

    private readonly ConcurrentDictionary<string, Offer> _offers = new();
    private readonly ConcurrentDictionary<string, FolderUpload> _folders = new();
    private long _lastFileNotice = -60_000;

    public FileBrowser Browser { get; } = new(settings, registry);

    private sealed record Offer(string Name, string[] Paths, bool Zip, DateTime Expires);

    private sealed class FolderUpload(string root)
    {
        public string Root { get; } = root;
        public int Files;
        public long Bytes;
    }

    // ---- Senden: Browser → Ziel-PC ----

    /// <summary>
    /// Speichert eine gesendete Datei: im offenen Ordner-Upload <paramref name="folder"/> unter
    /// <paramref name="path"/>, sonst im Zielordner <paramref name="dest"/> bzw. den Downloads. Liefert den Pfad.
    /// </summary>
    public async Task<string> ReceiveAsync(string name, Stream body, string peer, CancellationToken ct,
        string? folder = null, string? path = null, string? dest = null)
    {
        var upload = folder is { Length: > 0 } ? OpenUpload(folder) : null;
        var (target, stream) = Session(token =>
        {
            var directory = upload is null
                ? FileBrowser.TargetFolder(token, dest)
                : Directory.CreateDirectory(Below(upload.Root, path)).FullName;
            return CreateUniqueFile(directory, SafeFileName(name));
        });

        long size;
        try
        {
            await using (stream)
            {
                await body.CopyToAsync(stream, 262144, ct);
                size = stream.Length;
            }
        }
        catch (Exception)
        {
            try { Session(_ => { File.Delete(target); return true; }); } catch (Exception) { }
            throw;
        }

        if (upload is not null)
        {
            Interlocked.Increment(ref upload.Files);
            Interlocked.Add(ref upload.Bytes, size);
            return target;
        }
        Log.Ok($"Datei von {PeerNames.Describe(peer)} empfangen: {target} ({Size(size)})");
        // Bei vielen Dateien hintereinander genügt eine Meldung
        var now = Environment.TickCount64;
        if (now - _lastFileNotice >= 10_000)
        {
            _lastFileNotice = now;
            registry.RaiseNotice("Datei empfangen",
                $"{PeerNames.Label(peer)} hat „{Path.GetFileName(target)}“ gesendet ({Path.GetDirectoryName(target)}).");
        }
        return target;
    }

    /// <summary>Legt für einen Ordner-Upload den Hauptordner am Ziel an. <c>Opened</c> ist die Kennung für die
    /// folgenden Aufrufe, <c>Landing</c> der angelegte Ordner.</summary>
    public (string Opened, string Landing) CreateFolder(string name, string peer, string? dest = null)
    {
        var root = Session(token => CreateUniqueDirectory(FileBrowser.TargetFolder(token, dest), SafeFileName(name)));
        var id = NewToken();
        _folders[id] = new FolderUpload(root);
        Log.Info($"Ordner-Upload von {PeerNames.Describe(peer)} begonnen: {root}");
        return (id, root);
    }

    /// <summary>Legt im offenen Ordner-Upload einen Unterordner (relativer Pfad mit „/“) an.</summary>
    public void CreateSubfolder(string folder, string path)
    {
        var upload = OpenUpload(folder);
        Session(_ => Directory.CreateDirectory(Below(upload.Root, path)));
    }

    /// <summary>Schließt einen Ordner-Upload ab; unvollständige bleiben, wie sie angekommen sind.</summary>
    public void FinishFolder(string folder, bool complete, string peer)
    {
        if (!_folders.TryRemove(folder, out var upload))
            return;
        var summary = $"{upload.Root} ({upload.Files} Dateien, {Size(upload.Bytes)})";
        if (!complete)
        {
            Log.Warn($"Ordner-Upload von {PeerNames.Describe(peer)} abgebrochen, unvollständig: {summary}");
            return;
        }
        Log.Ok($"Ordner von {PeerNames.Describe(peer)} empfangen: {summary}");
        registry.RaiseNotice("Ordner empfangen",
            $"{PeerNames.Label(peer)} hat den Ordner „{Path.GetFileName(upload.Root)}“ gesendet ({upload.Files} Dateien).");
    }

    private FolderUpload OpenUpload(string folder) =>
        _folders.TryGetValue(folder, out var upload)
            ? upload
            : throw new InvalidOperationException("Dieser Ordner-Upload ist nicht mehr offen – bitte neu senden.");

    /// <summary>Der relative Pfad unterhalb von <paramref name="root"/>; jeder Teil wird ein sicherer Name.</summary>
    private static string Below(string root, string? path)
    {
        var parts = (path ?? "").Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p != ".")
            .Select(SafeFileName);
        return Path.Combine([root, .. parts]);
    }

    // ---- Holen: Ziel-PC → Browser ----

    /// <summary>Bietet die kopierten Dateien der Zwischenablage an. <c>Folders</c> = die kopierten Ordner,
    /// <c>Refused</c> = Einträge, die es für den Benutzer nicht (mehr) gibt.</summary>
    public async Task<(IEnumerable<OfferedFile> Files, string[] Folders, string[] Refused)> OfferClipboardFilesAsync(string peer)
    {
        var copied = await ClipboardService.GetFilesAsync();
        string[] paths = copied is null ? []
            : copied.Paths.Length > 0 ? copied.Paths
            : copied.ShellIdList is { } ids ? ShellIdList.ToPaths(ids)
            : [];
        return await Task.Run(() => OfferPaths(paths, "Kopierte Dateien", peer));
    }

    /// <summary>Bietet markierte Einträge des Ordners <paramref name="folder"/> an; <c>Skipped</c> = nicht gefundene.</summary>
    public async Task<(IEnumerable<OfferedFile> Files, string[] Skipped)> OfferPathsAsync(string folder, string[] names, string peer)
    {
        if (!Path.IsPathFullyQualified(folder))
            throw new ArgumentException("Ungültiger Pfad.");
        var full = Path.GetFullPath(folder);
        var paths = names.Select(SafeFileName).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => Path.Combine(full, name)).ToArray();
        var bundle = Path.GetFileName(full.TrimEnd('\\', '/')) is { Length: > 0 } shown ? shown : "Dateien";
        var (files, _, missing) = await Task.Run(() => OfferPaths(paths, bundle, peer));
        return (files, missing);
    }

    /// <summary>Eine Datei allein kommt als Datei, ein Ordner oder mehrere Einträge als ein ZIP.</summary>
    private (List<OfferedFile> Files, string[] Folders, string[] Missing) OfferPaths(string[] paths, string bundle, string peer)
    {
        Prune();
        return Session(_ =>
        {
            var found = new List<string>();
            var folders = new List<string>();
            var missing = new List<string>();
            foreach (var path in paths)
            {
                if (Directory.Exists(path)) { found.Add(path); folders.Add(Path.GetFileName(path)); }
                else if (File.Exists(path)) found.Add(path);
                else missing.Add(Path.GetFileName(path));
            }
            var files = new List<OfferedFile>();
            if (found.Count == 1 && folders.Count == 0)
            {
                var name = Path.GetFileName(found[0]);
                files.Add(new OfferedFile(name, new FileInfo(found[0]).Length, Register(name, found, zip: false), false, 1));
            }
            else if (found.Count > 0)
            {
                var name = (found.Count == 1 ? Path.GetFileName(found[0]) : bundle) + ".zip";
                long size = 0;
                var count = 0;
                foreach (var item in ZipItems(found))
                    if (item.Full is not null) { size += item.Length; count++; }
                files.Add(new OfferedFile(name, size, Register(name, found, zip: true), found.Count == 1, count));
            }
            if (files.Count > 0)
                Log.Info($"{PeerNames.Describe(peer)} bekommt zum Holen angeboten: {files[0].Name} ({files[0].Count} Dateien, {Size(files[0].Size)})");
            return (files, folders.ToArray(), missing.ToArray());
        });
    }

    private string Register(string name, List<string> paths, bool zip)
    {
        var token = NewToken();
        _offers[token] = new Offer(name, paths.ToArray(), zip, DateTime.UtcNow + OfferLifetime);
        return "api/download/" + token;
    }

    /// <summary>Löst einen Download-Link ein (jeder gilt nur einmal); null, wenn er unbekannt oder abgelaufen ist.</summary>
    public OfferedDownload? OpenOffered(string token, string peer)
    {
        if (!_offers.TryRemove(token, out var offer) || offer.Expires < DateTime.UtcNow)
            return null;
        Log.Info($"{PeerNames.Describe(peer)} holt {offer.Name}.");
        if (offer.Zip)
            return new OfferedDownload(offer.Name, Stream.Null,
                (output, ct) => Task.Run(() => WriteZip(offer.Paths, output, ct), ct));
        var file = Session(_ => new FileStream(offer.Paths[0], FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 262144, FileOptions.Asynchronous | FileOptions.SequentialScan));
        return new OfferedDownload(offer.Name, file, null);
    }

    /// <summary>Schreibt das ZIP direkt in die Antwort; Dateien, die sich nicht öffnen lassen, fehlen darin.</summary>
    private void WriteZip(string[] paths, Stream output, CancellationToken ct)
    {
        var items = Session(_ => ZipItems(paths).ToList());
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        var buffer = new byte[262144];
        foreach (var (full, entryName, _, modified) in items)
        {
            ct.ThrowIfCancellationRequested();
            if (full is null)
            {
                zip.CreateEntry(entryName); // leerer Ordner
                continue;
            }
            FileStream source;
            try
            {
                source = Session(_ => new FileStream(full, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan));
            }
            catch (Exception ex)
            {
                Log.Warn($"Nicht ins ZIP gepackt: {full} – {ex.Message}");
                continue;
            }
            using (source)
            {
                var entry = zip.CreateEntry(entryName, CompressionLevel.Fastest);
                if (modified.Year is >= 1980 and <= 2107)
                    entry.LastWriteTime = modified;
                using var target = entry.Open();
                int read;
                while ((read = source.Read(buffer)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    target.Write(buffer, 0, read);
                }
            }
        }
    }

    /// <summary>Ein Eintrag im ZIP: eine Datei oder (<c>Full</c> = null) ein leerer Ordner „Name/“.</summary>
    private readonly record struct ZipItem(string? Full, string Entry, long Length, DateTime Modified);

    /// <summary>Die Einträge eines ZIPs. Verknüpfte Ordner (Abzweigungen, symbolische Links) werden nicht betreten.</summary>
    private static IEnumerable<ZipItem> ZipItems(IEnumerable<string> paths)
    {
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
        foreach (var top in paths)
        {
            if (!Directory.Exists(top))
            {
                var file = new FileInfo(top);
                if (file.Exists) yield return new ZipItem(top, file.Name, file.Length, file.LastWriteTime);
                continue;
            }
            var pending = new Stack<(string Dir, string Prefix)>();
            pending.Push((top, Path.GetFileName(top) + "/"));
            while (pending.Count > 0)
            {
                var (dir, prefix) = pending.Pop();
                var empty = true;
                foreach (var item in new DirectoryInfo(dir).EnumerateFileSystemInfos("*", options))
                {
                    empty = false;
                    if (item is DirectoryInfo sub)
                    {
                        if ((sub.Attributes & FileAttributes.ReparsePoint) == 0)
                            pending.Push((sub.FullName, prefix + sub.Name + "/"));
                    }
                    else if (item is FileInfo file)
                        yield return new ZipItem(file.FullName, prefix + file.Name, file.Length, file.LastWriteTime);
                }
                if (empty)
                    yield return new ZipItem(null, prefix, 0, default);
            }
        }
    }

    private void Prune()
    {
        var now = DateTime.UtcNow;
        foreach (var (token, offer) in _offers)
            if (offer.Expires < now) _offers.TryRemove(token, out _);
    }

    // ---- Namen und Hilfen ----

    private static readonly string[] ReservedNames =
        ["CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
         "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9"];

    /// <summary>
    /// Ein Name, der unter Windows als einzelner Datei- oder Ordnername taugt: keine Pfadtrenner und
    /// verbotenen Zeichen, keine Punkte/Leerzeichen am Ende, keine Gerätenamen, nicht zu lang.
    /// </summary>
    public static string SafeFileName(string? name)
    {
        var chars = (name ?? "").Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray();
        var safe = new string(chars).Trim().TrimEnd('.', ' ');
        if (safe.Length == 0)
            return "Unbenannt";
        var stem = safe.Split('.')[0].TrimEnd(' ');
        if (ReservedNames.Contains(stem, StringComparer.OrdinalIgnoreCase))
            safe = "_" + safe;
        if (safe.Length > MaxNameLength)
        {
            var extension = Path.GetExtension(safe);
            if (extension.Length > 20) extension = "";
            safe = safe[..(MaxNameLength - extension.Length)].TrimEnd('.', ' ') + extension;
        }
        return safe;
    }

    /// <summary>Legt den Ordner <paramref name="name"/> in <paramref name="parent"/> neu an – gibt es den Namen
    /// schon, als „Name (2)“, „Name (3)“ … – und liefert seinen Pfad.</summary>
    public static string CreateUniqueDirectory(string parent, string name)
    {
        for (var n = 1; ; n++)
        {
            var path = Path.Combine(parent, n == 1 ? name : $"{name} ({n})");
            if (Directory.Exists(path) || File.Exists(path))
                continue;
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>Legt die Datei neu an („Name (2).ext“, wenn es sie schon gibt); nie wird etwas überschrieben.</summary>
    private static (string Path, FileStream Stream) CreateUniqueFile(string directory, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var n = 1; ; n++)
        {
            var path = Path.Combine(directory, n == 1 ? name : $"{stem} ({n}){extension}");
            if (Directory.Exists(path))
                continue;
            try
            {
                return (path, new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    1, FileOptions.Asynchronous));
            }
            catch (IOException) when (File.Exists(path)) { }
        }
    }

    private T Session<T>(Func<Microsoft.Win32.SafeHandles.SafeAccessTokenHandle, T> work) =>
        UserSession.Run(settings.ServiceMode, work);

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };
}
