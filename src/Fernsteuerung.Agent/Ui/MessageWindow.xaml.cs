using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fernsteuerung.Agent.Ui;

// In-app dialog for errors, confirmations and notices. It uses the application's own styling;
// its icon and accent colour are taken from the dialog kind.
public partial class MessageWindow : Window
{
    /// <summary>
    /// Stays false unless OnPrimary ran, so closing by the title bar or Esc counts the same as the
    /// secondary button.
    /// </summary>
    private bool _primary;

    private MessageWindow()
    {
        InitializeComponent();

        WindowStyling.Apply(this);

        // brings the dialog to the front once it is loaded
        Loaded += (_, _) => WindowStyling.BringToFront(this);
    }

    internal static bool Show(Window? owner, string heading, string text, DialogKind kind = DialogKind.Info,
        string primary = "OK", string? secondary = null, string? option = null, bool optionChecked = false) =>
        Show(owner, heading, text, kind, primary, secondary, option, optionChecked, out _);

    // Shows an in-app dialog and returns whether the main action was chosen. When option is set it is shown
    // as a checkbox; its state after the dialog closed comes back in optionResult.
    internal static bool Show(Window? owner, string heading, string text,
        DialogKind kind, string primary, string? secondary, string? option, bool optionChecked, out bool optionResult)
    {
        var window = new MessageWindow();

        // The owner is only used while it is visible; otherwise the dialog opens at its default
        // position without an owner.
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        window.Heading.Text = heading;
        window.Message.Text = text;
        window.PrimaryButton.Content = primary;

        if (secondary is null)
            window.SecondaryButton.Visibility = Visibility.Collapsed;
        else
            window.SecondaryButton.Content = secondary;

        if (option is not null)
        {
            window.Option.Content = option;
            window.Option.IsChecked = optionChecked;
            window.Option.Visibility = Visibility.Visible;
        }

        var (glyph, resource) = kind switch
        {
            DialogKind.Success => ("\uE73E", "OkBrush"),
            DialogKind.Warning => ("\uE7BA", "WarnBrush"),
            DialogKind.Error => ("\uEA39", "BadBrush"),
            DialogKind.Question => ("\uE9CE", "CyanBrush"),
            _ => ("\uE946", "CyanBrush"),
        };

        // The resource must exist and be a SolidColorBrush, because its colour channels are reused
        // for the badge.
        var brush = (SolidColorBrush)window.FindResource(resource);
        window.Glyph.Text = glyph;
        window.Glyph.Foreground = brush;
        // The badge takes the accent's RGB at alpha 28 and 64 of 255, about 11% for the fill and
        // 25% for the border.
        window.Badge.Background = new SolidColorBrush(Color.FromArgb(28, brush.Color.R, brush.Color.G, brush.Color.B));
        window.Badge.BorderBrush = new SolidColorBrush(Color.FromArgb(64, brush.Color.R, brush.Color.G, brush.Color.B));

        window.ShowDialog();
        // Read after the dialog closed, so the checkbox state comes back whichever button or close
        // path was used.
        optionResult = window.Option.IsChecked == true;

        return window._primary;
    }

    private void OnPrimary(object sender, RoutedEventArgs e)
    {
        _primary = true;
        Close();
    }

    /// <summary>
    /// Leaves _primary false, so the caller sees the same result as a plain close.
    /// </summary>
    private void OnSecondary(object sender, RoutedEventArgs e) => Close();
}
