using System.Runtime.Versioning;

namespace Fernsteuerung.Agent.Capture;

/// <summary>
/// Ein vom BS nutzbarer Anzeigemodus eines Bildschirms (Auflösung + Bildwiederholrate).
/// </summary>
public sealed record DisplayMode(int Width, int Height, int Hz);
