using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Security;
using Fernsteuerung.Agent.Ui;
using Microsoft.Win32;

namespace Fernsteuerung.Agent.Setup;

/// <summary>
/// Der Installationsassistent: Willkommen, Optionen, Passwort, Fortschritt und Abschluss mit Adressen und Zertifikat.
/// Die Installation selbst macht <see cref="Installer"/> im Hintergrund; jeder Schritt erscheint als Zeile.
/// </summary>
public partial class SetupWindow : Window
{
    private static readonly string[] PageNames = ["Willkommen", "Optionen", "Passwort", "Installation", "Fertig"];

    private readonly ObservableCollection<InstallStepItem> _rows = [];
    private int _page;
    private bool _hasPassword;
    private bool _installing;
    private bool _forceClose;
    private bool _service;
    private InstallResult? _result;
    private int _exitCode = 1;

    internal SetupWindow(string[] args)
    {
        InitializeComponent();
        WindowStyling.Apply(this);
        Icon = Images.AppIcon;
        Logo.Source = Images.Logo;
        Rows.ItemsSource = _rows;

        var defaults = new InstallOptions { InstallDir = InstallInfo.InstallDir };
        var installed = InstallInfo.IsInstalled();
        var service = installed ? ServiceSetup.IsInstalled() : defaults.Service;
        VersionText.Text = "Version " + InstallInfo.Version;
        if (installed)
        {
            InstalledNote.Visibility = Visibility.Visible;
            InstalledText.Text = $"Welrovan ist auf diesem PC schon installiert ({InstallInfo.InstalledExePath}). " +
                                 "Der Assistent erneuert die Installation; Einstellungen und Zertifikat bleiben erhalten.";
        }

        InstallDirBox.Text = defaults.InstallDir;
        PortBox.Text = (CommandLineOptions.Parse(args).Port ?? ExistingConfig(service)?.Port ?? defaults.Port).ToString();
        ServiceBox.IsChecked = service;
        SasBox.IsChecked = defaults.AllowSecureAttention;
        SasBox.IsEnabled = service;
        FirewallBox.IsChecked = defaults.Firewall;
        NetworksBox.IsChecked = defaults.MakeNetworksPrivate;
        StartMenuBox.IsChecked = defaults.StartMenu;
        AutostartBox.IsChecked = installed ? InstallInfo.TaskExists() : defaults.Autostart;

        ShowPage(0);
        Loaded += (_, _) => WindowStyling.BringToFront(this);
    }

    /// <summary>
    /// Der Assistent als eigener Programmlauf (ohne Optionen vor der Installation oder mit <c>--setup</c>). Holt sich
    /// Administratorrechte und gibt 0 zurück, wenn Welrovan eingerichtet wurde.
    /// </summary>
    internal static int Run(DexApp app, string[] args)
    {
        var restart = args.Contains("--setup", StringComparer.OrdinalIgnoreCase) ? args : ["--setup", .. args];
        if (Installer.RestartElevated(restart) is { } code)
            return code;
        var window = new SetupWindow(args);
        window.Closed += (_, _) => app.Shutdown();
        app.Run(window);
        return window._exitCode;
    }

