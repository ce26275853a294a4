using System.Windows;
using System.Windows.Media.Animation;
using Fernsteuerung.Agent.Setup;

namespace Fernsteuerung.Agent.Ui;

/// <summary>
/// Startbildschirm: zeigt eine Zeile Status-Text und einen Fortschrittsbalken darüber, was beim Öffnen
/// gerade passiert. Das Bild kommt aus den Ressourcen, darunter steht die Version.
/// </summary>
public partial class SplashWindow : Window
{
    private const double BarWidth = 640d;

    /// <summary>
    /// Start of the minimum display time that FinishAsync measures against.
    /// </summary>
    private readonly DateTime _openedAt = DateTime.UtcNow;

    /// <summary>Baut den Startbildschirm mit dem angegebenen Statustext auf und blendet ihn beim Laden ein.</summary>
    internal SplashWindow(string text)
    {
            InitializeComponent();
        Icon        = Images.AppIcon;
        Art.Source  = Images.Splash;
        StatusText.Text = text;
        VersionText.Text = "Version " + InstallInfo.Version;
        Loaded += (_, _) => BeginAnimation(OpacityProperty, new DoubleAnimation(0d, 1d, TimeSpan.FromMilliseconds(220)));
    }

    /// <summary>Öffnet den Startbildschirm und zeigt ihn sofort an.</summary>
    internal static SplashWindow Open(string text)
    {
        var splash = new SplashWindow(text);
        splash.Show();
        return splash;
    }

    /// <summary>Aktualisiert Fortschritt (0..1) und, falls angegeben, den Statustext.</summary>
    internal void Report(double progress, string? text = null)
    {
        if (text != null) StatusText.Text = text;
        // Clamping keeps the bar between 0 and BarWidth; with no From value, each report animates
        // on from the current width.
        Fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(Math.Clamp(progress, 0d, 1d) * BarWidth,
            TimeSpan.FromMilliseconds(420)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    /// <summary>Arbeit ist gelaufen: zeigt den Abschluss und blendet sich aus (gesamt mind. <paramref name="minTotalMs"/>, aber wenigstens 550 ms Wartezeit).</summary>
    internal async Task FinishAsync(string? text = "Bereit", int minTotalMs = 1500)
    {
        Report(1d, text);
        var elapsed = (DateTime.UtcNow - _openedAt).TotalMilliseconds;
        // Waits at least 550 ms even when minTotalMs has already passed: opened 200 ms ago waits
        // 1300 ms, opened 1200 ms ago waits 550 ms.
        await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(550d, minTotalMs - elapsed)));
        var done = new TaskCompletionSource();
        var anim = new DoubleAnimation(0d, TimeSpan.FromMilliseconds(220));
        anim.Completed += (_, _) => done.TrySetResult();
        BeginAnimation(OpacityProperty, anim);
        // Closes only after the fade-out has completed, so the window does not vanish
        // mid-animation.
        await done.Task;
        Close();
    }
}
