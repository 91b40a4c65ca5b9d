// A stand-in for the SPlug server, which switches the users' plugs through Tuya's cloud and can't be
// had here. It serves the calls of shared/api.md from memory: accounts and their tokens, each
// account's plugs (copied from plugs.json when the account is made), switching, history, schedules
// and battery rules. Nothing is saved, no real plug is reached, and schedules are kept but not run.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
// --urls (or ASPNETCORE_URLS) moves it; without them it listens where the app looks by default.
if (app.Configuration["urls"] is null) app.Urls.Add("http://127.0.0.1:5080");

var store = new Store(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plugs.json")), json);
string[] week = ["mon", "tue", "wed", "thu", "fri", "sat", "sun"];
var api = app.MapGroup("/api/v1");

api.MapPost("auth/register", (Credentials body) =>
{
    if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrEmpty(body.Password))
        return Error(400, "Enter your email and password.");
    lock (store)
    {
        if (store.Accounts.Any(a => a.Email.Equals(body.Email, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "There is already an account with this email. Sign in instead.");
        return Ok(store.SignIn(store.NewAccount(body.Email, body.Password)));
    }
});

api.MapPost("auth/login", (Credentials body) =>
{
    lock (store)
    {
        var account = store.Accounts.FirstOrDefault(a =>
            a.Email.Equals(body.Email, StringComparison.OrdinalIgnoreCase) && a.Password == body.Password);
        return account is null ? Error(401, "Wrong email or password.") : Ok(store.SignIn(account));
    }
});

// Everything below needs a token that register or login gave and logout hasn't revoked.
var user = api.MapGroup("").AddEndpointFilter(async (context, next) =>
{
    var header = context.HttpContext.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : "";
    Account? account;
    lock (store) account = store.Tokens.GetValueOrDefault(token);
    if (account is null) return Error(401, "Your session has ended. Please sign in again.");
    context.HttpContext.Items["token"] = token;
    context.HttpContext.Items[nameof(Account)] = account;
    return await next(context);
});

user.MapPost("auth/logout", (HttpContext http) =>
{
    lock (store) store.Tokens.Remove((string)http.Items["token"]!);
    return Results.NoContent();
});

user.MapGet("devices", (HttpContext http, [FromQuery(Name = "max_age")] int maxAge = 0) =>
{
    lock (store)
    {
        // An online plug whose status is older than the caller accepts is asked again; the
        // stand-in's plugs change only when switched, so asking renews the time alone.
        var now = DateTimeOffset.UtcNow;
        foreach (var plug in Caller(http).Plugs.Where(p => p.IsOnline == 1))
            if (plug.LastStatusAt is null || now - DateTimeOffset.Parse(plug.LastStatusAt) > TimeSpan.FromSeconds(maxAge))
                plug.LastStatusAt = now.ToString("o");
        return Ok(new { devices = Caller(http).Plugs });
    }
});

user.MapPost("devices/{id:int}/switch", (HttpContext http, int id, SwitchRequest body) =>
{
    lock (store)
    {
        if (PlugOf(http, id) is not { } plug) return NotFound();
        if (plug.IsOnline != 1) return Error(409, $"{plug.Name} is offline, so it can't be switched.");
        // A plug that reports "switch" instead of "switch_1" keeps doing so.
        var code = plug.LastStatus.ContainsKey("switch_1") || !plug.LastStatus.ContainsKey("switch") ? "switch_1" : "switch";
        plug.LastStatus[code] = body.On;
        var now = DateTimeOffset.UtcNow;
        plug.LastStatusAt = now.ToString("o");
        var source = body.Source switch { "manual" => "app", "battery_auto" => "battery", var other => other };
        plug.History.Add(new HistoryEvent(now.ToUnixTimeMilliseconds(), body.On ? "on" : "off", source));
        return Results.NoContent();
    }
});

user.MapGet("devices/{id:int}/history", (HttpContext http, int id, int days = 7) =>
{
    lock (store)
    {
        if (PlugOf(http, id) is not { } plug) return NotFound();
        long since = DateTimeOffset.UtcNow.AddDays(-days).ToUnixTimeMilliseconds();
        return Ok(new { events = plug.History.Where(e => e.At >= since).OrderByDescending(e => e.At) });
    }
});

user.MapGet("devices/{id:int}/schedules", (HttpContext http, int id) =>
{
    lock (store)
        return PlugOf(http, id) is null ? NotFound() : Ok(new { schedules = store.Schedules.Where(s => s.DeviceId == id) });
});

user.MapPost("devices/{id:int}/schedules", (HttpContext http, int id, ScheduleRequest body) =>
{
    lock (store)
    {
        if (PlugOf(http, id) is null) return NotFound();
        if (!Regex.IsMatch(body.TimeOfDay ?? "", "^([01][0-9]|2[0-3]):[0-5][0-9]$"))
            return Error(400, "Give the time as HH:mm, for example 07:30.");
        var days = (body.DaysOfWeek ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (days.Length == 0 || days.Except(week).Any())
            return Error(400, "Choose at least one day of mon, tue, wed, thu, fri, sat and sun.");
        if (body.Action is not ("on" or "off")) return Error(400, "A schedule turns the plug on or off.");
        var schedule = new Schedule
        {
            Id = ++store.LastId, DeviceId = id, Name = body.Name, Action = body.Action,
            DaysOfWeek = string.Join(',', days), TimeOfDay = body.TimeOfDay!, IsEnabled = body.IsEnabled == 0 ? 0 : 1,
        };
        store.Schedules.Add(schedule);
        return Ok(schedule);
    }
});

user.MapPatch("schedules/{id:int}", (HttpContext http, int id, EnabledRequest body) =>
{
    lock (store)
    {
        if (ScheduleOf(http, id) is not { } schedule) return NotFound();
        schedule.IsEnabled = body.IsEnabled == 0 ? 0 : 1;
        return Ok(schedule);
    }
});

user.MapDelete("schedules/{id:int}", (HttpContext http, int id) =>
{
    lock (store)
        return ScheduleOf(http, id) is { } schedule && store.Schedules.Remove(schedule) ? Results.NoContent() : NotFound();
});

user.MapPut("devices/{id:int}/battery-rule", (HttpContext http, int id, BatteryRule body) =>
{
    lock (store)
    {
        if (PlugOf(http, id) is not { } plug) return NotFound();
        if (body.LowThresholdPct >= body.HighThresholdPct)
            return Error(400, "The level to start charging at must be below the level to stop at.");
        plug.Rule = body;
        return Ok(new { rule = body });
    }
});

app.Run();

static Account Caller(HttpContext http) => (Account)http.Items[nameof(Account)]!;
static Plug? PlugOf(HttpContext http, int id) => Caller(http).Plugs.Find(p => p.Id == id);
Schedule? ScheduleOf(HttpContext http, int id) =>
    store.Schedules.Find(s => s.Id == id && PlugOf(http, s.DeviceId) is not null);
static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
static IResult NotFound() => Error(404, "That isn't on your account.");
// Written while the store is locked, so that no switch changes a plug halfway through.
IResult Ok(object value) => Results.Content(JsonSerializer.Serialize(value, json), "application/json");

sealed record Credentials(string? Email, string? Password);
sealed record SwitchRequest(bool On, string? Source);
sealed record ScheduleRequest(string? Name, string? Action, string? DaysOfWeek, string? TimeOfDay, int IsEnabled = 1);
sealed record EnabledRequest(int IsEnabled);
sealed record BatteryRule(int Enabled, int HighThresholdPct, int LowThresholdPct);
sealed record HistoryEvent(long At, string Event, string? Source);
sealed record Account(int Id, string Email, string Password, List<Plug> Plugs);

sealed class Plug
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? VendorLabel { get; set; }
    public Dictionary<string, bool>? Capabilities { get; set; }
    public int IsOnline { get; set; }
    public JsonObject LastStatus { get; set; } = [];
    public string? LastStatusAt { get; set; }
    public string TuyaDeviceId { get; set; } = "";
    [JsonIgnore] public List<HistoryEvent> History { get; } = [];
    [JsonIgnore] public BatteryRule? Rule { get; set; }
}

sealed class Schedule
{
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public string? Name { get; set; }
    public string Action { get; set; } = "";
    public string DaysOfWeek { get; set; } = "";
    public string TimeOfDay { get; set; } = "";
    public int IsEnabled { get; set; }
}

/// <summary>All accounts' data; callers lock it.</summary>
sealed class Store(string plugsJson, JsonSerializerOptions json)
{
    public List<Account> Accounts { get; } = [];
    public Dictionary<string, Account> Tokens { get; } = [];
    public List<Schedule> Schedules { get; } = [];
    /// <summary>One counter for accounts, plugs and schedules, so no two plugs share an id.</summary>
    public int LastId;

    public Account NewAccount(string email, string password)
    {
        var account = new Account(++LastId, email, password, JsonSerializer.Deserialize<List<Plug>>(plugsJson, json)!);
        foreach (var plug in account.Plugs) plug.Id = ++LastId;
        Accounts.Add(account);
        return account;
    }

    public object SignIn(Account account)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        Tokens[token] = account;
        return new { token, userId = account.Id };
    }
}
