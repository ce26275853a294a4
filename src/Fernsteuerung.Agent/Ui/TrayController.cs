/*
 * Shows the agent's status in the notification-area icon and its context menu, and turns icon
 * clicks, menu choices and instance signals into calls on IAgentControl. Events from the control
 * and from the two instance wait handles arrive off the UI thread, so each one is posted through
 * OnUi to the application's dispatcher. There UpdateState recomputes the title, the status line,
 * which items are enabled, the icon colour and the tooltip. Menu actions that call the control go
 * through Run, which turns any exception into an error dialog and refreshes the state afterwards.
 * Exit sets _exiting first, so callbacks still queued or arriving later do nothing; it then
 * unhooks the events and shuts the application down.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Native;
using Fernsteuerung.Agent.Security;
using Fernsteuerung.Agent.Setup;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Fernsteuerung.Agent.Ui;

/// <summary>
/// Das Symbol im Infobereich (siehe auch «App.IAgentControl»). Ein Linksklick
/// öffnet das Statusfenster, ein Rechtsklick das Menü. Die Arbeit erledigt,
/// was gerade läuft – Welrovan-Dienst oder Anwendung.
/// </summary>
internal sealed class TrayController : IDisposable
{
    private readonly DexApp _app;
    private readonly IAgentControl _control;
    private readonly IInstanceSignals _instance;
    /// <summary>
    /// Registrations for the Show and Quit wait handles; RestartElevated and Exit unregister them
    /// so no callback fires after shutdown has begun.
    /// </summary>
    private readonly List<RegisteredWaitHandle> _waits = [];
    private readonly TrayIcon _icon;
    private readonly System.Windows.Controls.ContextMenu _menu;
    private readonly Window _menuHost;
    /// <summary>
    /// These items are kept as fields because UpdateState rewrites their header, check mark or
    /// enabled state; the other items are built once and never touched again.
    /// </summary>
    private readonly MenuItem _title, _state, _viewOnly, _disconnect, _copyAddress;
    private readonly MenuItem _password, _certificate;

    /// <summary>
    /// Icon tints: green with sessions, amber with sessions in view-only mode, red when the agent
    /// is not reachable; with no sessions TrayIconImage.Create receives null.
    /// </summary>
    private static readonly System.Windows.Media.Color ConnectedColor = System.Windows.Media.Color.FromRgb(0x34, 0xD3, 0x99);
    private static readonly System.Windows.Media.Color ViewOnlyColor = System.Windows.Media.Color.FromRgb(0xFB, 0xBF, 0x24);
    private static readonly System.Windows.Media.Color UnavailableColor = System.Windows.Media.Color.FromRgb(0xF8, 0x71, 0x71);

    private StatusWindow? _status;
    /// <summary>
    /// The last reported availability; it stays null until the agent has been seen reachable once,
    /// so UpdateState announces only real transitions.
    /// </summary>
    private bool? _wasAvailable;
    /// <summary>
    /// Set once by Exit; OnUi and UpdateState check it so that work arriving after shutdown has
    /// begun is ignored.
    /// </summary>
    private bool _exiting;

    public TrayController(DexApp app, IAgentControl control, IInstanceSignals instance)
    {
        _app = app;
        _control = control;
        _instance = instance;

        _menu = new System.Windows.Controls.ContextMenu { MinWidth = 280 };

        _title = new MenuItem { IsEnabled = false, FontWeight = FontWeights.SemiBold };
        _state = new MenuItem { IsEnabled = false };
        var status = Item("Status öffnen", "\uE7F4", ShowStatus);
        status.FontWeight = FontWeights.SemiBold;
        _copyAddress = Item("Adresse kopieren", "\uE8C8", null);
        // The address list can change, so the submenu is rebuilt each time it opens; the empty
        // placeholder below makes WPF treat the item as a submenu header until FillAddresses
        // replaces it.
        _copyAddress.SubmenuOpened += (_, _) => FillAddresses();
        _copyAddress.Items.Add(new MenuItem()); // wird vor dem Öffnen gefüllt
        _viewOnly = Item("Nur ansehen (Eingaben sperren)", "\uE7B3", null);
        _viewOnly.IsCheckable = true;
        // IsChecked has already toggled when Click fires, so the new value is sent; UpdateState
        // later resets the tick to whatever the control reports.
        _viewOnly.Click += (_, _) => SetViewOnly(_viewOnly.IsChecked);
        _disconnect = Item("Alle Verbindungen trennen", "\uE711", DisconnectAll);
        _password = Item("Passwort ändern …", "\uE8D7", () => ChangePassword(null));
        _certificate = Item("Zertifikat speichern …", "\uE74E", () => SaveCertificate(null));

        var tools = Item("Werkzeuge", "\uE90F", null);
        tools.Items.Add(Item("Diagnose …", "\uE9D9", () => RunDiagnose(null)));
        tools.Items.Add(Item("Leistungstest …", "\uEC4A", () => RunBenchmark(null)));
        tools.Items.Add(Item("Protokolldatei öffnen", "\uE8A5", OpenLogFile));
        // Restarting the service is offered only when a service is behind the control and this
        // process is elevated.
        if (_control.IsService && Elevation.IsElevated)
            tools.Items.Add(Item("Dienst neu starten", "\uE72C", RestartService));

        _menu.Items.Add(_title);
        _menu.Items.Add(_state);
        _menu.Items.Add(new System.Windows.Controls.Separator());
        _menu.Items.Add(status);
        _menu.Items.Add(_copyAddress);
        _menu.Items.Add(new System.Windows.Controls.Separator());
        _menu.Items.Add(_viewOnly);
        _menu.Items.Add(_disconnect);
        _menu.Items.Add(new System.Windows.Controls.Separator());
        _menu.Items.Add(_password);
        _menu.Items.Add(_certificate);
        _menu.Items.Add(Item("Lizenz …", "", () => ShowLicense(null)));
        _menu.Items.Add(tools);
        // Offered only to a non-elevated process; the label depends on whether a service is behind
        // the control.
        if (!Elevation.IsElevated)
            _menu.Items.Add(Item(_control.IsService ? "Mit Adminrechten öffnen" : "Mit Adminrechten neu starten", "\uE7EF", RestartElevated));
        _menu.Items.Add(new System.Windows.Controls.Separator());
        _menu.Items.Add(Item(_control.IsService ? "Symbol ausblenden" : "Beenden", "\uE8BB", AskExit));

        _menuHost = new Window
        {
            // Ein nahezu unsichtbares Fenster: es muss «aktiv» sein, damit das
            // Menü daran verankert ist und beim Verlieren der Auswahl von selbst
            // schließt. Transparent, egal wo es liegt – damit kann es auch nicht
            // als Leerraum aussehen.
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            Width = 1,
            Height = 1,
            Left = -10000,
            Top = -10000,
            Topmost = true,
        };
        // Hiding the host again when the menu closes keeps the 1×1 topmost window from staying
        // shown off-screen.
        _menu.Closed += (_, _) => _menuHost.Hide();

        _icon = new TrayIcon();
        _icon.LeftClick += ShowStatus;
        _icon.RightClick += ShowMenu;

        _control.Changed += OnControlChanged;
        _control.Connected += OnPeerConnected;
        _control.Notice += OnNotice;

        // Im Hintergrundthread – das Menü und die Steuerung gehören dem UI-Thread.
        _waits.Add(ThreadPool.RegisterWaitForSingleObject(_instance.Show, (_, _) => OnUi(ShowStatus), null, Timeout.Infinite, false));
        // Quit fires at most once (executeOnlyOnce is true), while Show keeps firing on every
        // signal.
        _waits.Add(ThreadPool.RegisterWaitForSingleObject(_instance.Quit, (_, _) => OnUi(Exit), null, Timeout.Infinite, true));

        // Sets the first icon image; TrayIcon adds the symbol to the notification area on its
        // first Update.
        UpdateState();
    }

    private void OnControlChanged() => OnUi(UpdateState);

    private void OnPeerConnected(string peer) => OnUi(() => Notify("Fernsteuerung verbunden", $"{peer} steuert jetzt diesen PC."));

    private void OnNotice(string title, string text) => OnUi(() => Notify(title, text));

    private static MenuItem Item(string text, string glyph, Action? action)
    {
        var item = new MenuItem
        {
            Header = text,
            Icon = new System.Windows.Controls.TextBlock
            {
                Text = glyph,
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 14,
            },
        };
        // Items with a null action are submenu headers or wire up their own handler.
        if (action != null) item.Click += (_, _) => action();
        return item;
    }

    private void OnUi(System.Action action)
    {
        // Once the app is exiting, posted work is ignored instead of touching windows or a control
        // that is being torn down.
        if (_exiting) return;
        // BeginInvoke queues the action without waiting, so the thread-pool or event thread that
        // called in is never blocked by the UI.
        _app.Dispatcher.BeginInvoke(action);
    }

    private void ShowMenu()
    {
        // Refreshing first means the menu never opens with a stale state.
        UpdateState();
        _menuHost.Show();
        _menuHost.Activate();
        _menu.PlacementTarget = _menuHost;
        // MousePoint opens the menu at the cursor rather than at the off-screen host window.
        _menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        _menu.IsOpen = true;
    }

    private void FillAddresses()
    {
        // Clearing the items also removes the placeholder added in the constructor.
        _copyAddress.Items.Clear();
        foreach (var url in _control.Urls)
        {
            var item = new MenuItem { Header = url, FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas") };
            // Each foreach iteration has its own url variable, so every item copies its own
            // address.
            item.Click += (_, _) =>
            {
                System.Windows.Clipboard.SetText(url);
                Notify("Adresse kopiert", url);
            };
            _copyAddress.Items.Add(item);
        }
    }

    /// <summary>Statuszeile und Menü spiegeln den Zustand des gerade laufenden Agenten.</summary>
    public void UpdateState()
    {
        if (_exiting) return;
        var available = _control.Available;
        // Changes need both a reachable agent and CanChange; reading needs only reachability.
        var writable = available && _control.CanChange;
        var sessions = available ? _control.Sessions.Count : 0;
        var viewOnly = available && _control.ViewOnly;

        // For example, 3 sessions in view-only mode give "3 Verbindungen aktiv  ·  nur ansehen".
        var line = !available ? "Dienst nicht erreichbar"
            : sessions == 0 ? "Bereit – niemand verbunden"
            : sessions == 1 ? "1 Verbindung aktiv"
            : $"{sessions} Verbindungen aktiv";
        if (viewOnly) line += "  ·  nur ansehen";

        _title.Header = "Welrovan  ·  " + _control.HostName;
        _state.Header = line;
        _viewOnly.IsChecked = viewOnly;
        _viewOnly.IsEnabled = writable;
        // Disconnecting makes sense only with at least one session.
        _disconnect.IsEnabled = writable && sessions > 0;
        _password.IsEnabled = writable;
        // Das Zertifikat braucht nur der steuernde PC – also lesen geht immer.
        _certificate.IsEnabled = available;
        _copyAddress.IsEnabled = available && _control.Urls.Count > 0;

        _icon.Update(
            TrayIconImage.Create(available ? (sessions > 0 ? (viewOnly ? ViewOnlyColor : ConnectedColor) : null) : UnavailableColor),
            "Welrovan – " + line);

        // Dienst weg/da melden – nicht bei jedem Messen, nur beim Übergang.
        if (_control.IsService && _wasAvailable is { } was && was != available)
        {
            if (available) Notify("Welrovan-Dienst erreichbar", "Die Fernsteuerung läuft wieder.");
            else Notify("Welrovan-Dienst nicht erreichbar", "Die Fernsteuerung startet gerade neu oder wurde beendet.");
        }
        // Starting unavailable keeps _wasAvailable null, so there is no outage balloon at startup;
        // after the first reachable reading every value is stored. The sequence false, true, false
        // yields exactly one balloon, for the last change.
        if (available || _wasAvailable != null) _wasAvailable = available;

        // Only a visible status window is refreshed here; ShowStatus refreshes it when it is
        // shown.
        if (_status is { IsVisible: true }) _status.Refresh();
    }

    public void Notify(string title, string text) => _icon.ShowBalloon(title, text);

    public void ShowStatus()
    {
        // The status window is created on first use and reused for every later call.
        _status ??= new StatusWindow(_control, this);
        _status.Refresh();
        WindowStyling.BringToFront(_status);
    }

    /// <summary>Worauf Dialoge bezogen werden – sonst bleiben sie zwischen Fenstern hängen.</summary>
    private Window? VisibleStatus => _status is { IsVisible: true } ? _status : null;

    /// <summary>
    /// Menüaktionen laufen als Auftrag an den Dienst – ohne Dienst hier im eigenen Prozess.
    /// Eine Meldung darf den Rest nicht aufhalten, sonst bleibt die Anzeige stehen.
    /// </summary>
    private async void Run(Func<Task> action, Window? owner = null)
    {
        try
        {
            // Because Run is async void, it returns to its caller at the first await, and this
            // catch is the only place where exceptions from the action are handled.
            await action();
        }
        catch (Exception e)
        {
            // Without an explicit owner, the error dialog attaches to the status window if that
            // window is visible.
            Dialogs.Error(e.Message, owner: owner ?? VisibleStatus);
        }
        // This runs after success and after failure alike, so the menu and icon show the agent's
        // real state; for example, the view-only tick is reset if the change failed.
        UpdateState();
    }

    /// <summary>
    /// These helpers return at once; their outcome shows up later through UpdateState or an error
    /// dialog.
    /// </summary>
    public void SetViewOnly(bool value) => Run(() => _control.SetViewOnlyAsync(value));
    public void SetLockOnDisconnect(bool value) => Run(() => _control.SetLockOnDisconnectAsync(value));
    public void SetIdleMinutes(int minutes) => Run(() => _control.SetIdleMinutesAsync(minutes));
    public void DisconnectAll() => Run(_control.DisconnectAllAsync);

    public void ChangePassword(Window? owner)
    {
        owner ??= VisibleStatus;
        var password = PasswordWindow.Ask(owner, !_control.PasswordSet);
        // The password is asked for on the UI thread before Run; a null result means the dialog
        // was left without a password, and nothing is changed.
        if (password is null) return;
        Run(async () =>
        {
            await _control.ChangePasswordAsync(password);
            // The balloon appears only if ChangePasswordAsync completed without throwing.
            Notify("Passwort geändert", "Das neue Passwort gilt ab sofort.");
        }, owner);
    }

    public void ShowLicense(Window? owner) => LicenseWindow.Show(owner ?? VisibleStatus, _control, Notify);

    public void SaveCertificate(Window? owner)
    {
        // Both the PEM and the fingerprint come from the control; an exception from GetCaPemAsync
        // ends in Run's error dialog, while write errors are handled inside
        // CertificateExport.Save.
        owner ??= VisibleStatus;
        // Über den Agenten, also auch wenn der Dienst das Zertifikat hält – die
        // Datei bräuchte sonst Adminlesen.
        Run(async () => CertificateExport.Save(owner, await _control.GetCaPemAsync(), _control.CaFingerprint), owner);
    }

    /// <summary>
    /// The work delegate waits synchronously for DiagnoseAsync through GetResult, so
    /// ResultWindow.Run receives a plain string-returning function.
    /// </summary>
    public void RunDiagnose(Window? owner) => ResultWindow.Run(owner ?? VisibleStatus, "Diagnose", () => _control.DiagnoseAsync().GetAwaiter().GetResult(), "\uE9D9");

    public void RunBenchmark(Window? owner) => ResultWindow.Run(owner ?? VisibleStatus, "Leistungstest", () => _control.BenchmarkAsync().GetAwaiter().GetResult(), "\uEC4A");

    public void OpenLogFile()
    {
        // Das Protokoll des Dienstes ist als Standardnutzer nicht lesbar.
        var path = _control.LogFilePath;
        try
        {
            // With UseShellExecute, the shell opens the path with the program registered for its
            // file type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            // When a non-elevated process fails to open the service's log, the user gets a hint
            // with the path instead of the exception message; in every other case the message is
            // shown.
            Dialogs.Error(_control is { IsService: true } && !Elevation.IsElevated
                ? $"Das Protokoll des Dienstes ist nur mit Adminrechten lesbar ({path}). Im Statusfenster unter „Protokoll“ steht es trotzdem."
                : "Protokolldatei nicht zu öffnen: " + e.Message);
        }
    }

    /// <summary>
    /// Startet den Dienst im Hintergrund und meldet es am Symbol.
    /// </summary>
    public void StartService() => Run(async () =>
    {
        // Task.Run keeps the UI thread free while ServiceSetup.Start runs with its 20-second
        // argument; the balloon follows only if that call returns without throwing.
        await Task.Run(() => ServiceSetup.Start(TimeSpan.FromSeconds(20)));
        Notify("Dienst gestartet", "Die Fernsteuerung wird gestartet …");
    });

    private void RestartService() => Run(async () =>
    {
        // The balloon is shown before the restart is awaited, so it appears even if Restart
        // throws.
        Notify("Dienst wird neu gestartet", "Bestehende Verbindungen werden kurz getrennt und verbinden sich dann neu.");
        await Task.Run(ServiceSetup.Restart);
    });

    /// <summary>
    /// Neu mit Adminrechten – über die eingerichtete Aufgabe, sonst über die
    /// Administrator-Abfrage.
    /// </summary>
    public void RestartElevated()
    {
        // Der regulär eingerichtete Plan, sonst ein UAC-Neustart.
        var started = InstallInfo.IsRunningFromInstallation() && InstallInfo.TaskExists() && InstallInfo.StartTask();
        // If the installed task did not start a successor, the executable is launched again with
        // the runas verb, which brings up the elevation prompt.
        if (!started)
        {
            try
            {
                // The argument passed to the new process depends on IsService.
                var args = _control.IsService ? "--symbol" : "--agent";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(InstallInfo.ExePath, args) { UseShellExecute = true, Verb = "runas" });
                // This line is reached only when Process.Start returned without throwing.
                started = true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Abgelehnt – die laufende Ausführung darf dann nicht enden.
            }
        }
        if (started)
        {
            // Die Freigabe loslassen, bevor der Nachfolger sie nehmen will.
            foreach (var wait in _waits) wait.Unregister(null);
            // The list is emptied after unregistering, so Exit finds nothing left to unregister.
            _waits.Clear();
            _instance.Release();
            // Exit then shuts this process down while the successor is already starting.
            Exit();
            return;
        }
        // This is reached only when neither the task nor the prompt started a successor, and the
        // process keeps running with standard rights.
        Dialogs.Info("Ohne Bestätigung der Administrator-Abfrage läuft Welrovan mit Standardrechten weiter. Für einen erneuten Versuch bitte Welrovan über das Startmenü neu starten.", "Weiter mit Standardrechten");
    }

    private void AskExit()
    {
        var antwort = _control.IsService
            ? MessageWindow.Show(VisibleStatus, "Symbol ausblenden?",
                "Die Fernsteuerung läuft als Windows-Dienst weiter – dieser PC bleibt fernsteuerbar. Das Symbol erscheint bei der nächsten Anmeldung wieder (oder über das Startmenü).",
                DialogKind.Question, "Ausblenden", "Abbrechen")
            : MessageWindow.Show(VisibleStatus, "Welrovan beenden?",
                "Danach lässt sich dieser PC nicht mehr fernsteuern – bis Welrovan wieder gestartet wird (spätestens bei der nächsten Anmeldung).",
                DialogKind.Question, "Beenden", "Abbrechen");
        // Exit runs only when the question dialog returns true.
        if (antwort) Exit();
    }

    public void Exit()
    {
        // The guard makes Exit idempotent: the Quit signal, the menu and RestartElevated can all
        // reach it.
        if (_exiting) return;
        _exiting = true;
        foreach (var wait in _waits) wait.Unregister(null);
        // Unsubscribing stops the control from calling into this instance once shutdown has
        // started.
        _control.Changed -= OnControlChanged;
        _control.Connected -= OnPeerConnected;
        _control.Notice -= OnNotice;
        // The icon leaves the notification area at once instead of lingering until Dispose.
        _icon.Hide();
        _status?.CloseForExit();
        // Shutdown is requested last, after all hooks and windows have been released.
        _app.Shutdown();
    }

    public void Dispose()
    {
        // Dispose frees the icon's native resources and closes the menu host; this is separate
        // from Exit, which only hides the icon.
        _icon.Dispose();
        _menuHost.Close();
    }
}
