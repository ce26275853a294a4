namespace Fernsteuerung.Agent.Web;

/// <summary>Eintrag im Dateibrowser. <c>Dir</c> = Ordner, sonst eine Datei mit <c>Size</c> in Bytes. <c>Modified</c> in Sekunden seit 1.1.1970.</summary>
internal sealed record FileEntry(string Name, long Size, long Modified, bool Dir, bool Hidden);

/// <summary>Ein „Häufig“-Eintrag im Dateibrowser: Ordner oder ein Laufwerk.</summary>
internal sealed record FilePlace(string Name, string Path, bool Drive = false);
