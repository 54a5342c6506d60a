/*
 * Holds the user's sharing preferences as an immutable record, stores them as JSON under the local
 * application data folder, and turns stored flags into effective values. Load goes through
 * FromJson, which normalizes the update channel, and any read or parse failure yields a default
 * record. Save writes the file through a temporary copy, then updates the Windows Run registry
 * entry to match LaunchAtStartup. ReadNotificationLightEvents rebuilds the light map from raw JSON
 * and drops malformed entries.
 */
namespace Harmony.Share;

using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

/// <summary>
/// A null SourceMatchedFrameRate means the older Experimental120Fps flag decides; changes are made
/// with with-expressions, as FromJson does.
/// </summary>
public sealed record ShareSettings(
    string Hotkey = "Ctrl+Alt+H",
    bool LaunchAtStartup = true,
    bool SilentDownload = true,
    string UpdateChannel = ShareSettings.StableChannel,
    bool Prefer60Fps = false,
    string PublicHotkey = "Ctrl+Alt+J",
    bool AutoAcceptJoinRequests = false,
    bool PublicStreamMicrophone = false,
    bool AutoOpenAndroidUsb = true,
    bool PublicStreamAudio = true,
    string NotificationSound = "off",
    bool? NotificationSoundsEnabled = null,
    double NotificationVolume = 0.5,
    bool AutoOpenIPhoneUsb = true,
    string StreamCursorBehavior = "follow",
    double StreamStatusFade = 0.40,
    string RheelHotkey = "Ctrl+Alt",
    string[]? RheelReplies = null,
    bool Experimental120Fps = false,
    bool? SourceMatchedFrameRate = null,
    bool UpdateChannelSwitchPending = false,
    bool GlassPanel = false,
    bool NotificationLights = true,
    Dictionary<string, NotificationLight>? NotificationLightEvents = null,
    bool UpdateNotifications = true,
    string? LastUpdateNotice = null)
{
    public const string StableChannel = "stable";
    public const string DevChannel = "dev";

    private static readonly Regex LightEventName = new(
        @"^[A-Za-z]{1,32}$");
    private static readonly Regex LightColor = new(
        "^#[0-9A-Fa-f]{6}$");

    /// <summary>
    /// Only "dev", after trimming and in any case, selects the dev channel, so " DEV " becomes
    /// "dev"; null, empty or unknown values such as "beta" become stable.
    /// </summary>
    public static string NormalizeUpdateChannel(string? channel)
    {
        return string.Equals(channel?.Trim(), DevChannel, StringComparison.OrdinalIgnoreCase)
            ? DevChannel
            : StableChannel;
    }

    // Legacy experimental installs fall back to the older experimental flag.
    [JsonIgnore]
    public bool UsesSourceMatchedFrameRate => SourceMatchedFrameRate ?? Experimental120Fps;

    /// <summary>
    /// Source matching wins over Prefer60Fps: with both set the rate is 144, and with neither it is
    /// 30.
    /// </summary>
    [JsonIgnore]
    public int PreferredDesktopFrameRate => UsesSourceMatchedFrameRate ? 144 : Prefer60Fps ? 60 : 30;

    /// <summary>
    /// Requests for 15, 30 or 60 pass through, and 144 passes only when source matching is on.
    /// Anything else, including the default 0, gets the preferred rate, so a request for 144 with
    /// only Prefer60Fps set returns 60.
    /// </summary>
    public int ResolveDesktopFrameRate(int requested = 0)
    {
        return requested switch
        {
            15 or 30 or 60 => requested,
            144 when UsesSourceMatchedFrameRate => requested,
            _ => PreferredDesktopFrameRate
        };
    }

    public static Dictionary<string, NotificationLight>? ReadNotificationLightEvents(
        JsonElement value,
        Dictionary<string, NotificationLight>? fallback)
    {
        // A missing or non-object value returns the caller's fallback, which may be null.
        if (value.ValueKind != JsonValueKind.Object) return fallback;

        var lights = new Dictionary<string, NotificationLight>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            // A fixed 32-entry cap keeps a crafted settings file bounded.
            if (lights.Count >= 32 ||
                property.Value.ValueKind != JsonValueKind.Object ||
                !LightEventName.IsMatch(property.Name)) continue;

            // Because && binds before ||, the light stays enabled unless an enabled or Enabled
            // property holds JSON false; the string "false" leaves it on.
            bool enabled = !property.Value.TryGetProperty("enabled", out var enabledValue) &&
                         !property.Value.TryGetProperty("Enabled", out enabledValue) ||
                         enabledValue.ValueKind != JsonValueKind.False;
            string color = (property.Value.TryGetProperty("color", out var colorValue) ||
                            property.Value.TryGetProperty("Color", out colorValue)) &&
                           colorValue.ValueKind == JsonValueKind.String
                ? colorValue.GetString() ?? ""
                : "";
            if (!property.Value.TryGetProperty("intensity", out var intensityValue) &&
                !property.Value.TryGetProperty("Intensity", out intensityValue) ||
                intensityValue.ValueKind != JsonValueKind.Number ||
                !intensityValue.TryGetDouble(out double intensityRaw) ||
                !double.IsFinite(intensityRaw))
                intensityRaw = 100;
            // A missing, non-numeric or non-finite intensity counts as 100. Clamping then rounding
            // turns 4 into 10 and 72.4 into 72.
            int intensity = (int)Math.Round(Math.Clamp(intensityRaw, 10, 100));
            // A repeated name overwrites the earlier entry without raising the count. Colors that
            // don't match #RRGGBB are stored as empty, and valid ones are uppercased.
            lights[property.Name] = new NotificationLight(
                enabled, LightColor.IsMatch(color) ? color.ToUpperInvariant() : "", intensity);
        }
        return lights;
    }

    // The local settings file can be edited or interrupted; never let it prevent startup.
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Harmony", "Share");
    private static readonly string FilePath = Path.Combine(DirectoryPath, "settings.json");

    public static ShareSettings Load()
    {
        try { return FromJson(File.ReadAllText(FilePath)); } catch { return new(); }
    }

    public static ShareSettings FromJson(string json)
    {
        // A JSON null literal deserializes to null and becomes the defaults.
        var settings = JsonSerializer.Deserialize<ShareSettings>(json) ?? new();
        return settings with { UpdateChannel = NormalizeUpdateChannel(settings.UpdateChannel) };
    }

    public void Save()
    {
        Directory.CreateDirectory(DirectoryPath);
        // Writing to a temporary file and then moving it over the old one means an interrupted
        // write can't leave a partial settings.json.
        var temporaryFile = FilePath + ".tmp";
        File.WriteAllText(temporaryFile, JsonSerializer.Serialize(
            this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporaryFile, FilePath, true);
        // Quoting the executable path and App.ServerUri keeps paths with spaces as one argument
        // each. Passing false to DeleteValue means a missing value is not an error.
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
        if (LaunchAtStartup)
            run.SetValue("Harmony Share", $"\"{Environment.ProcessPath}\" \"{App.ServerUri}\" --background");
        else run.DeleteValue("Harmony Share", false);
    }
}
