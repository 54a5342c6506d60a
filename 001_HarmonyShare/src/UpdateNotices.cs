namespace Harmony.Share;

/// <summary>
/// Chooses whether update toasts should be shown.
/// </summary>
public static class UpdateNotices
{
    /// <summary>
    /// Builds the durable key for a release version.
    /// </summary>
    /// <param name="channel">The selected update channel.</param>
    /// <param name="version">The release version.</param>
    /// <returns>A stable notification key.</returns>
    public static string Key(string channel, string version) => ShareSettings.NormalizeUpdateChannel(channel) + ":" + version.Trim();

    /// <summary>
    /// Checks whether a manual refresh should show the toast.
    /// </summary>
    /// <param name="settings">Current settings.</param>
    /// <returns>True when update toasts are enabled.</returns>
    public static bool ShowRequested(ShareSettings settings) => settings.UpdateNotifications;

    /// <summary>
    /// Checks whether a newly found update should create the durable notice and toast.
    /// </summary>
    /// <param name="settings">Current settings.</param>
    /// <param name="key">Notification key from <see cref="Key"/>.</param>
    /// <returns>True when the update is new and notifications are enabled.</returns>
    public static bool ShowFound(ShareSettings settings, string key)
        => settings.UpdateNotifications
            && !string.Equals(settings.LastUpdateNotice, key, StringComparison.Ordinal);
}
