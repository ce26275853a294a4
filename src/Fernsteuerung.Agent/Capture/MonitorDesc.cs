namespace Fernsteuerung.Agent.Capture;

// Index 1..n sind die einzelnen Bildschirme, 0 ist die Fläche aller Bildschirme zusammen.
public sealed record MonitorDesc(int Index, string Name, int X, int Y, int Width, int Height, bool Primary, string Device = "");
