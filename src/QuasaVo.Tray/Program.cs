/*
 * Entry point of the tray app, which checks command-line flags before anything else: --pick-folder
 * and --resolve-path run a helper mode and exit with its code, and --open-dashboard starts or
 * waits for the dashboard and opens it. Without those flags, a global named mutex allows one tray
 * instance, and a second launch only opens the dashboard in the browser. The surviving instance
 * runs a message loop around TrayApplicationContext, whose menu opens dashboard pages and, on
 * exit, stops the background service.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace QuasaVo.Tray;

internal static class Program
{
    internal const string DashboardUrl = "http://localhost:5000";

    [STAThread]
    private static void Main(string[] args)
    {
        // Flags are matched anywhere in args and in any case; when several are given, the first
        // check here wins, because Environment.Exit ends the process.
        if (args.Any(a => string.Equals(a, "--pick-folder", StringComparison.OrdinalIgnoreCase)))
        {
            Environment.Exit(FolderPickerMode.Run(args));
        }

        if (args.Any(a => string.Equals(a, "--resolve-path", StringComparison.OrdinalIgnoreCase)))
        {
            Environment.Exit(ResolvePathMode.Run(args));
        }

        if (args.Any(a => string.Equals(a, "--open-dashboard", StringComparison.OrdinalIgnoreCase)))
        {
            QuasaVoLaunchHelper.EnsureRunningAndOpenDashboard();
            return;
        }

        // The using keeps the mutex alive for all of Main, so the name stays owned until the
        // message loop ends; created is false when any process already holds the name.
        using var _ = new Mutex(true, @"Global\QuasaVo.Tray.SingleInstance", out var created);
        if (!created)
        {
            OpenDashboardInBrowser();
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayApplicationContext());
    }

    internal static void OpenDashboardInBrowser()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DashboardUrl)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // Mono cannot shell-open a URL off Windows, xdg-open can; ignore when neither launches a browser.
            try { System.Diagnostics.Process.Start("xdg-open", DashboardUrl); } catch { }
        }
    }
}

internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;

    public TrayApplicationContext()
    {
        var icon = LoadEmbeddedIcon();
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Dashboard", null, OnOpenDashboard);
        menu.Items.Add("Check for Updates", null, OnCheckForUpdates);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit QuasaVo", null, OnExit);

        _trayIcon = new NotifyIcon
        {
            Icon = icon,
            Text = "QuasaVo",
            ContextMenuStrip = menu,
            Visible = true
        };

        // A double-click on the icon acts like the Open Dashboard menu item.
        _trayIcon.DoubleClick += OnOpenDashboard;
    }

    private static void OnOpenDashboard(object? sender, EventArgs e) => Program.OpenDashboardInBrowser();

    private static void OnCheckForUpdates(object? sender, EventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"{Program.DashboardUrl}/about")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // Mono cannot shell-open a URL off Windows, xdg-open can; ignore when neither launches a browser.
            try { System.Diagnostics.Process.Start("xdg-open", $"{Program.DashboardUrl}/about"); } catch { }
        }
    }

    private void OnExit(object? sender, EventArgs e)
    {
        // Hides the icon first so it does not linger while the service stop runs, which can block
        // for up to about 40 seconds between the HTTP call and the service wait.
        _trayIcon.Visible = false;
        ServiceStopHelper.TryStopQuasaVoService();
        Application.Exit();
    }

    private static Icon LoadEmbeddedIcon()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Takes the first embedded resource whose name ends with quasavo.ico in any case; with
        // none, the stock application icon is used.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("quasavo.ico", StringComparison.OrdinalIgnoreCase));
        if (resourceName is null)
        {
            return SystemIcons.Application;
        }

        using var stream = assembly.GetManifestResourceStream(resourceName);
        return stream is null ? SystemIcons.Application : new Icon(stream);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing the NotifyIcon also removes it from the notification area.
            _trayIcon.Dispose();
        }

        base.Dispose(disposing);
    }
}
