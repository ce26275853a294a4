namespace Fernsteuerung.Agent.Ui;

using System.Windows;
using System.Windows.Controls;

// Length and confirmation rules for a new password.
internal static class PasswordRules
{
    // Returns whether the confirmed pair may be saved, a short hint and the colour level for it.
    public static (bool Allowed, string Hint, Level Level) Check(string first, string second)
    {
        // Counted in UTF-16 characters via string.Length, not in visible symbols.
        var minimum = 10;

        // Length is checked before the confirmation, so a mismatch is only reported once the first
        // entry is long enough. An empty first entry is neutral, not a warning.
        if (first.Length == 0)
            return (false, $"Mindestens {minimum} Zeichen – am besten ein Satz oder mehrere Wörter.", Level.Neutral);

        if (first.Length < minimum)
            return (false, $"Noch zu kurz: {first.Length} von mindestens {minimum} Zeichen.", Level.Warn);

        if (second.Length == 0)
            return (false, "Bitte das Passwort zur Bestätigung wiederholen.", Level.Neutral);

        // Plain ordinal comparison, so case and trailing spaces count: "abc" and "abc " differ.
        if (second != first)
            return (false, "Die beiden Eingaben stimmen nicht überein.", Level.Bad);

        return (true, "Passwort in Ordnung.", Level.Ok);
    }

    // Drives the little status line beneath the password box.
    public static void Show(FrameworkElement scope, TextBlock glyph, TextBlock hint, string text, Level level)
    {
        hint.Text = text;

        string resource;
        (glyph.Text, resource) = level switch
        {
            Level.Ok => ("\uE73E", "OkBrush"),
            Level.Warn => ("\uE7BA", "WarnBrush"),
            Level.Bad => ("\uEA39", "BadBrush"),
            _ => ("\uE946", "MutedBrush"),
        };

        glyph.Foreground = (System.Windows.Media.Brush)scope.FindResource(resource);
        // Neutral hints stay muted; every other level colours the hint like its glyph.
        hint.Foreground = level == Level.Neutral
            ? (System.Windows.Media.Brush)scope.FindResource("MutedBrush")
            : glyph.Foreground;
    }

    public enum Level { Neutral, Warn, Bad, Ok }
}
