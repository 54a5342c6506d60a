/*
 * Two immutable records hold the settings for one native capture session (the source, LiveKit
 * connection, audio, video size, frame rate and bitrate) and the result of trying to start it.
 */
namespace Harmony.Share;

/// <summary>
/// A caller that leaves out GameRtpPort or any of the three trailing flags gets 0 or false.
/// </summary>
internal sealed record NativeCaptureRequest(
    string SessionId,
    string SourceKind,
    long WindowHandle,
    int MonitorIndex,
    string Label,
    string LiveKitUrl,
    string LiveKitToken,
    bool Sound,
    string Quality,
    int SourceWidth,
    int SourceHeight,
    int TargetHeight,
    int FrameRate,
    int BitrateOffset,
    uint AudioProcessId,
    bool Microphone,
    int GameRtpPort = 0,
    bool UseLegacyWindowCapture = false,
    bool SourceMatched = false,
    bool HdrWindow = false);

/// <summary>
/// A caller that passes only Started gets empty strings for Error and Encoder, not null.
/// </summary>
internal sealed record NativeCaptureStartResult(
    bool Started,
    string Error = "",
    string Encoder = "");
