/*
 * Holds an immutable record tying a window and process to device details.
 */
namespace Harmony.Share;

/// <summary>
/// Record equality compares all six values, including width and height.
/// </summary>
internal sealed record AndroidUsbCapture(long WindowHandle, uint ProcessId, string Serial, string Label, int Width, int Height);
