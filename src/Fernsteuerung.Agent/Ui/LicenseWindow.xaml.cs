using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Licensing;

namespace Fernsteuerung.Agent.Ui;

/// <summary>
/// Das Lizenzfenster: zeigt die Freischaltung dieses PCs und schaltet PRO frei – online mit dem Schlüssel oder ohne
/// Internet über Anfragetext und eingefügte Freischaltung – oder gibt den Arbeitsplatz wieder frei. Alles läuft über
/// <see cref="IAgentControl"/>.
/// </summary>
public partial class LicenseWindow : Window
{
    /// <summary>Das offene Lizenzfenster – es gibt immer nur eines.</summary>
    private static LicenseWindow? _open;

    private readonly IAgentControl _control;
    private readonly Action<string, string> _notify;
    private bool _canChange;
    private bool _busy;

    private LicenseWindow(IAgentControl control, Action<string, string> notify)
    {
        InitializeComponent();
        WindowStyling.Apply(this);

        _control = control;
        _notify = notify;
        Logo.Source = Images.Logo;

        _control.Changed += OnControlChanged;
        Closed += (_, _) => _control.Changed -= OnControlChanged;
        Loaded += (_, _) =>
        {
            WindowStyling.BringToFront(this);
            if (KeyBox.IsVisible && KeyBox.IsEnabled) KeyBox.Focus();
        };

        Refresh();
    }

    /// <summary>Öffnet das Lizenzfenster oder holt das schon offene nach vorn.</summary>
    internal static void Show(Window? owner, IAgentControl control, Action<string, string> notify)
    {
        if (_open is not null)
        {
            WindowStyling.BringToFront(_open);
            return;
        }

        var window = new LicenseWindow(control, notify);
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        _open = window;
        window.Closed += (_, _) => _open = null;
        window.Show();
    }

    /// <summary>Ein Lizenzfenster für die Vorschau – noch nicht angezeigt.</summary>
    internal static LicenseWindow ForPreview(IAgentControl control) => new(control, (_, _) => { });

    private void OnControlChanged() => Dispatcher.BeginInvoke(new Action(Refresh));

    private void Refresh()
    {
        var available = _control.Available;
        _canChange = available && _control.CanChange;
        var license = available ? _control.License : LicenseInfo.Unknown;

        MachineText.Text = license.Machine.Length > 0
            ? $"{_control.HostName}  ·  PC-Kennung {MachineId.Short(license.Machine)}"
            : _control.HostName;

        var editionBrush = Tone(license.Pro ? "CyanBrush" : "MutedBrush");
        EditionText.Text = license.Pro ? "PRO" : "Standard";
        EditionText.Foreground = editionBrush;
        EditionPill.BorderBrush = editionBrush;

        (StatusGlyph.Text, StatusGlyph.Foreground) = !available ? ("\uE7BA", Tone("BadBrush"))
            : license.Pro ? ("\uE73E", Tone("OkBrush"))
            : ("\uE946", Tone("MutedBrush"));
        StatusText.Text = available ? license.Status : "Keine Angaben – der Dienst ist nicht erreichbar.";

        Details.Visibility = license.Pro ? Visibility.Visible : Visibility.Collapsed;
        HolderText.Text = license.Holder.Length > 0 ? license.Holder : "–";
        KeyText.Text = license.Key;
        SeatsText.Text = license.SeatsText;
        ExpiresText.Text = license.Expires is { } expires ? $"{expires:dd.MM.yyyy}" : "unbefristet";

        ActivatePanel.Visibility = license.Pro ? Visibility.Collapsed : Visibility.Visible;
        ReleasePanel.Visibility = license.Pro ? Visibility.Visible : Visibility.Collapsed;
        TransmittedText.Text = "Beim Freischalten erfährt der Konto-Server: " + license.Transmitted;
        TransmittedText.Visibility = license.Transmitted.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        RightsHint.Text = !available ? "Der Dienst ist nicht erreichbar – die Lizenz lässt sich gerade nicht ändern."
            : !_canChange ? "Die Lizenz lässt sich nur ändern, wenn Welrovan mit Adminrechten läuft."
            : "";
        RightsHint.Visibility = _canChange ? Visibility.Collapsed : Visibility.Visible;

        UpdateButtons();
    }

