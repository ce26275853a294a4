namespace Fernsteuerung.Agent.Input;

/// <summary>
/// Kopierte Dateien in der Zwischenablage des Rechners.
/// </summary>
/// <param name="Paths">Die kopierten Pfade.</param>
/// <param name="ShellIdList">Der Inhalt des „Shell IDList Array“-Formats, falls die Quelle es geliefert hat (sonst null).</param>
/// <param name="Formats">Die Formate, unter denen sie kopiert wurden.</param>
internal sealed record ClipboardFiles(string[] Paths, byte[]? ShellIdList, string[] Formats);
