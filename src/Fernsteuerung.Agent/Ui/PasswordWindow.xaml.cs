/*
 * Builds a modal dialog that takes a new password twice. OnChanged re-checks both boxes through
 * PasswordRules, updates the hint line, and enables Save only when the pair is allowed. Ask
 * returns the first box's password after a save, otherwise null.
 */
using System.Windows;

namespace Fernsteuerung.Agent.Ui;

// Asks for a password twice, validates it live and allows saving only when the rules are met.
public partial class PasswordWindow : Window
{
    private PasswordWindow(bool firstRun)
    {
        InitializeComponent();

        WindowStyling.Apply(this);

        Heading.Text = firstRun ? "Passwort festlegen" : "Passwort ändern";
        Intro.Text = firstRun
            ? "Mit diesem Passwort meldest du dich später im Browser an, um diesen PC fernzusteuern."
            : "Das neue Passwort gilt sofort. Bestehende Verbindungen werden dabei getrennt.";

        // Runs the check once while both boxes are still empty, so the hint starts neutral and
        // Save starts disabled.
        OnChanged(this, new RoutedEventArgs());

        Loaded += (_, _) =>
        {
            WindowStyling.BringToFront(this);
            First.Focus();
        };
    }

    // The confirmed password, or null if the dialog was cancelled.
    internal static string? Ask(Window? owner, bool firstRun)
    {
        var window = new PasswordWindow(firstRun);

        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // Only OnSave sets DialogResult to true. Closing the window any other way gives a result
        // that is not true, so null is returned.
        return window.ShowDialog() == true ? window.First.Password : null;
    }

    private void OnChanged(object sender, RoutedEventArgs e)
    {
        var (allowed, hint, level) = PasswordRules.Check(First.Password, Second.Password);
        PasswordRules.Show(this, HintGlyph, Hint, hint, level);

        SaveButton.IsEnabled = allowed;
    }

    private void OnSave(object sender, RoutedEventArgs e) => DialogResult = true;
}