    private Brush Tone(string resource) => (Brush)FindResource(resource);

    private void UpdateButtons()
    {
        var ready = _canChange && !_busy;
        var hasKey = KeyBox.Text.Trim().Length > 0;
        ActivateButton.IsEnabled = ready && hasKey;
        RequestButton.IsEnabled = ready && hasKey;
        ApplyButton.IsEnabled = ready && TokenBox.Text.Trim().Length > 0;
        ReleaseButton.IsEnabled = ready;
        KeyBox.IsEnabled = TokenBox.IsEnabled = _canChange;
    }

    private void OnInputChanged(object sender, TextChangedEventArgs e)
    {
        // Der Anfragetext gehört zum Schlüssel, aus dem er erstellt wurde.
        if (sender == KeyBox) RequestPanel.Visibility = Visibility.Collapsed;
        UpdateButtons();
    }

    /// <summary>
    /// Ein Auftrag an den Dienst, solange mit Fortschrittsanzeige. Ein Fehler wird gemeldet; das Ergebnis sagt, ob
    /// der Auftrag geklappt hat.
    /// </summary>
    private async Task<bool> RunAsync(string busyText, Func<Task> action)
    {
        _busy = true;
        BusyText.Text = busyText;
        Busy.Visibility = Visibility.Visible;
        UpdateButtons();

        Exception? error = null;
        try
        {
            await action();
        }
        catch (Exception e)
        {
            error = e;
        }

        _busy = false;
        Busy.Visibility = Visibility.Collapsed;
        Refresh();
        if (error is null) return true;
        Dialogs.Error(error.Message, owner: this);
        return false;
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        if (!await RunAsync("Freischaltung wird beim Konto-Server angefragt …", () => _control.ActivateLicenseAsync(key)))
            return;
        KeyBox.Clear();
        _notify("Welrovan PRO freigeschaltet", "PRO gilt ab sofort auf diesem PC.");
    }

    private async void OnRequest(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        var text = "";
        if (!await RunAsync("Anfragetext wird erstellt …", async () => text = await _control.LicenseRequestAsync(key)))
            return;
        RequestBox.Text = text.TrimEnd().ReplaceLineEndings();
        RequestPanel.Visibility = Visibility.Visible;
    }

    private void OnCopyRequest(object sender, RoutedEventArgs e)
    {
        if (RequestBox.Text.Length == 0) return;
        Clipboard.SetText(RequestBox.Text);
        _notify("Anfragetext kopiert", "Der Text liegt in der Zwischenablage und kann beim Anbieter eingefügt werden.");
    }

    private async void OnApply(object sender, RoutedEventArgs e)
    {
        var token = TokenBox.Text.Trim();
        if (!await RunAsync("Freischaltung wird geprüft …", () => _control.ApplyLicenseAsync(token)))
            return;
        TokenBox.Clear();
        KeyBox.Clear();
        _notify("Welrovan PRO freigeschaltet", "Die eingefügte Freischaltung gilt ab sofort.");
    }

    private async void OnRelease(object sender, RoutedEventArgs e)
    {
        if (!MessageWindow.Show(this, "Arbeitsplatz freigeben?",
                "PRO wird auf diesem PC abgeschaltet und der Arbeitsplatz im Konto freigegeben – danach lässt er sich " +
                "auf einem anderen PC freischalten.",
                DialogKind.Question, "Freigeben", "Abbrechen"))
            return;

        var note = "";
        if (!await RunAsync("Arbeitsplatz wird freigegeben …", async () => note = await _control.ReleaseLicenseAsync()))
            return;
        if (note.Length > 0)
            MessageWindow.Show(this, "Arbeitsplatz freigeben", note, DialogKind.Warning);
        else
            _notify("Arbeitsplatz freigegeben", "Dieser PC läuft wieder in der Standard-Ausgabe.");
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
