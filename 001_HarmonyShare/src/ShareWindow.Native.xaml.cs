/*
 * Starts a native full-screen publisher from a JSON request and reacts when a running publisher
 * exits. StartNativeScreenPublisherAsync increments captureEpoch, stops any current capture,
 * builds a NativeCaptureRequest and passes it to TryStartNativePublisher, sending
 * capture-native-fallback on bad credentials or failure. OnNativePublisherExited runs its decision
 * on the dispatcher: retry with plainer window capture, fall back from game capture, or end the
 * session. The shared nativeCapturePublisher field and captureEpoch counter let late exit
 * callbacks and pending retries detect that a newer capture has replaced them.
 */
using System.Text.Json;
using Forms = System.Windows.Forms;
using Wpf = System.Windows;

namespace Harmony.Share;

public partial class ShareWindow : Wpf.Window
{
    private sealed record GlassRegion(int Left, int Top, int Width, int Height);

    private sealed record WindowTarget(
        string Title,
        string ProcessName,
        string ApplicationName,
        uint ProcessId,
        nint Handle);

    private sealed record NativeSourceChoice(
        string SourceKind,
        string Title,
        string ApplicationName,
        string ProcessName,
        uint ProcessId,
        long WindowHandle,
        int MonitorIndex,
        int Width,
        int Height,
        bool IsGame,
        string Preview);

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        /// <summary>
        /// Clamped to zero, so a rectangle whose Right lies left of Left reports an empty width
        /// rather than a negative one; Height does the same.
        /// </summary>
        public readonly int Width => Math.Max(0, Right - Left);

        public readonly int Height => Math.Max(0, Bottom - Top);
    }

    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public nint Cursor;
        public System.Drawing.Point Position;
    }

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    private delegate nint LowLevelMouseProc(int code, nint message, nint data);

    private struct MouseHookData
    {
        public System.Drawing.Point Point;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    private void OnNativePublisherExited(NativeGStreamerPublisher publisher, NativeCaptureRequest request)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A publisher that was replaced or stopped after this exit was queued no longer owns
            // the field, so its exit is ignored.
            if (nativeCapturePublisher != publisher)
            {
                return;
            }

            if ((request.SourceMatched || request.HdrWindow) && publisher is not null)
            {
                // The returned task is not awaited; the fallback re-checks ownership itself before
                // stopping anything.
                FallBackFromSourceMatchedCapture(request, publisher);
                return;
            }

            if (request.GameRtpPort != 0 && obsGameCapture is not null)
            {
                // Uses the saved game request if there is one, otherwise this request with
                // GameRtpPort cleared to 0.
                FallBackFromObsGameCapture(obsGameRequest ?? request with { GameRtpPort = 0 });
                return;
            }

            // Reached only when no fallback applies: the failure is reported, the publisher is
            // closed and cleared, and the session is told capture ended.
            StopHostCursorProjection();
            ReportStartupFailureAsync(
                $"capture-ended-{request.SourceKind}",
                new InvalidOperationException("The native media publisher ended unexpectedly."));
            nativeCapturePublisher?.CloseSilently();
            nativeCapturePublisher = null;
            SendCommand("capture-ended", new { sessionId = request.SessionId });
        }));
    }

    private async Task FallBackFromSourceMatchedCapture(
        NativeCaptureRequest request,
        NativeGStreamerPublisher expected)
    {
        if (nativeCapturePublisher != expected)
        {
            return;
        }

        // Snapshot taken before the await so that a start arriving during StopNativeCapture can be
        // detected afterwards.
        var captureEpoch = this.captureEpoch;
        NativeGStreamerPublisher.LogDiagnostic(
            $"{(request.HdrWindow ? "HDR window" : "Source-matched")} publisher ended; retaining the session and retrying normal window capture.");
        await StopNativeCapture();
        // StartNativeScreenPublisherAsync increments captureEpoch before stopping capture, so a
        // new start during the await makes this retry abandon itself instead of replacing the
        // newer session.
        if (captureEpoch != this.captureEpoch)
        {
            return;
        }
        // The target window has closed, so there is nothing to retry against.
        if (!IsWindow(new nint(request.WindowHandle)))
        {
            SendCommand("capture-ended", new { sessionId = request.SessionId });
            return;
        }

        // An HDR window retry keeps SourceMatched and the frame rate and only clears HdrWindow; a
        // plain source-matched retry also drops matching, e.g. with Prefer60Fps off it restarts at
        // 30 fps.
        var fallback = request with
        {
            SourceMatched = request.HdrWindow ? request.SourceMatched : false,
            FrameRate = request.HdrWindow
                ? request.FrameRate
                : settings.Prefer60Fps ? 60 : 30,
            HdrWindow = false
        };
        if (!await TryStartNativePublisher(fallback, false, false))
        {
            SendCommand("capture-ended", new { sessionId = request.SessionId });
        }
    }

    private async Task StartNativeScreenPublisherAsync(JsonElement root)
    {
        // Incremented first so any pending fallback sees a changed epoch and gives up.
        captureEpoch++;
        await StopNativeCapture();

        var sessionId = ReadString(root, "sessionId", "");
        var url = ReadString(root, "url", "");
        var token = ReadString(root, "token", "");
        // Any blank credential aborts before a publisher is started.
        if (string.IsNullOrWhiteSpace(sessionId)
            || string.IsNullOrWhiteSpace(url)
            || string.IsNullOrWhiteSpace(token))
        {
            SendCommand(
                "capture-native-fallback",
                new
                {
                    sessionId,
                    message = "The native publisher did not receive valid session credentials."
                });
            return;
        }

        var monitorIndex = ReadInt(root, "monitorIndex", 0);
        // Default label example: monitorIndex 2 gives "Display 3"; 0 or a negative index gives
        // "Primary display".
        var label = ReadString(
            root,
            "label",
            monitorIndex <= 0 ? "Primary display" : $"Display {monitorIndex + 1}");
        // Negative indexes look up the first screen, and an index past the last screen yields
        // null, which is sent as width and height 0.
        var screen = Forms.Screen.AllScreens.ElementAtOrDefault(Math.Max(0, monitorIndex));
        var quality = ReadString(root, "quality", "adaptive").ToLowerInvariant();
        // Unrecognised quality values get the same 1440 cap as "balanced".
        var maxHeight = quality switch
        {
            "clarity" => 2160,
            "smooth" => 1080,
            "balanced" => 1440,
            _ => 1440
        };
        var requestedFrameRate = ReadInt(root, "framerate", 0);
        var frameRate = settings.ResolveDesktopFrameRate(requestedFrameRate);

        // The bitrate offset is clamped to -50..50, so a request of 80 is sent as 50.
        var request = new NativeCaptureRequest(
            sessionId,
            "screen",
            0,
            monitorIndex,
            label,
            url,
            token,
            ReadBool(root, "sound", false),
            quality,
            screen is null ? 0 : screen.Bounds.Width,
            screen is null ? 0 : screen.Bounds.Height,
            maxHeight,
            frameRate,
            Math.Clamp(ReadInt(root, "bitrateOffset", 0), -50, 50),
            0,
            ReadBool(root, "microphone", false),
            0,
            false,
            false,
            false);
        // The final false is also what the fallback retry passes.
        if (!await TryStartNativePublisher(request, ReadBool(root, "autoSend", false), false))
        {
            SendCommand(
                "capture-native-fallback",
                new
                {
                    sessionId,
                    message = "Native full-screen capture could not start; using the browser source picker."
                });
        }
    }
}
