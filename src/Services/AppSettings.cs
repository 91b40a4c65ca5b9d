using System.IO;
using System.Text.Json;

namespace SPlug.Desktop.Services;

/// <summary>
/// What the app keeps between runs, in settings.json under Folder. One instance is loaded at start
/// and shared by the windows, the monitor and battery automation.
/// </summary>
public sealed class AppSettings
{
    private static readonly object Gate = new();

    /// <summary>%APPDATA%\SPlug: the settings file and error.log.</summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SPlug");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    public string? Email { get; set; }
    /// <summary>The session token; null when signed out.</summary>
    public string? Token { get; set; }
    public bool TrayHintShown { get; set; }
    public bool AlertTones { get; set; } = true;

    public bool BatteryEnabled { get; set; }
    /// <summary>The plug that charges this PC; -1 while none is chosen.</summary>
    public int BatteryDeviceId { get; set; } = -1;
    public int HighPct { get; set; } = 100;
    public int LowPct { get; set; } = 20;
    public string? BatteryPausedReason { get; set; }
    public BatteryRuleState BatteryState { get; set; }

    /// <summary>A missing or unreadable file gives the defaults, so a damaged file never stops the
    /// app from starting.</summary>
    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json.Options) ?? new AppSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        // The UI and battery automation's timer thread both save, so writes take turns.
        lock (Gate)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json.Options));
        }
    }
}
