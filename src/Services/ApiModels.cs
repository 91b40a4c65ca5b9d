/*
 * Plain shapes for the server's JSON replies (auth, devices, history, schedules, battery rule,
 * errors), with nothing but settable properties except on DeviceDto. DeviceDto adds read-only
 * helpers that pull typed values out of its raw status map.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace SPlug.Desktop.Services;

public sealed class AuthResponse
{
    public string Token   { get; set; } = "";
    public int    UserId  { get; set; }
}

public sealed class DeviceDto
{
    public int    Id            { get; set; }
    public string Name          { get; set; } = "";
    public string? VendorLabel  { get; set; }
    public Dictionary<string, bool>? Capabilities { get; set; }
    public int    IsOnline      { get; set; }
    /// <summary>
    /// Values stay as JsonElement because a status code can hold a boolean, a number or some other
    /// kind, so the helpers below check ValueKind before reading.
    /// </summary>
    public Dictionary<string, JsonElement>? LastStatus { get; set; }
    public string? LastStatusAt { get; set; }

    public string TuyaDeviceId { get; set; } = "";

    /// <summary>
    /// Tries "switch_1" before "switch"; because the || stops at the first key found, a "switch_1"
    /// holding a non-boolean (say 1) gives null without looking at "switch".
    /// </summary>
    public bool? SwitchOn =>
        LastStatus != null && (LastStatus.TryGetValue("switch_1", out var v) || LastStatus.TryGetValue("switch", out v))
            && (v.ValueKind is JsonValueKind.True or JsonValueKind.False)
        ? v.GetBoolean() : null;

    /// <summary>
    /// Only a real JSON number counts: {"cur_power": 12} gives 12.0, while {"cur_power": "12"} or a
    /// missing code gives null.
    /// </summary>
    public double? Number(string code) =>
        LastStatus != null && LastStatus.TryGetValue(code, out var v) && v.ValueKind == JsonValueKind.Number
        ? v.GetDouble() : null;

    public bool HasEnergy => Number("cur_power") is not null;
}

public sealed class DeviceListResponse
{
    public List<DeviceDto> Devices { get; set; } = new();
}

public sealed class HistoryEvent
{
    public long    At     { get; set; }
    public string  Event  { get; set; } = "";
    public string? Source { get; set; }
}

public sealed class HistoryResponse
{
    public List<HistoryEvent> Events { get; set; } = new();
}

public sealed class ScheduleDto
{
    public int    Id        { get; set; }
    public int    DeviceId  { get; set; }
    public string? Name     { get; set; }
    public string  Action   { get; set; } = "";
    public string  DaysOfWeek { get; set; } = "";
    public string  TimeOfDay  { get; set; } = "";
    public int     IsEnabled  { get; set; }
}

public sealed class ScheduleListResponse
{
    public List<ScheduleDto> Schedules { get; set; } = new();
}

public sealed class BatteryRuleDto
{
    public int Enabled           { get; set; }
    /// <summary>
    /// These defaults stand when the reply leaves a field out.
    /// </summary>
    public int HighThresholdPct  { get; set; } = 100;
    public int LowThresholdPct   { get; set; } = 20;
}

public sealed class BatteryRuleResponse
{
    public BatteryRuleDto? Rule { get; set; }
}

public sealed class ErrorResponse
{
    public string? Error { get; set; }
}
