/*
 * Immutable snapshot of one stream viewer's identity, mute flags, active stream and color.
 */
namespace Harmony.Share;

/// <summary>
/// Value equality compares all six fields.
/// </summary>
public sealed record StreamViewerStatus(
    string Id,
    string Username,
    bool CursorMuted,
    bool ChatMuted = false,
    string ActiveStreamId = "",
    string Color = "#E2ECF3");
