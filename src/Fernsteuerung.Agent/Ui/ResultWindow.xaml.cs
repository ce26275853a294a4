using System;
using System.Threading.Tasks;
using System.Windows;

namespace Fernsteuerung.Agent.Ui;

// Shows the text result of an operation. The operation can run in the background while a busy
// indicator is shown, and the result can be copied.
public partial class ResultWindow : Window
{
    private ResultWindow(string title, string glyph)
    {
        InitializeComponent();

        WindowStyling.Apply(this);

        Title = title + " – Welrovan";
        Heading.Text = title;
        Glyph.Text = glyph;

        Loaded += (_, _) => WindowStyling.BringToFront(this);
    }

    // An already known result.
    internal static void ShowText(
        Window? owner, string title, string text, string glyph = "\uE946")
    {
        var window = new ResultWindow(title, glyph);
        window.Busy.Visibility = Visibility.Collapsed;
        window.Output.Text = text;

        if (owner is not null && owner.IsVisible)
            window.Owner = owner;

        window.ShowDialog();
    }

    // Runs the work off the GUI thread and shows its text once it finished.
    internal static void Run(Window? owner, string title, Func<string> work, string glyph = "\uE9D9")
    {
        var window = new ResultWindow(title, glyph);
        window.BusyText.Text = title + " läuft …";

        if (owner is not null && owner.IsVisible)
            window.Owner = owner;

        // Waiting for ContentRendered lets the busy indicator be drawn before the work starts. The
        // await resumes on the GUI thread, so the controls can be updated afterwards.
        window.ContentRendered += async (_, _) =>
        {
            string text;

            // A failure becomes the shown text instead of escaping, so the window always ends with
            // a result.
            try { text = await Task.Run(work); }
            catch (Exception exception) { text = "Fehler: " + exception.Message; }

            window.Busy.Visibility = Visibility.Collapsed;
            // Trailing line breaks and spaces from the output are dropped.
            window.Output.Text = text.TrimEnd();
        };

        window.ShowDialog();
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // Nothing is copied while the output is still empty, for example during the busy phase.
        if (Output.Text.Length > 0)
            Clipboard.SetText(Output.Text);
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
