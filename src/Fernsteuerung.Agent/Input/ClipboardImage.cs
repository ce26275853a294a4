using System.Security.Cryptography;

namespace Fernsteuerung.Agent.Input;

/// <summary>Ein Bild aus der oder für die Zwischenablage, als PNG.</summary>
internal sealed record ClipboardImage(byte[] Png, int Width, int Height)
{
    /// <summary>SHA-256 des PNG (hex) – erkennt dasselbe Bild wieder (Echo-Sperre).</summary>
    public string Hash { get; } = Convert.ToHexStringLower(SHA256.HashData(Png));
}
