namespace Harmony.Share;

/// <summary>
/// Configuration for notification light.
/// </summary>
/// <param name="Enabled">Whether the light is enabled. Defaults to true.</param>
/// <param name="Color">The color of the light. Defaults to empty string.</param>
/// <param name="Intensity">The intensity of the light. Defaults to 100.</param>
public sealed record NotificationLight(
    bool Enabled = true,
    string Color = "",
    int Intensity = 100
);
