/*
 * Shows the tray pop-up: it turns each device list from the app-wide monitor into PlugItem rows,
 * switches plugs, opens history and schedule windows, and edits the battery automation and app
 * settings. Monitor and battery events are queued onto the window's dispatcher before they touch
 * any control. A 15-second timer re-reads the local battery and the "updated" text. The
 * _loadingBattery flag marks moments when the code itself is filling the battery controls, so
 * their change handlers don't treat those changes as user edits. Closing only hides the window
 * until CloseForReal unhooks the events and stops the timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SPlug.Desktop.Services;

namespace SPlug.Desktop;

/// <summary>
/// One plug row in the tray window. The list binds to these display values rather than to the
/// raw device record.
/// </summary>
public sealed class PlugItem
{
    public PlugItem(DeviceDto d)
    {
        Device = d;

        // Any IsOnline value other than 1 counts as offline, and offline overrides the switch
        // state.
        if (d.IsOnline != 1)
        {
            BadgeText = "Offline";
            BadgeBackground = Res("GreyBg");
            BadgeForeground = Res("Grey");
        }
        else
        {
            (BadgeText, BadgeBackground, BadgeForeground) = d.SwitchOn switch
            {
                true  => ("ON",  Res("OnBg"),  Res("On")),
                false => ("OFF", Res("OffBg"), Res("Off")),
                _     => ("?",   Res("GreyBg"), Res("Grey")),
            };
        }

        Detail = d.IsOnline == 1
            ? d.VendorLabel ?? "Smart plug"
            : "No power or Wi-Fi — check the socket or wall switch";

        double? watts = d.Number("cur_power");
        // The raw reading is divided by ten, so a cur_power of 1234 shows as "123.4 W".
        PowerText = watts is { } w ? $"{w / 10.0:0.0} W" : "";
        // An offline plug's last power reading stays hidden even when it has one.
        PowerVisibility = watts is not null && d.IsOnline == 1 ? Visibility.Visible : Visibility.Collapsed;

        CanSwitch = d.IsOnline == 1;
    }

    public DeviceDto Device { get; }
    public string Name => Device.Name;
    public string BadgeText { get; }
    public Brush BadgeBackground { get; }
    public Brush BadgeForeground { get; }
    public string Detail { get; }
    public string PowerText { get; }
    public Visibility PowerVisibility { get; }
    /// <summary>Whether the switch exists to tap at all — offline plugs show a status, not buttons.</summary>
    public bool CanSwitch { get; }

    /// <summary>
    /// Badge colours come from brushes in the application's resource dictionary, looked up by key.
    /// </summary>
    internal static Brush Res(string key) => (Brush)Application.Current.Resources[key];
}

/// <summary>Content of the tray pop-up: the plug list, battery settings, and the settings tab.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The list is bound to this collection once, and each update rebuilds its contents in place.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<PlugItem> _plugs = [];
    private readonly System.Windows.Threading.DispatcherTimer _batteryTimer = new()
    {
        Interval = TimeSpan.FromSeconds(15),
    };
    /// <summary>
    /// This stays default until the first successful update, and UpdateAgo shows nothing before
    /// then.
    /// </summary>
    private DateTime _lastUpdated;
    /// <summary>
    /// The latest device list feeds the battery plug chooser and the plug name in the
    /// move-protection prompt.
    /// </summary>
    private List<DeviceDto> _devices = [];
    /// <summary>
    /// This tells OnClosing whether to really close or only hide.
    /// </summary>
    private bool _closingForReal;
    private bool _loadingBattery;

    public MainWindow()
    {
        InitializeComponent();
        PlugList.ItemsSource = _plugs;

        App.Monitor.Updated += OnDevicesUpdated;
        App.Monitor.Failed += OnRefreshFailed;
        App.Battery.Changed += OnBatteryChanged;

        TonesBox.IsChecked = App.Settings.AlertTones;
        AutostartBox.IsChecked = Autostart.IsEnabled;
        AccountText.Text = App.Settings.Email ?? "";
        ServerText.Text = "Server: " + ApiClient.BaseUrl.Replace("/api/v1/", "");
        VersionText.Text = "SPlug for Windows " + (typeof(App).Assembly.GetName().Version?.ToString(3));

        // The timer keeps both the battery reading and the "min ago" text current between monitor
        // updates.
        _batteryTimer.Tick += (_, _) => { ShowBatteryReading(); UpdateAgo(); };
        _batteryTimer.Start();
        ShowBatteryReading();
        LoadBatterySettings();
    }

    /// <summary>
    /// Every row is rebuilt from scratch rather than diffed. A successful update also hides any
    /// banner.
    /// </summary>
    private void OnDevicesUpdated(List<DeviceDto> devices) => Dispatcher.BeginInvoke(() =>
    {
        _devices = devices;
        _plugs.Clear();
        foreach (DeviceDto d in devices) _plugs.Add(new PlugItem(d));
        EmptyText.Visibility = devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Banner.Visibility = Visibility.Collapsed;
        _lastUpdated = DateTime.Now;
        UpdateAgo();
        RefreshBatteryPlugChoices();
    });

    private void OnBatteryChanged() => Dispatcher.BeginInvoke(LoadBatterySettings);

    private void OnRefreshFailed(ApiException e) => Dispatcher.BeginInvoke(() =>
    {
        // Unauthorized failures get no banner here.
        if (e.IsUnauthorized) return;
        ShowBanner(e.Message);
    });

    private void UpdateAgo()
    {
        if (_lastUpdated == default) return;
        int seconds = (int)(DateTime.Now - _lastUpdated).TotalSeconds;
        // Whole minutes come from integer division, so 150 seconds reads "Updated 2 min ago" and
        // anything under 60 reads "Updated just now".
        UpdatedText.Text = seconds < 60 ? "Updated just now" : $"Updated {seconds / 60} min ago";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshButton.IsEnabled = false;
        await App.Monitor.RefreshAsync(live: true);
        RefreshButton.IsEnabled = true;
    }

    private async void TurnOn_Click(object sender, RoutedEventArgs e) => await SwitchAsync(sender, on: true);
    private async void TurnOff_Click(object sender, RoutedEventArgs e) => await SwitchAsync(sender, on: false);

    private async Task SwitchAsync(object sender, bool on)
    {
        // Only a Button whose Tag is a PlugItem is acted on. Any other sender is ignored.
        if (sender is not Button { Tag: PlugItem item } button) return;
        button.IsEnabled = false;
        try
        {
            await App.Api.SwitchAsync(item.Device.Id, on, source: "manual");
            // A live refresh after switching brings the new state into the badge.
            await App.Monitor.RefreshAsync(live: true);
        }
        catch (ApiException e)
        {
            ShowBanner(item.Name + ": " + e.Message);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void History_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: PlugItem { } item })
        {
            // History opens modeless, while schedules open as a modal dialog that blocks this
            // window until it closes.
            new HistoryWindow(item.Device) { Owner = this }.Show();
        }
    }

    private void Schedules_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: PlugItem { } item })
        {
            new SchedulesWindow(item.Device) { Owner = this }.ShowDialog();
        }
    }

    /// <summary>
    /// One slot for "couldn't do that" messages, shown above the list and hidden again by the
    /// next successful refresh.
    /// </summary>
    private void ShowBanner(string text)
    {
        BannerText.Text = text;
        Banner.Visibility = Visibility.Visible;
    }

    // MARK: - Tabs

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before the panels are assigned, so
        // that early call is skipped.
        if (PlugsPanel is null) return;
        PlugsPanel.Visibility = PlugsTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BatteryPanel.Visibility = BatteryTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = SettingsTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Opening the battery tab re-reads the battery at once instead of waiting up to 15 seconds
        // for the timer.
        if (BatteryTab.IsChecked == true) ShowBatteryReading();
    }

    // MARK: - Battery automation

    /// <summary>
    /// The charge and power source shown here are read on this PC.
    /// </summary>
    private void ShowBatteryReading()
    {
        PowerReading power = PowerReading.Now();

        // Without a battery, the automation controls are disabled and a notice is shown instead.
        if (!power.HasBattery)
        {
            BatteryLevelText.Text = "No battery";
            BatteryStatusText.Text = "Desktop PC";
            BatteryControls.IsEnabled = false;
            NoBatteryText.Visibility = Visibility.Visible;
            return;
        }

        // The battery is back after a no-battery reading, so undo what that reading set.
        if (NoBatteryText.Visibility == Visibility.Visible)
        {
            BatteryControls.IsEnabled = true;
            NoBatteryText.Visibility = Visibility.Collapsed;
        }
        BatteryLevelText.Text = $"{power.LevelPct}%";
        BatteryStatusText.Text = power.PluggedIn switch
        {
            true  => "Charging / on mains power",
            false => "On battery",
            null  => "Power source unknown",
        };
    }

    private void RefreshBatteryPlugChoices()
    {
        // Setting ItemsSource and SelectedItem raises SelectionChanged. The flag stops that from
        // loading settings halfway, and one explicit load follows at the end.
        _loadingBattery = true;
        // The current selection survives the rebuild. Without one, the saved battery plug is
        // chosen, then the first device. With an empty list, nothing is selected.
        int selectedId = (BatteryPlugBox.SelectedItem as DeviceDto)?.Id ?? App.Settings.BatteryDeviceId;
        BatteryPlugBox.ItemsSource = _devices;
        BatteryPlugBox.SelectedItem = _devices.FirstOrDefault(d => d.Id == selectedId)
            ?? _devices.FirstOrDefault();
        _loadingBattery = false;
        LoadBatterySettings();
    }

    private void LoadBatterySettings()
    {
        _loadingBattery = true;
        AppSettings s = App.Settings;
        DeviceDto? plug = BatteryPlugBox.SelectedItem as DeviceDto;
        // Saved battery settings count as this plug's only when its id matches the saved one, so
        // choosing another plug shows automation unchecked.
        bool ours = plug is not null && plug.Id == s.BatteryDeviceId;
        BatteryEnabledBox.IsChecked = ours && s.BatteryEnabled;
        // The sliders are clamped to separate ranges, high 50–100 and low 5–49, so a stored high
        // of 30 shows as 50.
        HighSlider.Value = Math.Clamp(s.HighPct, 50, 100);
        LowSlider.Value = Math.Clamp(s.LowPct, 5, 49);
        HighText.Text = $"{(int)HighSlider.Value}%";
        LowText.Text = $"{(int)LowSlider.Value}%";

        // The pause reason is shown only for the saved plug, and only while automation is off with
        // a reason recorded.
        bool paused = ours && !s.BatteryEnabled && s.BatteryPausedReason is not null;
        BatteryPausedText.Text = paused ? s.BatteryPausedReason : "";
        BatteryPausedText.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;
        _loadingBattery = false;
    }

    private void BatteryPlugBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loadingBattery) LoadBatterySettings();
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire during loading, before the text blocks exist.
        if (HighText is null || LowText is null) return;
        HighText.Text = $"{(int)HighSlider.Value}%";
        LowText.Text = $"{(int)LowSlider.Value}%";
        // A user move clears the "Saved" note, which signals that the change is not yet saved.
        if (!_loadingBattery) BatterySavedText.Text = "";
    }

    /// <summary>
    /// Ticking the box saves the current slider levels as well as the on/off state.
    /// </summary>
    private async void BatteryEnabled_Click(object sender, RoutedEventArgs e)
        => await SaveBatteryAsync(BatteryEnabledBox.IsChecked == true);

    /// <summary>
    /// Saving levels keeps whatever on/off state the checkbox shows.
    /// </summary>
    private async void SaveLevels_Click(object sender, RoutedEventArgs e)
        => await SaveBatteryAsync(BatteryEnabledBox.IsChecked == true);

    private async Task SaveBatteryAsync(bool enabled)
    {
        // Nothing can be saved without a chosen plug, so the checkbox is reset to off.
        if (BatteryPlugBox.SelectedItem is not DeviceDto plug)
        {
            ShowBanner("Choose the plug this PC's charger is connected to.");
            BatteryEnabledBox.IsChecked = false;
            return;
        }

        // The prompt appears only when enabling while automation is already on for a different
        // plug. A negative saved id skips it.
        if (enabled && App.Settings.BatteryEnabled && App.Settings.BatteryDeviceId != plug.Id
                    && App.Settings.BatteryDeviceId >= 0)
        {
            // If the protected plug is missing from the current list, it is called "another plug".
            string current = _devices.FirstOrDefault(d => d.Id == App.Settings.BatteryDeviceId)?.Name
                             ?? "another plug";
            if (MessageBox.Show(this, $"This PC already protects {current}. Move protection to {plug.Name}?",
                    "SPlug", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                // Declining puts the controls back to the saved settings.
                LoadBatterySettings();
                return;
            }
        }

        BatteryControls.IsEnabled = false;
        try
        {
            await App.Battery.ApplyAsync(plug.Id, enabled, (int)HighSlider.Value, (int)LowSlider.Value);
            BatterySavedText.Text = enabled ? "Saved — battery automation is active." : "Saved — battery automation is off.";
        }
        catch (ApiException e)
        {
            ShowBanner(e.Message);
            // After a failed save the controls are reloaded from settings, so they don't show
            // values that were never stored.
            LoadBatterySettings();
        }
        finally
        {
            // The controls are re-enabled only if a battery is still present, matching
            // ShowBatteryReading.
            BatteryControls.IsEnabled = PowerReading.Now().HasBattery;
        }
    }

    // MARK: - Settings

    private void Tones_Click(object sender, RoutedEventArgs e)
    {
        // The tones choice is saved as soon as it is clicked.
        App.Settings.AlertTones = TonesBox.IsChecked == true;
        App.Settings.Save();
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must name a PlugTone value. A tag that doesn't parse plays nothing.
        if (sender is Button { Tag: string tag } && Enum.TryParse(tag, out PlugTone tone))
            AlertTones.Play(tone);
    }

    private void Autostart_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Autostart.Set(AutostartBox.IsChecked == true);
        }
        catch (Exception ex)
        {
            ShowBanner("Couldn't change Start with Windows: " + ex.Message);
            // After a failure the checkbox is reset to the real autostart state.
            AutostartBox.IsChecked = Autostart.IsEnabled;
        }
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Sign out of SPlug on this PC? Battery automation stops until you sign in again.",
                "SPlug", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            App.Current.SignOut(expired: false);
    }

    // MARK: - Lifecycle

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closingForReal) return;
        // The close button only hides the window and tells the app it is hidden, so the tray can
        // show it again.
        e.Cancel = true;
        Hide();
        App.Current.MainHidden();
    }

    public void CloseForReal()
    {
        // The flag is set before Close so OnClosing lets this close go through.
        _closingForReal = true;
        // Unhook from the app-wide monitor and battery automation before closing, or their events
        // would keep reaching a closed window.
        App.Monitor.Updated -= OnDevicesUpdated;
        App.Monitor.Failed -= OnRefreshFailed;
        App.Battery.Changed -= OnBatteryChanged;
        // Stopping the timer ends the battery reads for the closed window.
        _batteryTimer.Stop();
        Close();
    }
}