    /// <summary>Zeigt eine Seite (0..4) mit Beispielinhalt – für die Bildschirmfotos.</summary>
    internal void PreviewPage(int page, CertificateManager.TlsInfo tls)
    {
        switch (page)
        {
            case 2:
                ShowPage(2);
                First.Password = Second.Password = "Vorschau-Passwort-123";
                return;
            case 3:
                Report("Laufendes Welrovan beenden", StepState.Done, "Kein Programm lief mehr.");
                Report("Programm kopieren", StepState.Done, @"C:\Program Files\Welrovan\Welrovan.exe");
                Report("Einstellungen und Zertifikat", StepState.Done, @"C:\ProgramData\Welrovan");
                Report("Installationsordner eintragen", StepState.Done, @"HKLM\" + InstallInfo.RegistryKey);
                Report("Firewall-Freigabe", StepState.Running, "");
                break;
            case 4:
                ShowDone(new InstallResult(true, 0, @"C:\Program Files\Welrovan\Welrovan.exe", tls), service: true,
                    ["https://BUERO-PC:47443", "https://192.168.1.20:47443"]);
                return;
        }
        ShowPage(page);
    }

    /// <summary>Schließt ohne Nachfrage.</summary>
    internal void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    private void ShowPage(int page)
    {
        _page = page;
        for (var i = 0; i < Pages.Children.Count; i++)
            Pages.Children[i].Visibility = i == page ? Visibility.Visible : Visibility.Collapsed;
        Steps.ItemsSource = PageNames
            .Select((name, i) => new StepItem(i + 1, name, i < page ? "Done" : i == page ? "Current" : "Open"))
            .ToList();

        BackButton.Visibility = page is 1 or 2 ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = page == 4 ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.IsEnabled = NextButton.IsEnabled = page != 3;
        NextButton.Content = page switch { 2 => "Installieren", 4 => "Fertig", _ => "Weiter" };
        if (page == 2)
        {
            PasswordIntro.Text = "Mit diesem Passwort meldest du dich später im Browser an, um diesen PC fernzusteuern." +
                                 (_hasPassword ? " Leer lassen, um das bisherige Passwort zu behalten." : "");
            OnPasswordChanged(this, new RoutedEventArgs());
        }
    }

    private void OnNext(object sender, RoutedEventArgs e)
    {
        switch (_page)
        {
            case 0:
                ShowPage(1);
                break;
            case 1:
                if (ReadOptions(null) is not { } options)
                    return;
                _hasPassword = ExistingConfig(options.Service)?.PasswordHash is not null;
                ShowPage(2);
                First.Focus();
                break;
            case 2:
                _ = InstallAsync();
                break;
            case 4:
                Finish();
                break;
        }
    }

    private void OnBack(object sender, RoutedEventArgs e) => ShowPage(_page - 1);

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnServiceChanged(object sender, RoutedEventArgs e) => SasBox.IsEnabled = ServiceBox.IsChecked == true;

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Installationsordner wählen", InitialDirectory = InstallDirBox.Text };
        if (dialog.ShowDialog(this) == true)
            InstallDirBox.Text = dialog.FolderName;
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        var keep = _hasPassword && First.Password.Length == 0 && Second.Password.Length == 0;
        var (allowed, hint, level) = keep
            ? (true, "Das bisherige Passwort bleibt.", PasswordRules.Level.Neutral)
            : PasswordRules.Check(First.Password, Second.Password);
        PasswordRules.Show(this, HintGlyph, Hint, hint, level);
        if (_page == 2)
            NextButton.IsEnabled = allowed;
    }

