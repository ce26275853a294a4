using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fernsteuerung.Agent.Ui;

/// <summary>
/// Die Bilder des Programms aus den eingebetteten Ressourcen – beim ersten Zugriff geladen und eingefroren,
/// damit jeder Thread sie benutzen kann.
/// </summary>
internal static class Images
{
    private static readonly Lazy<ImageSource> Icon = new(() => Load("app.ico"));
    private static readonly Lazy<ImageSource> SplashArt = new(() => Load("splash.png"));
    private static readonly Lazy<ImageSource> LogoArt = new(() => Load("logo.png"));

    /// <summary>Das Programmsymbol (alle Größen der ICO-Datei, für Fenster und Taskleiste).</summary>
    public static ImageSource AppIcon => Icon.Value;

    /// <summary>Das Bild des Startbildschirms.</summary>
    public static ImageSource Splash => SplashArt.Value;

    /// <summary>Das Logo im Kopf der Fenster.</summary>
    public static ImageSource Logo => LogoArt.Value;

    private static BitmapFrame Load(string name)
    {
        using var stream = typeof(Images).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Die Ressource {name} fehlt im Programm.");
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    }
}
