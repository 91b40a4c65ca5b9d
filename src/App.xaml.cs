/*
 * Starts SPlug as a single tray-resident instance, loads settings, wires the plug monitor and
 * battery automation to the tray, and moves the user between the login and main windows. A second
 * launch sets a named event and quits, and a background thread in the first instance waits on that
 * event and shows the main window. Monitor events are marshalled onto the UI thread: device
 * updates rebuild the tray menu, and an unauthorized failure signs the user out. SignedIn and
 * SignOut keep the saved settings, the API token and the monitor in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SPlug.Desktop.Services;
using WForms = System.Windows.Forms;

namespace SPlug.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Settings, Monitor and Battery hold null until OnStartup assigns them.
    /// </summary>
    public static AppSettings Settings { get; private set; } = null!;
    public static ApiClient Api { get; } = new();
    public static PlugMonitor Monitor { get; private set; } = null!;
    public static BatteryAutomation Battery { get; private set; } = null!;

    /// <summary>
    /// Shared by the mutex and by the ".Show" event, so every launch opens the same two named
    /// objects.
    /// </summary>
    private const string InstanceName = "SPlug.Desktop.SingleInstance";
    private Mutex? _instanceMutex;
    private EventWaitHandle? _showSignal;

    private WForms.NotifyIcon? _tray;
    private List<DeviceDto> _devices = new();
    private MainWindow? _main;

    public static new App Current => (App)Application.Current;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A second launch just wakes the first one.
        _instanceMutex = new Mutex(true, InstanceName, out var first);
        // AutoReset means each Set wakes the waiting thread once, so each extra launch shows the
        // window once.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + ".Show");
        if (!first)
        {
            _showSignal.Set();
            Shutdown();
            return;
        }

        // A background thread does not keep the process alive at shutdown; Dispatcher.Invoke is
        // needed because ShowMain touches WPF windows.
        new Thread(() =>
        {
            while (_showSignal.WaitOne())
                Dispatcher.Invoke(ShowMain);
        })
        { IsBackground = true }.Start();

        DispatcherUnhandledException += (_, args) =>
        {
            Log(args.Exception);
            args.Handled = true;   // an unhandled error must not lose the tray icon
        };

        // Loaded before Monitor and Battery are built, since both take Settings; the saved token
        // decides below between login and main window.
        Settings = AppSettings.Load();
        Api.Token = Settings.Token;

        Monitor = new PlugMonitor(Api, Settings);
        Monitor.Updated += devices => Dispatcher.Invoke(() =>
        {
            _devices = devices;
            RebuildTrayMenu();
        });
        // Only unauthorized failures are acted on here; expired: true skips the server logout for
        // a token that was already rejected.
        Monitor.Failed += error => Dispatcher.Invoke(() =>
        {
            if (error.IsUnauthorized)
                SignOut(expired: true);
        });

        Battery = new BatteryAutomation(Settings, Api, (title, text) => Notify(title, text));
        Autostart.Refresh();

        CreateTray();

        // With a token, "--background" starts polling without opening a window; without a token
        // the flag has no effect and login shows.
        bool minimized = e.Args.Contains("--background");
        if (Api.Token is null)
            ShowLogin();
        else
        {
            Monitor.Start();
            if (minimized)
                Monitor.Foreground = false;
            else
                ShowMain();
        }
    }

    /// <summary>
    /// An open LoginWindow is brought forward instead of opening a second one.
    /// </summary>
    public void ShowLogin()
    {
        foreach (Window w in Windows)
            if (w is LoginWindow)
            {
                w.Activate();
                return;
            }
        new LoginWindow().Show();
    }

    public void ShowMain()
    {
        if (Api.Token is null)
        {
            ShowLogin();
            return;
        }
        // Created once and reused, so hiding and showing it keeps its state until SignOut clears
        // _main.
        _main ??= new MainWindow();
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
        Monitor.Foreground = true;
    }

    /// <summary>Window hidden (closed or minimised): drop back to the background cadence. The first
    /// time, tell the user the app is still alive doing the battery switching.</summary>
    public void MainHidden()
    {
        Monitor.Foreground = false;
        if (Settings.TrayHintShown) return;
        _tray?.ShowBalloonTip(4000, "SPlug is still running",
            "Battery automation and alert tones keep working. Right-click the tray icon to exit.",
            WForms.ToolTipIcon.Info);
        Settings.TrayHintShown = true;
        Settings.Save();
    }

    /// <summary>
    /// The token is set on Api before Monitor.Start, so the first poll already uses it.
    /// </summary>
    public void SignedIn(AuthResponse auth, string email)
    {
        Settings.Email = email;
        Settings.Token = auth.Token;
        Settings.Save();
        Api.Token = auth.Token;
        Monitor.Start();
        ShowMain();
    }

    /// <summary>
    /// Callers do not await this. Battery automation is switched off and the tray menu falls back
    /// to just Open and Exit; nulling _main makes the next sign-in build a fresh window.
    /// </summary>
    public async void SignOut(bool expired = false)
    {
        Monitor.Stop();
        if (!expired)
            await Api.LogoutAsync();
        Api.Token = null;
        Settings.Token = null;
        Settings.BatteryEnabled = false;
        Settings.Save();
        _devices = new List<DeviceDto>();
        RebuildTrayMenu();
        _main?.CloseForReal();
        _main = null;
        ShowLogin();
        if (expired) Notify("Signed out", "Your session expired. Please sign in again.");
    }

    public void ExitApp()
    {
        // Disposing the NotifyIcon first removes the tray icon before the process ends.
        _tray?.Dispose();
        Battery.Dispose();
        Monitor.Dispose();
        Shutdown();
    }

    // ---------- tray icon ----------

    private void CreateTray()
    {
        using var stream = GetType().Assembly.GetManifestResourceStream("splug.ico");
        _tray = new WForms.NotifyIcon
        {
            Icon = stream != null ? new Icon(stream) : SystemIcons.Application,
            Text = "SPlug",
            Visible = true
        };
        _tray.DoubleClick += (_, _) => ShowMain();
        RebuildTrayMenu();
    }

    /// <summary>Open, one entry per device with its live state, Exit. Rebuilt on every poll so
    /// the states stay current while it's open.</summary>
    private void RebuildTrayMenu()
    {
        // Does nothing until CreateTray has set _tray.
        if (_tray is null) return;
        var menu = new WForms.ContextMenuStrip();
        menu.Items.Add("Open SPlug", null, (_, _) => ShowMain());

        if (_devices.Count > 0)
        {
            menu.Items.Add(new WForms.ToolStripSeparator());
            foreach (var device in _devices)
            {
                // IsOnline of 0 gives "offline" and a disabled entry; IsOnline 1 with SwitchOn
                // null gives "?".
                var state = device.IsOnline != 1 ? "offline"
                    : device.SwitchOn == true ? "ON"
                    : device.SwitchOn == false ? "OFF" : "?";
                var item = new WForms.ToolStripMenuItem(device.Name + "  (" + state + ")")
                {
                    Enabled = device.IsOnline == 1
                };
                item.DropDownItems.Add("Turn on", null, async (_, _) => await SwitchFromTrayAsync(device, true));
                item.DropDownItems.Add("Turn off", null, async (_, _) => await SwitchFromTrayAsync(device, false));
                menu.Items.Add(item);
            }
        }

        menu.Items.Add(new WForms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApp());

        // The new menu is attached before the old one is disposed, so the icon always has a menu.
        var old = _tray.ContextMenuStrip;
        _tray.ContextMenuStrip = menu;
        old?.Dispose();
    }

    /// <summary>
    /// An ApiException becomes a balloon titled with the plug's name; other exceptions are not
    /// caught here.
    /// </summary>
    private async Task SwitchFromTrayAsync(DeviceDto device, bool on)
    {
        try
        {
            await Api.SwitchAsync(device.Id, on, "manual");
            await Monitor.RefreshAsync(true);
        }
        catch (ApiException e)
        {
            Notify(device.Name, e.Message);
        }
    }

    public static void Notify(string title, string text)
    {
        // BeginInvoke queues the balloon on the UI thread without waiting, so background code such
        // as the battery callback can call this.
        Current?.Dispatcher.BeginInvoke(() => Current._tray?.ShowBalloonTip(8000, title, text, WForms.ToolTipIcon.Info));
    }

    /// <summary>
    /// Failures while writing the log are swallowed, so logging never throws from the
    /// unhandled-exception handler.
    /// </summary>
    public static void Log(Exception e)
    {
        try
        {
            var dir = AppSettings.Folder;
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "error.log"), $"{DateTime.Now:u} {e}\n\n");
        }
        catch { }
    }
}