    /// <summary>Die Eingaben der Optionsseite; null (mit Hinweis), wenn Ordner oder Port nicht passen.</summary>
    private InstallOptions? ReadOptions(string? password)
    {
        var dir = InstallDirBox.Text.Trim();
        string? problem = null;
        OptionsHint.Text = "";
        if (!Path.IsPathFullyQualified(dir))
            problem = "Bitte einen vollständigen Ordnerpfad angeben, z. B. C:\\Program Files\\Welrovan.";
        else if (!int.TryParse(PortBox.Text.Trim(), out var port) || port is < 1 or > 65535)
            problem = "Der Port muss eine Zahl zwischen 1 und 65535 sein.";
        else
            return new InstallOptions
            {
                InstallDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)),
                Port = port,
                Service = ServiceBox.IsChecked == true,
                AllowSecureAttention = SasBox.IsChecked == true,
                Firewall = FirewallBox.IsChecked == true,
                MakeNetworksPrivate = NetworksBox.IsChecked == true,
                StartMenu = StartMenuBox.IsChecked == true,
                Autostart = AutostartBox.IsChecked == true,
                NewPassword = password,
            };
        OptionsHint.Text = problem;
        return null;
    }

    private async Task InstallAsync()
    {
        var options = ReadOptions(First.Password.Length > 0 ? First.Password : null)!;
        _rows.Clear();
        ShowPage(3);
        _installing = true;
        InstallResult result;
        try
        {
            result = await Task.Run(() => Installer.Run(options,
                (name, state, detail) => Dispatcher.InvokeAsync(() => Report(name, state, detail))));
        }
        catch (Exception ex)
        {
            Log.Error("Einrichtung abgebrochen: " + ex.Message);
            Report("Einrichtung", StepState.Failed, ex.Message);
            result = new InstallResult(false, 1, Path.Combine(options.InstallDir, "Welrovan.exe"), null);
        }
        finally
        {
            _installing = false;
        }
        ShowDone(result, options.Service, Addresses(options.Port));
    }

    private void Report(string name, StepState state, string detail)
    {
        var row = _rows.FirstOrDefault(r => r.Name == name);
        if (row is null)
            _rows.Add(row = new InstallStepItem(name));
        row.State = state.ToString();
        row.Detail = detail;
    }

    private void ShowDone(InstallResult result, bool service, IReadOnlyList<string> urls)
    {
        _result = result;
        _service = service;
        _exitCode = result.Success ? 0 : 1;
        var failed = _rows.Where(r => r.State == nameof(StepState.Failed)).Select(r => $"• {r.Name}: {r.Detail}").ToList();

        var (glyph, brush, heading) = !result.Success ? ("\uEA39", "BadBrush", "Die Einrichtung ist fehlgeschlagen")
            : result.Warnings > 0 ? ("\uE7BA", "WarnBrush", "Eingerichtet – mit Warnungen")
            : ("\uE73E", "OkBrush", "Welrovan ist eingerichtet");
        DoneGlyph.Text = glyph;
        DoneGlyph.Foreground = (Brush)FindResource(brush);
        DoneHeading.Text = heading;
        DoneText.Text = (result.Success
                            ? "Auf dem steuernden Gerät im Browser eine dieser Adressen öffnen und mit dem Passwort anmelden."
                            : "Welrovan wurde nicht eingerichtet.")
                        + (failed.Count > 0 ? "\n\nNicht geklappt:\n" + string.Join("\n", failed) : "");
        DoneDetails.Visibility = result.Success ? Visibility.Visible : Visibility.Collapsed;
        Urls.ItemsSource = urls;
        Fingerprint.Text = result.Tls?.CaFingerprint ?? "";
        ShowPage(4);
    }

    private static IReadOnlyList<string> Addresses(int port) =>
        [$"https://{Dns.GetHostName()}:{port}", .. CertificateManager.LocalIPv4Addresses().Select(ip => $"https://{ip}:{port}")];

    /// <summary>Startet auf Wunsch das installierte Programm: mit Dienst nur das Symbol, sonst die Fernsteuerung.</summary>
    private void Finish()
    {
        if (_result is { Success: true } result && StartBox.IsChecked == true)
        {
            try
            {
                Process.Start(new ProcessStartInfo(result.ExePath,
                    _service ? CommandLineOptions.TrayArgument : "--nach-installation")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(result.ExePath)!,
                })?.Dispose();
            }
            catch (Exception ex)
            {
                Dialogs.Error("Welrovan ließ sich nicht starten: " + ex.Message, owner: this);
            }
        }
        ForceClose();
    }

    private void OnCopyUrl(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string url })
            Clipboard.SetText(url);
    }

    private void OnSaveCertificate(object sender, RoutedEventArgs e)
    {
        if (_result?.Tls is { } tls)
            CertificateExport.Save(this, tls);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_forceClose || _page == 4)
            return;
        e.Cancel = _installing || !MessageWindow.Show(this, "Einrichtung abbrechen?",
            "Welrovan wird dann nicht eingerichtet.", DialogKind.Question, "Abbrechen", "Weiter einrichten");
    }

    /// <summary>Die vorhandenen Einstellungen im Datenordner der gewählten Betriebsart (mit Dienst notfalls die des
    /// Benutzers, die die Installation übernimmt); null, wenn es keine gibt.</summary>
    private static AgentConfig? ExistingConfig(bool service)
    {
        var dirs = service ? new[] { ConfigStore.MachineDataDir, ConfigStore.UserDataDir } : [ConfigStore.UserDataDir];
        var dir = dirs.FirstOrDefault(d => File.Exists(Path.Combine(d, "config.json")));
        try
        {
            return dir is null ? null : new ConfigStore(dir).Load();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
