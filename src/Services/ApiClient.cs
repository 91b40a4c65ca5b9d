using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SPlug.Desktop.Services;

/// <summary>
/// A failed server call. Message is what the user reads: the server's own sentence, or a plain one
/// when the server couldn't be reached (Status is then 0).
/// </summary>
public sealed class ApiException(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
    /// <summary>The token is missing or no longer accepted: the session is over.</summary>
    public bool IsUnauthorized => Status == HttpStatusCode.Unauthorized;
}

/// <summary>
/// The SPlug server's calls (shared/api.md). Every failure comes out as ApiException, since the
/// monitor, the windows and battery automation catch only that.
/// </summary>
public sealed class ApiClient
{
    /// <summary>SPLUG_SERVER, ending in /api/v1/; without it, the stand-in on this machine.</summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable("SPLUG_SERVER") is { Length: > 0 } url ? url : "http://127.0.0.1:5080/api/v1/";

    // A poll must not hang for HttpClient's default 100 s, as a running refresh blocks the next.
    private readonly HttpClient _http = new() { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Sent as the bearer token on every call but register and login.</summary>
    public string? Token { get; set; }

    public Task<AuthResponse> LoginAsync(string email, string password) =>
        SendAsync<AuthResponse>(HttpMethod.Post, "auth/login", new { email, password });

    public Task<AuthResponse> RegisterAsync(string email, string password) =>
        SendAsync<AuthResponse>(HttpMethod.Post, "auth/register", new { email, password });

    /// <summary>Failures are ignored: signing out goes on locally whatever the server says.</summary>
    public async Task LogoutAsync()
    {
        try { await SendAsync(HttpMethod.Post, "auth/logout"); }
        catch (ApiException) { }
    }

    /// <summary>maxAgeSeconds is how old a cached plug status may be; 0 asks the plugs live.</summary>
    public async Task<List<DeviceDto>> DevicesAsync(int maxAgeSeconds) =>
        (await SendAsync<DeviceListResponse>(HttpMethod.Get, $"devices?max_age={maxAgeSeconds}")).Devices;

    public Task SwitchAsync(int deviceId, bool on, string source) =>
        SendAsync(HttpMethod.Post, $"devices/{deviceId}/switch", new { on, source });

    public async Task<List<HistoryEvent>> HistoryAsync(int deviceId, int days) =>
        (await SendAsync<HistoryResponse>(HttpMethod.Get, $"devices/{deviceId}/history?days={days}")).Events;

    public async Task<List<ScheduleDto>> SchedulesAsync(int deviceId) =>
        (await SendAsync<ScheduleListResponse>(HttpMethod.Get, $"devices/{deviceId}/schedules")).Schedules;

    /// <summary>daysOfWeek is a comma list of mon…sun; timeOfDay is HH:mm.</summary>
    public Task<ScheduleDto> CreateScheduleAsync(int deviceId, string? name, string action, string daysOfWeek, string timeOfDay) =>
        SendAsync<ScheduleDto>(HttpMethod.Post, $"devices/{deviceId}/schedules",
            new { name, action, daysOfWeek, timeOfDay, isEnabled = 1 });

    public Task<ScheduleDto> SetScheduleEnabledAsync(int scheduleId, bool enabled) =>
        SendAsync<ScheduleDto>(HttpMethod.Patch, $"schedules/{scheduleId}", new { isEnabled = enabled ? 1 : 0 });

    public Task DeleteScheduleAsync(int scheduleId) => SendAsync(HttpMethod.Delete, $"schedules/{scheduleId}");

    public async Task<BatteryRuleDto?> SaveBatteryRuleAsync(int deviceId, bool enabled, int high, int low) =>
        (await SendAsync<BatteryRuleResponse>(HttpMethod.Put, $"devices/{deviceId}/battery-rule",
            new { enabled = enabled ? 1 : 0, highThresholdPct = high, lowThresholdPct = low })).Rule;

    private async Task SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var response = await ReceiveAsync(method, path, body);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var response = await ReceiveAsync(method, path, body);
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(Json.Options) ?? throw new JsonException("Empty answer.");
        }
        catch (JsonException)
        {
            throw new ApiException(response.StatusCode, "The SPlug server sent an answer this app can't read.");
        }
    }

    /// <summary>Sends one call and returns its answer when the status is a success.</summary>
    private async Task<HttpResponseMessage> ReceiveAsync(HttpMethod method, string path, object? body)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json.Options);
        if (Token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request);
        }
        catch (HttpRequestException)
        {
            throw new ApiException(0, "Can't reach the SPlug server. Check your internet connection and try again.");
        }
        catch (TaskCanceledException)
        {
            throw new ApiException(0, "The SPlug server didn't answer in time. Try again in a moment.");
        }
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            string? error = null;
            try { error = (await response.Content.ReadFromJsonAsync<ErrorResponse>(Json.Options))?.Error; }
            catch (JsonException) { }   // no error body: the status speaks for itself
            throw new ApiException(response.StatusCode,
                error ?? $"The SPlug server couldn't do that ({(int)response.StatusCode} {response.ReasonPhrase}).");
        }
    }
}
