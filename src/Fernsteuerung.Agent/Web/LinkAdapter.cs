namespace Fernsteuerung.Agent.Web;

/// <summary>
/// Passt Bildgröße, Qualität und Bildrate der Verbindung an: gemessen wird die Zeit vom Senden eines Bildes bis zu
/// seiner Quittung. Ist sie über mehrere Bilder zu lang, geht es eine Stufe hinunter, ist sie länger wieder kurz,
/// eine Stufe hinauf. Stufe 0 heißt: so, wie im Browser eingestellt.
/// </summary>
internal sealed class LinkAdapter
{
    public sealed record Stage(string Label, int Scale, int Quality, int Fps);

    public sealed record Change(int Level, Stage Step, bool Slower, double MedianMs);

    /// <summary>Die Stufen; jede begrenzt die Einstellungen des Browsers nach oben.</summary>
    public static readonly Stage[] Stages =
    [
        new("wie eingestellt", 100, 100, 60),
        new("etwas kleiner", 85, 70, 30),
        new("kleiner", 70, 60, 20),
        new("klein und ruckelig", 50, 50, 12),
        new("sehr klein", 35, 40, 8),
    ];

    /// <summary>Ab diesem Median (ms vom Senden bis zur Quittung) geht es hinunter, unter dem anderen wieder hinauf.</summary>
    public const double SlowMs = 250, FastMs = 90;

    /// <summary>So viele Quittungen bilden eine Messung.</summary>
    public const int Window = 12;

    private readonly Lock _sync = new();
    private readonly Queue<long> _sent = new();
    private readonly List<double> _samples = new();
    private bool _enabled = true, _visible = true;
    private int _level;

    public int Level { get { lock (_sync) return _level; } }

    /// <summary>Die Einstellungen des Browsers, begrenzt durch die aktuelle Stufe.</summary>
    public (int Scale, int Quality, int Fps) Apply(int scale, int quality, int fps)
    {
        var stage = Stages[Level];
        return (Math.Min(scale, stage.Scale), Math.Min(quality, stage.Quality), Math.Min(fps, stage.Fps));
    }

    /// <summary>Ein Bild ist hinausgegangen.</summary>
    public void OnSent()
    {
        lock (_sync) _sent.Enqueue(Environment.TickCount64);
    }

    /// <summary>Der Browser hat ein Bild quittiert; liefert eine Änderung der Stufe, wenn es eine gibt.</summary>
    public Change? OnAck()
    {
        lock (_sync)
        {
            if (!_sent.TryDequeue(out var sent) || !_enabled || !_visible)
                return null;
            _samples.Add(Environment.TickCount64 - sent);
            if (_samples.Count < Window)
                return null;
            _samples.Sort();
            var median = Math.Max(1, _samples[_samples.Count / 2]);   // 0 hieße für den Aufrufer „Anpassung aus“
            _samples.Clear();
            if (median > SlowMs && _level < Stages.Length - 1)
                return Step(+1, median);
            if (median < FastMs && _level > 0)
                return Step(-1, median);
            return null;
        }
    }

    /// <summary>Eine verdeckte Seite quittiert spät – dann wird nicht gemessen.</summary>
    public void SetVisible(bool visible)
    {
        lock (_sync)
        {
            _visible = visible;
            _samples.Clear();
        }
    }

    /// <summary>Anpassung ein- oder ausschalten; ausgeschaltet gilt wieder, was eingestellt ist.</summary>
    public Change? SetEnabled(bool enabled)
    {
        lock (_sync)
        {
            _enabled = enabled;
            _samples.Clear();
            if (enabled || _level == 0)
                return null;
            _level = 0;
            return new Change(0, Stages[0], false, 0);
        }
    }

    private Change Step(int direction, double median)
    {
        _level += direction;
        return new Change(_level, Stages[_level], direction > 0, median);
    }
}
