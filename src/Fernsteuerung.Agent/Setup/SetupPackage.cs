using System.Diagnostics;

namespace Fernsteuerung.Agent.Setup;

/// <summary>
/// Ein hochgeladenes Setup: das ist eine Welrovan.exe. Geprüft wird, dass es ein ausführbares Windows-Programm
/// ist, das sich als Welrovan ausweist; seine Version steht in den Versionsangaben der Datei.
/// </summary>
internal static class SetupPackage
{
    /// <summary>Das geprüfte Programm: seine Version und wo es liegt.</summary>
    public sealed record Unpacked(string Version, string Path);

    private const string Product = "Welrovan";

    /// <summary>Prüft das Setup und legt es als <c>Welrovan.exe</c> in <paramref name="targetDir"/> ab.</summary>
    public static Unpacked Extract(string setupPath, string targetDir)
    {
        if (!IsExecutable(setupPath))
            throw new InvalidDataException("Die Datei ist kein Windows-Programm und damit kein Welrovan-Setup.");
        var info = FileVersionInfo.GetVersionInfo(setupPath);
        var internalName = System.IO.Path.GetFileNameWithoutExtension(info.InternalName ?? "");
        if (!string.Equals(info.ProductName?.Trim(), Product, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(internalName, Product, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Die Datei ist kein Welrovan-Setup.");
        if (info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0)
            throw new InvalidDataException("Das Setup nennt keine Versionsnummer.");
        var version = $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";

        Directory.CreateDirectory(targetDir);
        var target = System.IO.Path.Combine(targetDir, "Welrovan.exe");
        File.Copy(setupPath, target, overwrite: true);
        return new Unpacked(version, target);
    }

    /// <summary>Vergleicht zwei Versionsnummern („1.7.0“) Teil für Teil: -1, 0 oder 1. Fehlende Teile zählen als 0,
    /// Zusätze nach „-“ oder „+“ zählen nicht.</summary>
    public static int Compare(string versionA, string versionB)
    {
        var a = Parts(versionA);
        var b = Parts(versionB);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y)
                return x < y ? -1 : 1;
        }
        return 0;
    }

    private static long[] Parts(string version) =>
        version.Trim().TrimStart('v', 'V').Split('-', '+')[0].Split('.')
            .Select(part => long.TryParse(new string(part.TakeWhile(char.IsAsciiDigit).ToArray()), out var n) ? n : 0)
            .ToArray();

    /// <summary>MZ-Kopf, PE-Signatur und ein ausführbares Abbild, das keine DLL ist.</summary>
    private static bool IsExecutable(string path)
    {
        using var file = File.OpenRead(path);
        using var reader = new BinaryReader(file);
        if (file.Length < 0x40 || reader.ReadUInt16() != 0x5A4D) // "MZ"
            return false;
        file.Position = 0x3C;
        var peOffset = reader.ReadUInt32();
        if (peOffset > file.Length - 24)
            return false;
        file.Position = peOffset;
        if (reader.ReadUInt32() != 0x00004550) // "PE\0\0"
            return false;
        file.Position = peOffset + 4 + 18; // IMAGE_FILE_HEADER.Characteristics
        var characteristics = reader.ReadUInt16();
        const ushort executableImage = 0x0002, dll = 0x2000;
        return (characteristics & executableImage) != 0 && (characteristics & dll) == 0;
    }
}
