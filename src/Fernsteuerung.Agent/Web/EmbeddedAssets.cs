/*
 * Loads every manifest resource whose name starts with "web/" into memory once, in the
 * constructor. Each is stored under its name minus the prefix, matched case-insensitively,
 * together with a content type derived from its extension. Serve looks a name up and returns its
 * bytes with that type, or a 404.
 */
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Fernsteuerung.Agent.Web;

/// <summary>Die Browser-Seite steckt in der EXE – der Agent ist ein einzelnes Programm.</summary>
internal sealed class EmbeddedAssets
{
    private const string Prefix = "web/";
    private readonly Dictionary<string, (byte[] Data, string Type)> _files =
        new(StringComparer.OrdinalIgnoreCase);

    public EmbeddedAssets()
    {
        var assembly = typeof(EmbeddedAssets).Assembly;
        foreach (var name in assembly.GetManifestResourceNames())
        {
            // The prefix test is ordinal and case-sensitive. Resources without it are skipped.
            if (!name.StartsWith(Prefix, StringComparison.Ordinal)) continue;
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            // For example, "web/index.html" is stored as "index.html".
            var file = name[Prefix.Length..];
            _files[file] = (memory.ToArray(), ContentTypeFor(file));
        }
    }

    public IEnumerable<string> Files => _files.Keys;

    public IResult Serve(string file)
    {
        // Unknown names give 404 Not Found.
        if (!_files.TryGetValue(file, out var asset)) return Results.NotFound();
        // Kein Cache: nach einem Update des Agenten soll der Browser die neue Seite sofort holen.
        return Results.Bytes(asset.Data, asset.Type);
    }

    /// <summary>
    /// The extension is lowercased first, so "App.JS" maps to text/javascript. Unlisted extensions
    /// fall back to application/octet-stream.
    /// </summary>
    private static string ContentTypeFor(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        _ => "application/octet-stream",
    };
}
