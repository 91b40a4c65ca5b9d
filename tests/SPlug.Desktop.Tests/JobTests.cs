using System.Net;
using SPlug.Desktop.Services;

namespace SPlug.Desktop.Tests;

/// <summary>
/// One test a job, through ApiClient, AppSettings and PlugMonitor joined as App joins them, against
/// the stand-in server. One class, so the tests run one at a time around SPLUG_SERVER.
/// </summary>
public sealed class JobTests(StandIn server) : IClassFixture<StandIn>
{
    private static string NewEmail() => $"{Guid.NewGuid():N}@example.com";

    /// <summary>As App.SignedIn does: the token from the server goes on the client.</summary>
    private static async Task<ApiClient> SignedInAsync()
    {
        var api = new ApiClient();
        api.Token = (await api.RegisterAsync(NewEmail(), "secret")).Token;
        return api;
    }

    private static async Task<List<DeviceDto>> UpdatedAsync(PlugMonitor monitor, bool live = false)
    {
        List<DeviceDto>? devices = null;
        void Seen(List<DeviceDto> list) => devices = list;
        monitor.Updated += Seen;
        await monitor.RefreshAsync(live);
        // Unsubscribed again so that later refreshes of the same monitor can't overwrite the list
        // returned here.
        monitor.Updated -= Seen;
        return devices ?? throw new Xunit.Sdk.XunitException("Updated was not raised.");
    }

    [Fact]
    public async Task NewAccountSignsInAndAWrongPasswordIsRefused()
    {
        var api = new ApiClient();
        var email = NewEmail();
        await api.RegisterAsync(email, "secret");
        Assert.NotEmpty((await api.LoginAsync(email, "secret")).Token);

        var refused = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(email, "wrong"));
        Assert.Equal("Wrong email or password.", refused.Message);
    }

    [Fact]
    public async Task RefreshShowsTheAccountsPlugs()
    {
        var plugs = await UpdatedAsync(new PlugMonitor(await SignedInAsync(), new AppSettings()));

        Assert.Equal(3, plugs.Count);
        Assert.Equal(2, plugs.Count(p => p.IsOnline == 1));
        var metered = Assert.Single(plugs, p => p.HasEnergy);
        Assert.Equal((true, 452.0), (metered.SwitchOn, metered.Number("cur_power")));
        // The offline plug reports "switch" rather than "switch_1".
        Assert.False(plugs.Single(p => p.IsOnline == 0).SwitchOn);
    }

    [Fact]
    public async Task ASwitchedPlugShowsItsNewStateOnALiveRefresh()
    {
        var api = await SignedInAsync();
        var monitor = new PlugMonitor(api, new AppSettings());
        var plug = (await UpdatedAsync(monitor)).First(p => p.IsOnline == 1 && p.SwitchOn == false);

        await api.SwitchAsync(plug.Id, true, "manual");

        Assert.True((await UpdatedAsync(monitor, live: true)).Single(p => p.Id == plug.Id).SwitchOn);
    }

    [Fact]
    public async Task ASwitchFromTheAppIsInTheHistory()
    {
        var api = await SignedInAsync();
        var plug = (await api.DevicesAsync(0)).First(p => p.IsOnline == 1);

        await api.SwitchAsync(plug.Id, false, "manual");

        var switched = Assert.Single(await api.HistoryAsync(plug.Id, 1));
        Assert.Equal(("off", "app"), (switched.Event, switched.Source));
    }

    [Fact]
    public async Task AScheduleIsCreatedListedDisabledAndDeleted()
    {
        var api = await SignedInAsync();
        // Schedules are listed by plug id, and ids come from one counter across all accounts, so
        // other tests' schedules never show up here.
        var plug = (await api.DevicesAsync(0))[0];

        var created = await api.CreateScheduleAsync(plug.Id, "Morning", "on", "mon,fri", "07:30");
        var listed = Assert.Single(await api.SchedulesAsync(plug.Id));
        Assert.Equal((created.Id, "on", "mon,fri", "07:30", 1),
            (listed.Id, listed.Action, listed.DaysOfWeek, listed.TimeOfDay, listed.IsEnabled));

        await api.SetScheduleEnabledAsync(created.Id, false);
        Assert.Equal(0, Assert.Single(await api.SchedulesAsync(plug.Id)).IsEnabled);

        await api.DeleteScheduleAsync(created.Id);
        Assert.Empty(await api.SchedulesAsync(plug.Id));
    }

    [Fact]
    public async Task ABatteryRuleIsSavedOnlyForAPlugOfTheAccount()
    {
        var api = await SignedInAsync();
        var plug = (await api.DevicesAsync(0))[1];

        var rule = await api.SaveBatteryRuleAsync(plug.Id, true, 80, 30);
        Assert.Equal((1, 80, 30), (rule!.Enabled, rule.HighThresholdPct, rule.LowThresholdPct));

        var someoneElses = (await (await SignedInAsync()).DevicesAsync(0))[1];
        await Assert.ThrowsAsync<ApiException>(() => api.SaveBatteryRuleAsync(someoneElses.Id, true, 80, 30));
    }

    [Fact]
    public async Task AfterLogoutTheMonitorReportsTheSessionAsExpired()
    {
        var api = await SignedInAsync();
        var monitor = new PlugMonitor(api, new AppSettings());
        ApiException? failed = null;
        monitor.Failed += e => failed = e;

        await api.LogoutAsync();
        await monitor.RefreshAsync();

        Assert.True(failed?.IsUnauthorized);
    }

    [Fact]
    public async Task WithNoServerCallsFailAsApiException()
    {
        var standIn = Environment.GetEnvironmentVariable("SPLUG_SERVER");
        // The variable is put back before any await, so only this client points at a port from
        // FreePort.
        Environment.SetEnvironmentVariable("SPLUG_SERVER", $"http://127.0.0.1:{StandIn.FreePort()}/api/v1/");
        var api = new ApiClient { Token = "token" };
        Environment.SetEnvironmentVariable("SPLUG_SERVER", standIn);

        await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(NewEmail(), "secret"));

        var monitor = new PlugMonitor(api, new AppSettings());
        ApiException? failed = null;
        monitor.Failed += e => failed = e;
        await monitor.RefreshAsync();
        // A null failure gives true here, so the test also fails when Failed is never raised.
        Assert.False(failed?.IsUnauthorized ?? true);
    }

    [Fact]
    public void SettingsKeepWhatWasSavedAndStartFromTheDefaults()
    {
        // Checked before the recursive delete, so that only a folder under the fixture's
        // SettingsHome is ever removed.
        Assert.StartsWith(server.SettingsHome, AppSettings.Folder);
        if (Directory.Exists(AppSettings.Folder)) Directory.Delete(AppSettings.Folder, recursive: true);

        var defaults = AppSettings.Load();
        Assert.Equal((null, true, false, -1, 100, 20),
            (defaults.Token, defaults.AlertTones, defaults.BatteryEnabled, defaults.BatteryDeviceId, defaults.HighPct, defaults.LowPct));

        new AppSettings { Email = "me@example.com", Token = "token", BatteryDeviceId = 7, BatteryState = BatteryRuleState.OffSentAtFull }.Save();

        var loaded = AppSettings.Load();
        Assert.Equal(("me@example.com", "token", 7, BatteryRuleState.OffSentAtFull),
            (loaded.Email, loaded.Token, loaded.BatteryDeviceId, loaded.BatteryState));
    }
}
