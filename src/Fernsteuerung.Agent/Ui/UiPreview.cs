/*
 * Renders the agent's windows and tray icons into PNG files in a given directory, for preview
 * purposes. Render seeds a config store under "daten" in that directory, then shows each window
 * far off-screen. It lets the dispatcher run for a while, captures the window content, and closes
 * it. Status and license windows are fed by a stub control that returns fixed sample data, in
 * available or unavailable and standard or PRO variants. One single-instance handle is shared by
 * every tray controller and released only after the last of them.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Licensing;
using Fernsteuerung.Agent.Security;
using Fernsteuerung.Agent.Setup;
using Fernsteuerung.Agent.Web;

namespace Fernsteuerung.Agent.Ui;

/// <summary>
/// Rendert alle Fenster in PNG-Dateien.
/// </summary>
internal static class UiPreview
{
    /// <summary>
    /// Returns 0 once every file has been written. A failure in any step propagates as an
    /// exception, and the files written so far remain.
    /// </summary>
    public static int Render(DexApp app, string dir)
    {
        Directory.CreateDirectory(dir);

        var store = new ConfigStore(Path.Combine(dir, "daten"));
        var config = store.Load();
        // A preview password is only set when the store has none, so a rerun into the same
        // directory keeps the existing one.
        if (config.PasswordHash is null)
        {
            Security.PasswordHasher.SetPassword(config, "Vorschau-Passwort-123");
            store.Save(config);
        }
        var tls = CertificateManager.LoadOrCreate(store.DataDir, regenerate: false);

        var splash = new SplashWindow("Fernsteuerung wird gestartet …")
        {
            Left = -6000, Top = -6000, WindowStartupLocation = WindowStartupLocation.Manual,
        };
        splash.Show();
        splash.Opacity = 1; // Die Einblendanimation ist hier noch nicht gelaufen
        splash.Report(0.6);
        Pump(600);
        Save(splash, Path.Combine(dir, "splash.png"));
        splash.Close();

        // Pages 0 to 4 are written as setup-1.png to setup-5.png. Each page gets a fresh wizard
        // window.
        for (var page = 0; page < 5; page++)
        {
            var wizard = new SetupWindow([]) { Left = -6000, Top = -6000, WindowStartupLocation = WindowStartupLocation.Manual };
            wizard.Show();
            wizard.PreviewPage(page, tls);
            Pump(400);
            Save(wizard, Path.Combine(dir, $"setup-{page + 1}.png"));
            wizard.ForceClose();
        }

        // These sample log entries are written before the host and the first status window are
        // created.
        Log.Info("Welrovan 1.1.0 gestartet – Rechner BUERO-PC.");
        Log.Ok("Bereit – lausche auf Port 47443.");
        Log.Ok("Anmeldung erfolgreich: 192.168.68.87");
        Log.Ok("Fernsteuerung verbunden: 192.168.68.87");
        Log.Info("Bildaufnahme über die Grafikkarte (DXGI).");

        var host = new AgentHost(store, config, CommandLineOptions.Parse([]), serviceMode: false);

        // The acquired instance is passed to every TrayController below and disposed only after
        // the last tray is gone.
        var instance = SingleInstance.TryAcquire(store.DataDir, out _, forService: false);

        // The local control is disposed when Render returns, after all status previews.
        using var control = new LocalAgentControl(host);
        var tray = new TrayController(app, control, instance);
        RenderStatus(control, tray, Path.Combine(dir, "status.png"));
        tray.Dispose();
        // Renders the license window twice, with a standard and a PRO stub, to lizenz.png and
        // lizenz-pro.png.
        foreach (var (name, pro) in new[] { ("lizenz", false), ("lizenz-pro", true) })
        {
            var licenseWindow = LicenseWindow.ForPreview(
                new PreviewServiceControl(host, available: true, pro: pro));
            licenseWindow.Left = -6000;
            licenseWindow.Top = -6000;
            licenseWindow.WindowStartupLocation = WindowStartupLocation.Manual;
            licenseWindow.Show();
            Pump(400);
            Save(licenseWindow, Path.Combine(dir, name + ".png"));
            licenseWindow.Close();
        }

        // Three more status previews use the service stub: standard, PRO, and PRO with the service
        // unavailable. Each tray is disposed before the next one is created.
        var serviceControl = new PreviewServiceControl(host, available: true, pro: false);
        tray = new TrayController(app, serviceControl, instance);
        RenderStatus(serviceControl, tray, Path.Combine(dir, "status-standard.png"));
        tray.Dispose();
        var proControl = new PreviewServiceControl(host, available: true, pro: true);
        tray = new TrayController(app, proControl, instance);
        RenderStatus(proControl, tray, Path.Combine(dir, "status-dienst.png"));
        tray.Dispose();
        var broken = new PreviewServiceControl(host, available: false, pro: true);
        tray = new TrayController(app, broken, instance);
        RenderStatus(broken, tray, Path.Combine(dir, "status-dienst-weg.png"));
        tray.Dispose();
        instance.Dispose();

        // Die Monitor-Zustände im Tray: ruhig, verbunden (grün), nur ansehen (gelb) und Dienst weg (rot).
        foreach (var (name, dot) in new (string, System.Windows.Media.Color?)[]
        {
            ("normal", null),
            ("verbunden", System.Windows.Media.Color.FromRgb(0x34, 0xD3, 0x99)),
            ("nur-ansehen", System.Windows.Media.Color.FromRgb(0xFB, 0xBF, 0x24)),
            ("dienst-weg", System.Windows.Media.Color.FromRgb(0xF8, 0x71, 0x71)),
        })
        {
            using var icon = TrayIconImage.Create(dot);
            // Ganze Stufen, damit die Pixel des Symbols nicht durcheinanderrechnen.
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // An 8x scale turns a 16-px icon into a 128x128 image.
            var zoomed = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(8, 8));
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(zoomed));
            // Writes tray-normal.png, tray-verbunden.png, tray-nur-ansehen.png and
            // tray-dienst-weg.png. The icon handle is destroyed at the end of each pass.
            using var file = File.Create(Path.Combine(dir, $"tray-{name}.png"));
            encoder.Save(file);
        }
        return 0;
    }

    /// <summary>
    /// Refresh is called after Show so the window shows the control's data before the dispatcher
    /// runs and the window is captured.
    /// </summary>
    private static void RenderStatus(IAgentControl control, TrayController tray, string path)
    {
        var window = new StatusWindow(control, tray)
        {
            Left = -6000, Top = -6000, WindowStartupLocation = WindowStartupLocation.Manual,
        };
        window.Show();
        window.Refresh();
        Pump(400);
        Save(window, path);
        window.CloseForExit();
    }

    /// <summary>Ereignisse für die angegebene Zeit zustellen.</summary>
    private static void Pump(int milliseconds)
    {
        // Runs a nested dispatcher loop so layout, rendering and queued work proceed. The timer
        // stops itself on its first tick and ends the frame, so each call blocks for roughly the
        // given time.
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    private static void Save(Window window, string path)
    {
        // The window's DPI sets both the pixel size and the dpi of the bitmap. For example,
        // content 400 units wide at a scale of 1.5 gives 600 pixels.
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
        var content = (FrameworkElement)window.Content;
        // The content's margin is added to its actual size, so the capture covers the whole area
        // from the origin.
        var width = content.ActualWidth + content.Margin.Left + content.Margin.Right;
        var height = content.ActualHeight + content.Margin.Top + content.Margin.Bottom;

        var target = new RenderTargetBitmap(
            (int)Math.Ceiling(width * dpi.DpiScaleX),
            (int)Math.Ceiling(height * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        var bounds = new Rect(0, 0, width, height);
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The background is drawn first, because only the window's content is captured and it
            // may be transparent.
            if (window.Background is { } background)
                dc.DrawRectangle(background, null, bounds);
            // An absolute viewbox of the same bounds, with no stretch and top-left alignment,
            // draws the content unscaled at its origin.
            dc.DrawRectangle(
                new System.Windows.Media.VisualBrush(content)
                {
                    Stretch = System.Windows.Media.Stretch.None,
                    AlignmentX = System.Windows.Media.AlignmentX.Left,
                    AlignmentY = System.Windows.Media.AlignmentY.Top,
                    ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
                    Viewbox = bounds,
                }, null, bounds);
        }
        target.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using (var file = File.Create(path))
            encoder.Save(file);
    }

    /// <summary>
    /// Stands in for the service connection with fixed sample values. Available = false empties
    /// URLs, sessions, history and the CA fingerprint. Pro selects which of two license records is
    /// returned.
    /// </summary>
    private sealed class PreviewServiceControl : IAgentControl
    {
        private readonly AgentHost _host;
        private readonly bool _available;
        private readonly bool _pro;
        public PreviewServiceControl(AgentHost host, bool available, bool pro = true)
        { _host = host; _available = available; _pro = pro; }
        public bool IsService => true;
        public bool Available => _available;
        public string HostName => "BUERO-PC";
        public IReadOnlyList<string> Urls => _available
            ? ["https://BUERO-PC:47443", "https://192.168.1.20:47443"] : [];
        /// <summary>
        /// Reads the fingerprint from the host's TLS data only when available is set.
        /// </summary>
        public string CaFingerprint => _available ? _host.Tls.CaFingerprint : "";
        public int RightsLevel => 0x4000;
        public bool CanChange => false;
        public bool ViewOnly => false;
        public bool LockOnDisconnect => true;
        public int IdleMinutes => 15;
        public bool PasswordSet => true;
        private const string Transmitted = "Lizenzschlüssel, PC-Kennung 0F3A-9C21-D4E5-B678 und der Rechnername BUERO-PC.";
        public LicenseInfo License => _pro
            ? new LicenseInfo(
                Pro: true, Edition: "PRO", Holder: "Muster GmbH",
                Key: "DEXP-7K2M9-•••••-•••••-4XQ1T", Seats: 5,
                Site: false, Expires: null,
                Status: "Freigeschaltet für Muster GmbH (5 Arbeitsplätze).",
                Machine: "0f3a9c21d4e5b6780a1b2c3d4e5f6071", Transmitted: Transmitted)
            : new LicenseInfo(
                Pro: false, Edition: "Standard", Holder: "", Key: "",
                Seats: 0, Site: false, Expires: null,
                Status: "PRO ist auf diesem PC nicht freigeschaltet.",
                Machine: "0f3a9c21d4e5b6780a1b2c3d4e5f6071", Transmitted: Transmitted);

        /// <summary>
        /// Times are relative to DateTime.Now, so the displayed ages (12 minutes, 40 minutes, 2
        /// hours) stay the same whenever the previews are rendered.
        /// </summary>
        public IReadOnlyList<SessionInfo> Sessions => _available
            ? [new SessionInfo("LAPTOP", DateTime.Now.AddMinutes(-12), Address: "192.168.1.35")]
            : [];
        public IReadOnlyList<HistoryEntry> History => _available
            ?
            [
                new HistoryEntry("LAPTOP", "192.168.1.35", DateTime.Now.AddMinutes(-40), 1320, ""),
                new HistoryEntry("192.168.1.77", "192.168.1.77", DateTime.Now.AddMinutes(-55), 0,
                    "failed"),
                new HistoryEntry("TABLET", "192.168.1.42", DateTime.Now.AddHours(-2), 95, ""),
            ]
            : [];
        public string LogFilePath => "";
        public string[] RecentLog() =>
        [
            "[09:14:02] Welrovan 1.2.0 gestartet – Rechner BUERO-PC.",
            "[09:14:02] Läuft als Windows-Dienst – auch Sperrbildschirm, Anmeldung, UAC-Abfragen und Strg+Alt+Entf sind fernsteuerbar.",
            "[09:20:41] Fernsteuerung verbunden: 192.168.1.35",
            "[09:21:05] Desktop gewechselt: sicherer Desktop (Sperr-/Anmeldebildschirm, Strg+Alt+Entf oder UAC-Abfrage).",
        ];

        /// <summary>
        /// The add and remove accessors are empty, so subscribers are accepted but never called.
        /// </summary>
        public event Action? Changed { add { } remove { } }
        public event Action<string>? Connected { add { } remove { } }
        public event Action<string, string>? Notice { add { } remove { } }
        public event Action<string>? LogLine { add { } remove { } }
        public event Action? LogReset { add { } remove { } }

        /// <summary>
        /// Every action completes immediately and changes nothing. String results are empty.
        /// </summary>
        public Task SetViewOnlyAsync(bool value) => Task.CompletedTask;
        public Task SetLockOnDisconnectAsync(bool value) => Task.CompletedTask;
        public Task SetIdleMinutesAsync(int minutes) => Task.CompletedTask;
        public Task ActivateLicenseAsync(string key) => Task.CompletedTask;
        public Task ApplyLicenseAsync(string token) => Task.CompletedTask;
        public Task<string> ReleaseLicenseAsync() => Task.FromResult("");
        public Task<string> LicenseRequestAsync(string key) => Task.FromResult("");
        public Task DisconnectAllAsync() => Task.CompletedTask;
        public Task ChangePasswordAsync(string password) => Task.CompletedTask;
        public Task<string> GetCaPemAsync() => Task.FromResult("");
        public Task<string> DiagnoseAsync() => Task.FromResult("");
        public Task<string> BenchmarkAsync() => Task.FromResult("");
    }
}
