using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SPlug.Desktop.Services;

public enum PlugTone
{
    On = 0,
    Off = 1,
    Connected = 2,
    Disconnected = 3,
}

/// <summary>
/// Keeps the device list current and raises tones when a device comes online/offline or switches.
/// </summary>
public sealed class PlugMonitor : IDisposable
{
    private readonly ApiClient  _api;
    private readonly AppSettings _settings;
    private readonly Timer      _timer;
    private int                 _refreshing;

    /// <summary>Fires on the thread-pool thread; the caller marshals to the UI thread.</summary>
    public event Action<List<DeviceDto>>? Updated;

    /// <summary>Raised when the server cannot be reached or rejects the session.</summary>
    public event Action<ApiException>? Failed;

    /// <summary>
    /// The last switch and online state per device id; changes are measured against it.
    /// </summary>
    private readonly Dictionary<int, (bool? SwitchOn, bool Online)> _last = [];
    private bool _foreground = true;

    public PlugMonitor(ApiClient api, AppSettings settings)
    {
        _api       = api;
        _settings  = settings;
        // Created stopped; Start sets the period.
        _timer     = new Timer(_ => _ = RefreshAsync(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start()
    {
        // Refreshes at once, then every 30 s in the foreground or 2 min in the background.
        _timer.Change(TimeSpan.Zero, Interval);
    }

    public void Stop()
    {
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
        // Clearing means the first refresh after a restart sets a baseline and plays no tones. The
        // lock keeps it from racing a refresh still running on a pool thread.
        lock (_last) _last.Clear();
    }

    public bool Foreground
    {
        set
        {
            _foreground = value;
            // Coming to the foreground refreshes at once; going to the background only stretches
            // the period.
            _timer.Change(value ? TimeSpan.Zero : Interval, Interval);
        }
    }

    private TimeSpan Interval => _foreground ? TimeSpan.FromSeconds(30) : TimeSpan.FromMinutes(2);

    public async Task RefreshAsync(bool live = false)
    {
        // A refresh that finds one running is skipped, not queued, so timer and manual calls never
        // overlap.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1)
        {
            return;
        }

        try
        {
            // Zero asks for live data; otherwise 25 in the foreground or 100 in the background is
            // passed to DevicesAsync.
            var list = await _api.DevicesAsync(live ? 0 : (_foreground ? 25 : 100));
            lock (_last) PlayTonesForChanges(list);
            Updated?.Invoke(list);
        }
        catch (ApiException ex)
        {
            Failed?.Invoke(ex);
        }
        finally
        {
            Interlocked.Exchange(ref _refreshing, 0);
        }
    }

    private void PlayTonesForChanges(List<DeviceDto> devices)
    {
        foreach (var d in devices)
        {
            var now = (d.SwitchOn, Online: d.IsOnline == 1);
            // A device seen for the first time only records a baseline.
            if (_last.TryGetValue(d.Id, out var before) && _settings.AlertTones)
            {
                // An online change takes priority, and with it no switch tone plays for the same
                // refresh.
                if (before.Online != now.Online)
                {
                    AlertTones.Play(now.Online ? PlugTone.Connected : PlugTone.Disconnected);
                }
                else if (now.Online && before.SwitchOn != null && now.SwitchOn != null && before.SwitchOn != now.SwitchOn)
                {
                    AlertTones.Play(now.SwitchOn.Value ? PlugTone.On : PlugTone.Off);
                }
            }
            // Updated even with tones off, so turning them on later does not replay old changes.
            _last[d.Id] = now;
        }
    }

    public void Dispose() => _timer.Dispose();
}
