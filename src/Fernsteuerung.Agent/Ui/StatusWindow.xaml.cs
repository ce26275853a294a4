/*
 * Shows the state reported by IAgentControl and passes the user's changes back through the
 * TrayController. Refresh reads availability, sessions, license, history, addresses and settings
 * from the control and writes them into the controls. It runs again each time the window becomes
 * visible. While Refresh runs, the _updating flag makes the switch handlers ignore the change
 * events raised by setting IsChecked, so only real clicks reach the tray. The log box is filled
 * from RecentLog once, then kept current by the LogLine and LogReset events, which are marshalled
 * onto the dispatcher. Closing the window only hides it unless CloseForExit was called.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Licensing;
using Fernsteuerung.Agent.Web;

namespace Fernsteuerung.Agent.Ui;

/// <summary>
/// Der Hauptdialog: Sitzungen, Adressen, Sicherheit, Lizenz, Windows-Rechte und
/// Log. Er liest alles über <see cref="IAgentControl"/>.
/// </summary>
public partial class StatusWindow : Window
{
    private readonly IAgentControl _control;
    private readonly TrayController _tray;

    /// <summary>
    /// Aktion des Hinweisstreifens zu den Windows-Rechten; null, wenn es keine gibt.
    /// </summary>
    private Action? _rightsAction;

    /// <summary>
    /// Set only by CloseForExit; while it is false, OnClosing turns every close into Hide.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True only while Refresh writes values into the controls, so the toggle handlers do not send
    /// those programmatic changes back as new settings.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Holds the last positive idle timeout the service reported, or 15 until one arrives. It
    /// survives switching the timeout off, so switching it on again restores that value and the
    /// text always has a number to show.
    /// </summary>
    private int _idleMinutes = 15;

    internal StatusWindow(IAgentControl control, TrayController tray)
    {
        InitializeComponent();
        WindowStyling.Apply(this);

        _control = control;
        _tray = tray;
        Logo.Source = Images.Logo;

        // Loads the lines already logged; later lines arrive through the LogLine subscription
        // below.
        ReloadLog();
        _control.LogLine += OnLogLine;
        _control.LogReset += OnLogReset;
        // Because other closes are cancelled, Closed only fires after CloseForExit, and
        // unsubscribing there stops the control from calling into a dead window.
        Closed += (_, _) =>
        {
            _control.LogLine -= OnLogLine;
            _control.LogReset -= OnLogReset;
        };

        // Beim Öffnen sofort aktuell sein statt auf den nächsten Zähler warten.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) Refresh();
        };
    }

    /// <summary>Liest Dienstzustand, Sitzungen, Lizenz und Adressen.</summary>
    public void Refresh()
    {
        _updating = true;
        try
        {
            bool available = _control.Available;
            // canChange includes available, so every editing control is disabled while the service
            // is unreachable, whatever CanChange says.
            bool canChange = available && _control.CanChange;
            IReadOnlyList<SessionInfo> sessions = available ? _control.Sessions : [];

            HostText.Text = $"auf {_control.HostName}  ·  Software KVM";

            StateText.Text = !available ? "Dienst nicht erreichbar"
                : sessions.Count switch { 0 => "Bereit", 1 => "1 Verbindung", var n => $"{n} Verbindungen" };
            // Precedence is unreachable, then no sessions, then view-only, then connected. For
            // example, two sessions in view-only mode give the text "2 Verbindungen" in the warn
            // brush.
            Brush stateBrush = !available ? (Brush)FindResource("BadBrush")
                : sessions.Count == 0 ? (Brush)FindResource("MutedBrush")
                : _control.ViewOnly ? (Brush)FindResource("WarnBrush")
                    : (Brush)FindResource("OkBrush");
            StateDot.Fill = stateBrush;
            // With zero sessions, the text stays in the normal text colour while only the dot is
            // muted.
            StateText.Foreground = available && sessions.Count == 0
                ? (Brush)FindResource("TextBrush") : stateBrush;

            // When the service is unreachable, LicenseInfo.Unknown stands in, and the status line
            // below is replaced by the unreachable message.
            LicenseInfo license = available ? _control.License : LicenseInfo.Unknown;
            EditionText.Text = license.Pro ? "PRO" : "Standard";
            EditionText.Foreground = (Brush)FindResource(
                license.Pro ? "CyanBrush" : "MutedBrush");
            LicenseStatus.Text = available ? license.Status
                : "Keine Angaben – der Dienst ist nicht erreichbar.";
            // Expires is optional; the validity date is appended only when it has a value.
            LicenseDetail.Text = license.Pro
                ? $"Schlüssel {license.Key} · {license.SeatsText}" +
                  (license.Expires is { } e ? $" · gültig bis {e:dd.MM.yyyy}" : "")
                : "PRO bringt den Dateimanager, mehrere Fenster nebeneinander, " +
                  "automatisches Sperren, das Update aus dem Browser und den " +
                  "Verbindungsverlauf.";
            LicenseButtonText.Text = license.Pro ? "Lizenz verwalten …" : "PRO freischalten …";
            LicenseButton.IsEnabled = canChange;

            LockProBadge.Visibility = license.Pro ? Visibility.Collapsed : Visibility.Visible;
            HistoryProBadge.Visibility = license.Pro ? Visibility.Collapsed : Visibility.Visible;
            // History is fetched only when the service is reachable and the license is PRO;
            // otherwise the list is empty and NoHistory explains why, checking unreachable before
            // non-PRO.
            IReadOnlyList<HistoryEntry> history = available && license.Pro
                ? _control.History : [];
            History.ItemsSource = history.Select(HistoryRow).ToList();
            NoHistory.Text = !available ? "Keine Angaben – der Dienst ist nicht erreichbar."
                : !license.Pro ? "Der Verbindungsverlauf gehört zu Dexpermatos PRO."
                : "Noch kein Zugriff seit dem Start der Fernsteuerung.";
            NoHistory.Visibility = history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            Urls.ItemsSource = _control.Urls;
            Sessions.ItemsSource = sessions;
            NoSessions.Text = available ? "Niemand verbunden." : "Keine Angaben – der Dienst ist nicht erreichbar.";
            NoSessions.Visibility = sessions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DisconnectButton.IsEnabled = canChange && sessions.Count > 0;

            ViewOnlySwitch.IsChecked = available && _control.ViewOnly;
            ViewOnlySwitch.IsEnabled = canChange;
            // An idle value of 0 means the timeout is off, and 0 is also used when the service is
            // unreachable. Only a positive value updates _idleMinutes: a report of 30 turns the
            // switch on and shows 30; a later 0 turns it off but keeps 30 in the text.
            int idle = available ? _control.IdleMinutes : 0;
            if (idle > 0) _idleMinutes = idle;
            LockSwitch.IsChecked = available && license.Pro && _control.LockOnDisconnect;
            LockSwitch.IsEnabled = canChange && license.Pro;
            IdleSwitch.IsChecked = license.Pro && idle > 0;
            IdleSwitch.IsEnabled = canChange && license.Pro;
            // Uses the singular ending only when the value is exactly 1.
            IdleText.Text = $"Verbindung trennen, wenn {_idleMinutes} Minute{(_idleMinutes == 1 ? "" : "n")} lang keine " +
                            "Eingabe kam. Im Modus „Nur ansehen“ bleibt sie bestehen.";
            Fingerprint.Text = FormatFingerprint(_control.CaFingerprint);
            CertificateButton.IsEnabled = available;
            PasswordButton.IsEnabled = canChange;

            ShowRights(available, canChange);
        }
        finally
        {
            // Runs in finally so a throwing FindResource cannot leave the handlers muted.
            _updating = false;
        }
    }

    /// <summary>
    /// Ehrlich sagen, was gerade geht: als Dienst steuert Dexpermatos auch den
    /// Sperrbildschirm, die Anmeldung und UAC-Abfragen.
    /// </summary>
    private void ShowRights(bool available, bool canChange)
    {
        // Chooses one of four states: service reachable, service unreachable, elevated without
        // service, or standard rights. _rightsAction is reset on every call so a button from an
        // earlier state cannot run a stale action.
        string glyph, title, text, tone;
        string? action = null;
        _rightsAction = null;
        void OfferElevation() => _rightsAction = _tray.RestartElevated;

        if (_control.IsService && available)
        {
            (glyph, tone) = ("\uEA18", "OkBrush");
            (title, text) = ("Läuft als Windows-Dienst",
                "Auch Sperrbildschirm, Anmeldung, UAC-Abfragen und Strg+Alt+Entf lassen " +
                "sich fernsteuern – schon vor der Anmeldung.");
            // The service is running but this window may not change settings. Elevation is offered
            // only if this process is not already elevated.
            if (!canChange)
            {
                text += " Einstellungen ändern geht nur, wenn dieses Fenster mit Adminrechten läuft.";
                if (!Native.Elevation.IsElevated)
                {
                    OfferElevation();
                    action = "Mit Adminrechten öffnen";
                }
            }
        }
        else if (_control.IsService)
        {
            (glyph, tone) = ("\uE7BA", "BadBrush");
            (title, text) = ("Dienst nicht erreichbar",
                "Der Windows-Dienst „Dexpermatos“ läuft nicht oder startet gerade neu. " +
                "Ohne ihn lässt sich dieser PC nicht fernsteuern.");
            // Starting the service is offered only to an elevated process; otherwise the window
            // first offers to reopen with admin rights.
            if (Native.Elevation.IsElevated)
            {
                _rightsAction = _tray.StartService;
                action = "Dienst starten";
            }
            else
            {
                OfferElevation();
                action = "Mit Adminrechten öffnen";
            }
        }
        else if (Native.Elevation.IsElevated)
        {
            (glyph, tone) = ("\uEA18", "OkBrush");
            (title, text) = ("Läuft mit Administratorrechten",
                "Alle Fenster lassen sich fernsteuern – auch Task-Manager und " +
                "Installationen. Sperrbildschirm und UAC-Abfragen gehen nur, wenn " +
                "Dexpermatos als Windows-Dienst installiert ist (Setup erneut ausführen).");
        }
        else
        {
            (glyph, tone) = ("\uE7BA", "WarnBrush");
            (title, text) = ("Läuft mit Standardrechten",
                "Fenster mit Adminrechten (Task-Manager, Installationen) nehmen keine " +
                "Eingaben an.");
            OfferElevation();
            action = "Mit Adminrechten neu starten";
        }

        RightsGlyph.Text = glyph;
        RightsGlyph.Foreground = (Brush)FindResource(tone);
        RightsTitle.Text = title;
        RightsText.Text = text;
        // A null action leaves the button empty and collapsed.
        RightsButton.Content = action ?? "";
        RightsButton.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private HistoryRowItem HistoryRow(HistoryEntry entry)
    {
        // Only the kinds "locked" and "failed" get special markers and texts; any other kind is
        // treated as a finished connection and shows its duration.
        Brush marker = (Brush)FindResource(entry.Kind switch
        {
            "locked" => "BadBrush",
            "failed" => "WarnBrush",
            _ => "DimBrush",
        });
        string when = entry.Kind switch
        {
            "locked" => $"{entry.When:HH:mm} · falsches Passwort, danach gesperrt",
            "failed" => $"{entry.When:HH:mm} · falsches Passwort",
            _ => $"{entry.When:HH:mm} · {Duration(entry.Seconds)}",
        };
        return new HistoryRowItem(entry.Peer, entry.Address, marker, when);
    }

    /// <summary>
    /// Integer division truncates: 45 gives "45 s", 125 gives "2 min", and 3725 gives "1:02 h" with
    /// minutes padded to two digits.
    /// </summary>
    private static string Duration(int seconds) => seconds switch
    {
        < 60 => $"{seconds} s verbunden",
        < 3600 => $"{seconds / 60} min verbunden",
        _ => $"{seconds / 3600}:{seconds / 60 % 60:00} h verbunden",
    };

    /// <summary>
    /// Ein langer Fingerabdruck wird nach 16 Blöcken auf eine zweite Zeile umbrochen.
    /// </summary>
    internal static string FormatFingerprint(string fingerprint)
    {
        // Splits on colons. With 32 blocks, the first 16 stay on line one ending in a colon and
        // the rest go on line two. Sixteen or fewer blocks, including an empty string, are
        // returned unchanged.
        string[] blocks = fingerprint.Split(':');
        return blocks.Length > 16
            ? string.Join(":", blocks.Take(16)) + ":" + Environment.NewLine +
              string.Join(":", blocks.Skip(16))
            : fingerprint;
    }

    internal void CloseForExit()
    {
        // The flag must be set before Close so that OnClosing lets this close through.
        _allowClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancels the close and hides instead; base still runs with Cancel already set.
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private void ReloadLog()
    {
        LogBox.Text = string.Join(Environment.NewLine, _control.RecentLog());
        LogBox.ScrollToEnd();
    }

    // Das Fenster wird nur versteckt – das Log wächst also im Hintergrund weiter.
    // Wird es zu lang, liest es sich neu aus den letzten Zeilen.
    private void OnLogReset() =>
        Dispatcher.BeginInvoke(new Action(ReloadLog));

    private void OnLogLine(string line) => Dispatcher.BeginInvoke(new Action(() =>
    {
        // Events can come from another thread, hence BeginInvoke. Past 200,000 characters the box
        // is rebuilt from RecentLog instead of appending, which keeps the hidden window's text
        // bounded. A separator is added only when text exists, so there is no leading blank line.
        if (LogBox.Text.Length > 200_000) LogBox.Text = string.Join(Environment.NewLine, _control.RecentLog());
        else LogBox.AppendText((LogBox.Text.Length > 0 ? Environment.NewLine : "") + line);
        LogBox.ScrollToEnd();
    }));

    private void OnCopyUrl(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the URL; buttons without a string Tag do nothing.
        if (sender is Button b && b.Tag is string url)
        {
            Clipboard.SetText(url);
            _tray.Notify("Adresse kopiert", url);
        }
    }

    private void OnDisconnect(object sender, RoutedEventArgs e) => _tray.DisconnectAll();

    private void OnViewOnlyChanged(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        // IsChecked == true treats the indeterminate null state as off.
        _tray.SetViewOnly(ViewOnlySwitch.IsChecked == true);
    }

    private void OnLockChanged(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        _tray.SetLockOnDisconnect(LockSwitch.IsChecked == true);
    }

    private void OnIdleChanged(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        // Switching on sends the remembered minutes; switching off sends 0, the value that
        // disables the timeout.
        _tray.SetIdleMinutes(IdleSwitch.IsChecked == true ? _idleMinutes : 0);
    }

    private void OnLicense(object sender, RoutedEventArgs e) => _tray.ShowLicense(this);
    private void OnSaveCertificate(object sender, RoutedEventArgs e) => _tray.SaveCertificate(this);
    private void OnChangePassword(object sender, RoutedEventArgs e) => _tray.ChangePassword(this);

    /// <summary>
    /// Runs whatever action the last ShowRights call chose; does nothing when none was offered.
    /// </summary>
    private void OnRightsAction(object sender, RoutedEventArgs e) => _rightsAction?.Invoke();

    private void OnDiagnose(object sender, RoutedEventArgs e) => _tray.RunDiagnose(this);
    private void OnBenchmark(object sender, RoutedEventArgs e) => _tray.RunBenchmark(this);
    private void OnOpenLog(object sender, RoutedEventArgs e) => _tray.OpenLogFile();
    /// <summary>
    /// The close button only hides the window, the same as the window's own close.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e) => Hide();
}

/// <summary>Eine Zeile des Verlaufs.</summary>
public sealed record HistoryRowItem(string Peer, string Address, Brush Marker, string When);
