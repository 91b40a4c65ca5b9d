/*
 * Drives the plug that charges this PC from the PC's own battery level. A pool timer (first tick
 * after 5 s, then every 20 s) and power-mode events call TickAsync, which takes a PowerReading and
 * steps a three-state machine kept in AppSettings. ApplyAsync stores the rule on the server before
 * touching local settings. The semaphore _busy lets only one evaluation or ApplyAsync run at a
 * time, and ticks that find it taken are dropped. After a switch, a delayed check confirms that
 * charging really followed the plug.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SPlug.Desktop.Services;

/// <summary>A point-in-time battery reading. HasBattery is false on a tower / no battery.</summary>
public readonly record struct PowerReading(bool HasBattery, int LevelPct, bool? PluggedIn)
{
    /// <summary>Reads the current power status via the Forms helper.</summary>
    public static PowerReading Now()
    {
        var ps = SystemInformation.PowerStatus;
        // Counts a battery as present unless Windows reports NoSystemBattery or Unknown.
        bool battery = !ps.BatteryChargeStatus.HasFlag(BatteryChargeStatus.NoSystemBattery)
        && !ps.BatteryChargeStatus.HasFlag(BatteryChargeStatus.Unknown);
        bool? plugged = ps.PowerLineStatus switch
        {
            PowerLineStatus.Online => true,
            PowerLineStatus.Offline => false,
            _ => null,
        };
        // BatteryLifePercent is a fraction, so 0.87 becomes 87.
        return new PowerReading(battery, (int)Math.Round(ps.BatteryLifePercent * 100), plugged);
    }
}

/// <summary>
/// Anything other than Armed records which command was already sent, so it is not repeated until
/// the level leaves that threshold.
/// </summary>
public enum BatteryRuleState
{
    Armed = 0,
    OffSentAtFull = 1,
    OnSentAtLow = 2,
}

/// <summary>
/// Switches the plug that charges this PC off at the high threshold and on at the low threshold,
/// following this machine's battery. Run by the desktop tray.
/// </summary>
public sealed class BatteryAutomation : IDisposable
{
    /// <summary>
    /// Awaited inside a tick while _busy is held, so ticks during this wait are skipped.
    /// </summary>
    private static readonly TimeSpan VerifyDelay = TimeSpan.FromSeconds(45);

    private readonly AppSettings _settings;
    private readonly ApiClient _api;
    private readonly Action<string, string> _notify;
    private readonly SemaphoreSlim _busy = new(1, 1);
    private readonly System.Threading.Timer _timer;

    public event Action? Changed;

    public BatteryAutomation(AppSettings settings, ApiClient api, Action<string, string> notify)
    {
        _settings = settings;
        _api = api;
        _notify = notify;
        _timer = new System.Threading.Timer(_ => _ = TickAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20));

        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        // Resume and StatusChange, such as the charger being connected, evaluate at once instead
        // of waiting up to 20 s.
        if (e.Mode is Microsoft.Win32.PowerModes.Resume or Microsoft.Win32.PowerModes.StatusChange)
            _ = TickAsync();
    }

    /// <summary>Server first, always. Only accept the rule once the server has stored it.</summary>
    public async Task ApplyAsync(int deviceId, bool enabled, int high, int low)
    {
        // If saving throws, the exception reaches the caller and local settings stay as they were.
        await _api.SaveBatteryRuleAsync(deviceId, enabled, high, low);

        // Waits out a running tick, so its late state write can't undo the re-arm below.
        await _busy.WaitAsync();
        try
        {
            if (enabled)
            {
                _settings.BatteryDeviceId = deviceId;
                _settings.HighPct = high;
                _settings.LowPct = low;
                _settings.BatteryEnabled = true;
                _settings.BatteryPausedReason = null;
                _settings.BatteryState = BatteryRuleState.Armed;
            }
            else if (_settings.BatteryDeviceId == deviceId)
            {
                _settings.BatteryEnabled = false;
                _settings.BatteryPausedReason = null;
                _settings.BatteryState = BatteryRuleState.Armed;
            }

            _settings.Save();
        }
        finally { _busy.Release(); }
        Changed?.Invoke();
        // This tick is skipped if another evaluation already holds _busy.
        _ = TickAsync();
    }

    private async Task TickAsync()
    {
        // A zero timeout makes overlapping ticks return at once instead of queueing.
        if (!await _busy.WaitAsync(0)) return;
        try { await EvaluateAsync(PowerReading.Now()); }
        catch { /* next tick */ }
        finally { _busy.Release(); }
    }

    private async Task EvaluateAsync(PowerReading p)
    {
        var s = _settings;
        // Does nothing when the rule is off, no device is set, there is no battery, or the power
        // line state is unknown.
        if (!s.BatteryEnabled || s.BatteryDeviceId < 0 || !p.HasBattery || p.PluggedIn is null) return;

        bool plugged = p.PluggedIn.Value;

        switch (s.BatteryState)
        {
            case BatteryRuleState.Armed:
                // With High 80 and Low 20, a PC on AC at 81 sends off and moves to OffSentAtFull.
                if (plugged && p.LevelPct >= s.HighPct)
                {
                    if (await SendAsync(s.BatteryDeviceId, false))
                    {
                        SetState(BatteryRuleState.OffSentAtFull);
                        await VerifyOffAsync(s.BatteryDeviceId);
                    }
                }
                else if (p.LevelPct <= s.LowPct)
                {
                    if (await SendAsync(s.BatteryDeviceId, true))
                    {
                        SetState(BatteryRuleState.OnSentAtLow);
                        // The check runs only when the PC is unplugged, since one already on AC
                        // has nothing to confirm.
                        if (!plugged) await VerifyOnAsync();
                    }
                }
                break;

            case BatteryRuleState.OffSentAtFull:
                // Once the plug is off the PC goes onto battery, so the next tick re-arms, and it
                // sends on when the level falls to Low.
                if (p.LevelPct < s.HighPct || !plugged) SetState(BatteryRuleState.Armed);
                break;

            case BatteryRuleState.OnSentAtLow:
                // With Low 20, reaching 21 re-arms.
                if (p.LevelPct > s.LowPct) SetState(BatteryRuleState.Armed);
                break;
        }
    }

    private async Task VerifyOffAsync(int deviceId)
    {
        await Task.Delay(VerifyDelay);
        // Still on AC after the off command means this plug isn't feeding the PC, so automation
        // pauses with an explanation.
        if (PowerReading.Now().PluggedIn != true) return;

        bool backOn = await SendAsync(deviceId, true);
        string reason = "Paused: when SPlug turned the plug off, this PC kept charging, so it's on a different charger. "
            + (backOn ? "SPlug turned the plug back on." : "SPlug couldn't turn the plug back on, so it is still off.")
            + " Turn battery automation on only on the device that charges from this plug.";
        _settings.BatteryEnabled = false;
        _settings.BatteryPausedReason = reason;
        _settings.Save();
        Changed?.Invoke();
        _notify("Battery automation paused", reason);
    }

    private async Task VerifyOnAsync()
    {
        await Task.Delay(VerifyDelay);
        // Only warns; state and settings are left as they are.
        if (PowerReading.Now().PluggedIn != false) return;

        _notify("PC not charging", "SPlug turned the plug on because your battery is low, but this PC hasn't started charging. Is its charger connected to that plug?");
    }

    private async Task<bool> SendAsync(int deviceId, bool on)
    {
        // Makes up to three attempts, waiting 2, 4 and then 6 s after each ApiException. A false
        // result leaves the state Armed, so the next tick tries again.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                await _api.SwitchAsync(deviceId, on, "battery_auto");
                return true;
            }
            catch (ApiException)
            {
                await Task.Delay(TimeSpan.FromSeconds(2 * (attempt + 1)));
            }
        }
        return false;
    }

    private void SetState(BatteryRuleState state)
    {
        // Saved on every change so a restart resumes in the same state.
        _settings.BatteryState = state;
        _settings.Save();
    }

    public void Dispose()
    {
        // SystemEvents is static, so the handler must be removed or it keeps this object alive.
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _timer.Dispose();
    }
}
