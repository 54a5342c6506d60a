/*
 * Starts, falls back from, pauses and stops native capture for the share window, and reports each
 * outcome to the embedded WebView2 page as a named command. TryStartNativePublisher retries itself
 * with narrower requests before it gives up. The game-hook path hands its port to that same
 * publisher and switches to window capture when the hook ends. The fields nativeCapturePublisher,
 * obsGameCapture, obsGameRequest and captureEpoch are shared across these steps, and
 * StopNativeCaptureAndReport bumps the epoch so a fallback already in flight can see that it was
 * overtaken. The rest projects the host cursor into the page, sends startup diagnostics, and
 * handles the tray menu, focus loss and closing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace Harmony.Share;

public partial class ShareWindow : Window
{
    /// <summary>
    /// These controls are built in code by InitializeComponent, not from markup, so they are null
    /// until that method has run.
    /// </summary>
    internal Border PanelFrame = null!;
    internal Microsoft.Web.WebView2.Wpf.WebView2 Browser = null!;
    internal Border LoadingPanel = null!;
    internal TextBlock LoadingTitle = null!;
    internal TextBlock LoadingMessage = null!;

    /// <summary>
    /// Puts the loading panel and the browser in one Grid, where the later child draws on top, and
    /// wraps them in PanelFrame as the window content. It also wires Deactivated and Closing, so a
    /// second call would add each handler twice.
    /// </summary>
    public void InitializeComponent()
    {
        Deactivated += Window_Deactivated;
        Closing += Window_Closing;
        Browser = new Microsoft.Web.WebView2.Wpf.WebView2();
        LoadingTitle = new TextBlock();
        LoadingMessage = new TextBlock();
        LoadingPanel = new Border
        {
            Child = new StackPanel { Children = { LoadingTitle, LoadingMessage } }
        };
        PanelFrame = new Border
        {
            Child = new Grid { Children = { Browser, LoadingPanel } }
        };
        Content = PanelFrame;
    }

    /// <summary>
    /// Returns true only after a publisher has started and "capture-started" has been sent. On
    /// failure it calls itself again with a narrower request in a fixed order: HDR off, then
    /// source-matched off, then audio off, then the legacy window path. Each of the first three
    /// retries clears the flag that caused it.
    /// </summary>
    private async Task<bool> TryStartNativePublisher(NativeCaptureRequest request, bool autoSend, bool reportFailure = true)
    {
        // The variable is declared first so the exit callback can capture it and read it when the
        // callback fires.
        NativeGStreamerPublisher? publisher = null;
        publisher = NativeGStreamerPublisher.TryCreate(request, () => OnNativePublisherExited(publisher!, request));
        if (publisher is null)
        {
            NativeGStreamerPublisher.LogDiagnostic("TryStartNativePublisher: TryCreate returned null.");
            // If creation fails, only HDR and source-matched get relaxed. The audio and
            // legacy-path retries happen only after StartAsync fails.
            if (request.HdrWindow)
            {
                return await TryStartNativePublisher(request with { HdrWindow = false }, autoSend, reportFailure);
            }
            if (request.SourceMatched)
            {
                // Leaving source-matched mode also drops its frame rate: 60 if
                // settings.Prefer60Fps is set, otherwise 30.
                return await TryStartNativePublisher(request with { SourceMatched = false, FrameRate = settings.Prefer60Fps ? 60 : 30 }, autoSend, reportFailure);
            }
            if (reportFailure)
            {
                SendCommand("capture-failed", new { sessionId = request.SessionId, message = "The native capture engine is unavailable." });
            }
            return false;
        }
        // Stored before the await, so a StopNativeCapture that runs while starting is still in
        // progress finds this publisher and stops it.
        nativeCapturePublisher = publisher;
        var result = await publisher.StartAsync();
        if (!result.Started)
        {
            var error = string.IsNullOrWhiteSpace(result.Error) ? "Native publisher failed to start." : result.Error;
            // The report carries only the endpoint host, never the full URL. A URL that cannot be
            // parsed is reported as "invalid".
            var host = Uri.TryCreate(request.LiveKitUrl, UriKind.Absolute, out var uri) ? uri.Host : "invalid";
            // Not awaited. ReportStartupFailureAsync sends each stage at most once, so one report
            // goes out per source kind.
            _ = ReportStartupFailureAsync("capture-start-" + request.SourceKind, new InvalidOperationException(error + " Endpoint: " + host + "."));
            publisher.CloseSilently();
            // The field is cleared only if no newer start has replaced it during the await.
            if (ReferenceEquals(nativeCapturePublisher, publisher)) nativeCapturePublisher = null;
            if (request.HdrWindow)
            {
                NativeGStreamerPublisher.LogDiagnostic("HDR window capture could not start; using normal window capture.");
                return await TryStartNativePublisher(request with { HdrWindow = false }, autoSend, reportFailure);
            }
            if (request.SourceMatched)
            {
                NativeGStreamerPublisher.LogDiagnostic("Source-matched capture could not start; falling back to normal window capture.");
                Notify("Harmony Share", "Source-matched capture is unavailable for this window. Using normal capture.");
                return await TryStartNativePublisher(request with { SourceMatched = false, FrameRate = settings.Prefer60Fps ? 60 : 30 }, autoSend, reportFailure);
            }
            // Audio fallback clears Sound, AudioProcessId and Microphone together. The toast text
            // depends on whether per-app audio (a non-zero AudioProcessId) or a device failed.
            if (request.AudioProcessId != 0 || request.Microphone) {
                Notify("Harmony Share audio unavailable", "The selected audio source could not open. Continuing with video only.");
                ShowToast(
                    "Streaming without audio",
                    request.AudioProcessId != 0
                        ? "Windows couldn't open this app's sound, so viewers get video only. Restart the stream to try again."
                        : "Your audio device couldn't open, so viewers get video only. Restart the stream to try again.",
                    "OK",
                    () => { });
                return await TryStartNativePublisher(request with { Sound = false, AudioProcessId = 0, Microphone = false }, autoSend, reportFailure);
            }
            if (publisher.UsesD3D11WindowCapture)
            {
                NativeGStreamerPublisher.LogDiagnostic("D3D11 window capture did not start; retrying with the previous D3D12 window path.");
                return await TryStartNativePublisher(request with { UseLegacyWindowCapture = true }, autoSend, reportFailure);
            }
            // Callers that pass reportFailure false, such as the game-hook path, choose their own
            // next step.
            if (!reportFailure) return false;
            // Isolated app audio and mobile sources report a hard "capture-failed". Other sources
            // report "capture-native-fallback" with the raw error.
            var isolatedAudio = request.AudioProcessId != 0 || request.SourceKind == "mobile"; SendCommand(isolatedAudio ? "capture-failed" : "capture-native-fallback", new { sessionId = request.SessionId, message = isolatedAudio ? "Isolated window audio could not start. " + error : error });
            return false;
        }
        // A window handle selects window tracking and a screen selects monitor tracking. Any other
        // source stops a projection left over from earlier.
        if (request.SourceKind == "window" && request.WindowHandle != 0)
        {
            StartHostCursorProjection(request.SessionId, new IntPtr(request.WindowHandle));
        }
        else if (request.SourceKind == "screen")
        {
            StartHostCursorProjection(request.SessionId, request.MonitorIndex);
        }
        else
        {
            StopHostCursorProjection();
        }
        // A non-zero WindowHandle makes the kind "window" whatever SourceKind says. For example,
        // handle 1234 gives the id "window:1234"; with no handle the id is "screen:" followed by
        // MonitorIndex.
        SendCommand("capture-started", new { sessionId = request.SessionId, autoSend, encoder = result.Encoder, source = new { kind = request.WindowHandle != 0 ? "window" : request.SourceKind, label = request.Label, id = request.WindowHandle != 0 ? $"window:{request.WindowHandle}" : $"screen:{request.MonitorIndex}", width = request.SourceWidth, height = request.SourceHeight } });
        return true;
    }
    /// <summary>
    /// Once the process exists, HdrSource comes back even on failure. The exit callback moves to
    /// the dispatcher and falls back only while this process is still the active one, so a stale
    /// process that exits does nothing.
    /// </summary>
    private async Task<(bool Started, bool HdrSource)> TryStartObsGameCapture(NativeCaptureRequest request, bool autoSend)
    {
        ObsGameCaptureProcess? game = null;
        game = ObsGameCaptureProcess.TryCreate(request, () => Dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(obsGameCapture, game))
                _ = FallBackFromObsGameCapture(request);
        }));
        if (game is null) return (false, false);
        if (!await game.StartAsync()) return (false, game.HdrDisplay);

        // Set before publishing so the exit callback's ReferenceEquals check already matches while
        // the publisher starts.
        obsGameCapture = game;
        obsGameRequest = request;
        // The publisher reads the game video from game.Port. Failure here stays silent, so the
        // caller can try window capture next.
        if (await TryStartNativePublisher(request with { GameRtpPort = game.Port }, autoSend, reportFailure: false))
        {
            NativeGStreamerPublisher.LogDiagnostic("OBS game hook is publishing through LiveKit.");
            return (true, game.HdrDisplay);
        }

        obsGameCapture = null;
        obsGameRequest = null;
        await game.StopAsync();
        NativeGStreamerPublisher.LogDiagnostic("OBS game publisher failed; retrying with Windows Graphics Capture.");
        return (false, game.HdrDisplay);
    }

    /// <summary>
    /// gameFallbackInProgress stops overlapping runs, for example when the exit callback and a
    /// failed resume arrive together. The epoch is captured before the stop; if
    /// StopNativeCaptureAndReport runs during the await, the epoch changes and the restart is
    /// skipped.
    /// </summary>
    private async Task FallBackFromObsGameCapture(NativeCaptureRequest request)
    {
        if (gameFallbackInProgress || obsGameCapture is null) return;
        gameFallbackInProgress = true;
        var epoch = captureEpoch;
        // Read now because StopNativeCapture clears obsGameCapture.
        var hdrDisplay = obsGameCapture.HdrDisplay;
        try
        {
            NativeGStreamerPublisher.LogDiagnostic("OBS game hook ended; switching this stream to Windows Graphics Capture" +
                (hdrDisplay ? " with HDR tone mapping" : "") + ".");
            await StopNativeCapture();
            if (captureEpoch != epoch) return;
            // Restarts without the game port, with HDR enabled only if the game display was HDR.
            // If that restart fails, the page is told the capture ended.
            if (!await TryStartNativePublisher(request with { GameRtpPort = 0, HdrWindow = hdrDisplay }, autoSend: false, reportFailure: false))
                SendCommand("capture-ended", new { sessionId = request.SessionId });
        }
        finally
        {
            gameFallbackInProgress = false;
        }
    }

    /// <summary>
    /// With game capture active, pausing first pauses the publisher and then stops the game
    /// process. Resuming first restarts the process and falls back to window capture if it will not
    /// start. Without game capture, the native publisher is paused in preference to
    /// capturePublisher.
    /// </summary>
    private async Task SetNativeCapturePaused(bool shouldPause)
    {
        if (obsGameCapture is not null)
        {
            if (shouldPause)
            {
                if (nativeCapturePublisher is not null) await nativeCapturePublisher.SetPausedAsync(true);
                await obsGameCapture.StopAsync();
            }
            else
            {
                if (!await obsGameCapture.StartAsync())
                {
                    if (obsGameRequest is not null) await FallBackFromObsGameCapture(obsGameRequest);
                    return;
                }
                if (nativeCapturePublisher is not null) await nativeCapturePublisher.SetPausedAsync(false);
            }
            return;
        }

        if (nativeCapturePublisher is not null) await nativeCapturePublisher.SetPausedAsync(shouldPause);
        else if (capturePublisher is not null) await capturePublisher.SetPausedAsync(shouldPause);
    }

    /// <summary>
    /// Fields are cleared before any await, so exit callbacks and re-entrant calls already see no
    /// active capture. The native publisher stops before the game process it reads from.
    /// </summary>
    private async Task StopNativeCapture()
    {
        StopHostCursorProjection();
        var game = obsGameCapture;
        obsGameCapture = null;
        obsGameRequest = null;
        var nativePublisher = nativeCapturePublisher;
        nativeCapturePublisher = null;
        if (nativePublisher is not null)
        {
            await nativePublisher.StopAsync();
            nativePublisher.CloseSilently();
        }
        if (game is not null) await game.StopAsync();
        if (capturePublisher is not null)
        {
            var publisher = capturePublisher;
            capturePublisher = null;
            await publisher.StopAsync();
            publisher.CloseSilently();
        }
        androidUsbSessionId = null;
    }

    /// <summary>
    /// An empty screen bounds value together with a non-zero window handle puts PublishHostCursor
    /// into window mode.
    /// </summary>
    private void StartHostCursorProjection(string sessionId, IntPtr targetWindow)
    {
        StopHostCursorProjection();
        hostCursorSessionId = sessionId;
        hostCursorWindow = targetWindow;
        hostCursorScreenBounds = System.Drawing.Rectangle.Empty;
        StartHostCursorProjection();
    }

    /// <summary>
    /// A negative index clamps to the first monitor. An index past the last monitor returns with
    /// projection left stopped.
    /// </summary>
    private void StartHostCursorProjection(string sessionId, int monitorIndex)
    {
        StopHostCursorProjection();
        var screen = System.Windows.Forms.Screen.AllScreens.ElementAtOrDefault(Math.Max(0, monitorIndex));
        if (screen is null) return;
        hostCursorSessionId = sessionId;
        hostCursorWindow = IntPtr.Zero;
        hostCursorScreenBounds = screen.Bounds;
        StartHostCursorProjection();
    }

    /// <summary>
    /// The last point is reset to int.MinValue so the first sample always counts as a move. One
    /// publish runs at once instead of waiting for the timer.
    /// </summary>
    private void StartHostCursorProjection()
    {
        hostCursorLastPoint = new System.Drawing.Point(int.MinValue, int.MinValue);
        hostCursorLastSentAt = DateTime.MinValue;
        hostCursorProjectionTimer.Start();
        PublishHostCursor();
    }

    /// <summary>
    /// "hide" is posted only if the page was last told the cursor was visible.
    /// </summary>
    private void StopHostCursorProjection()
    {
        hostCursorProjectionTimer.Stop();
        if (hostCursorVisible && !string.IsNullOrWhiteSpace(hostCursorSessionId))
        {
            PostBrowserCommand("host-cursor", new { sessionId = hostCursorSessionId, type = "hide", width = 0, height = 0 });
        }
        hostCursorVisible = false;
        hostCursorSessionId = null;
        hostCursorWindow = IntPtr.Zero;
        hostCursorScreenBounds = System.Drawing.Rectangle.Empty;
    }

    private void PublishHostCursor()
    {
        // Projection stops on its own when the session, the cursor info, the target window or
        // usable bounds are gone.
        if (string.IsNullOrWhiteSpace(hostCursorSessionId) ||
            !GetCursorInfo(out var cursor)) { StopHostCursorProjection(); return; }

        NativeRect bounds; double dpiScale;
        if (hostCursorWindow != IntPtr.Zero)
        {
            if (!IsWindow(hostCursorWindow) || !GetWindowRect(hostCursorWindow, out bounds) ||
                bounds.Width <= 0 || bounds.Height <= 0) { StopHostCursorProjection(); return; }
            // GetDpiForWindow uses 96 as 100%, so 144 DPI gives 1.5, clamped to 0.5–4. Monitor
            // mode always reports 1.
            dpiScale = Math.Clamp(GetDpiForWindow(hostCursorWindow) / 96.0, 0.5, 4.0);
        }
        else
        {
            if (hostCursorScreenBounds.Width <= 0 || hostCursorScreenBounds.Height <= 0)
            {
                StopHostCursorProjection();
                return;
            }
            bounds = new NativeRect
            {
                Left = hostCursorScreenBounds.Left,
                Top = hostCursorScreenBounds.Top,
                Right = hostCursorScreenBounds.Right,
                Bottom = hostCursorScreenBounds.Bottom
            };
            dpiScale = 1;
        }

        // Bit 1 of the flags means the cursor is showing. Right and Bottom are exclusive edges, so
        // a cursor exactly on them counts as outside.
        var visible = (cursor.Flags & 1) != 0 &&
            cursor.Position.X >= bounds.Left && cursor.Position.X < bounds.Right &&
            cursor.Position.Y >= bounds.Top && cursor.Position.Y < bounds.Bottom;
        if (!visible)
        {
            if (hostCursorVisible) PostBrowserCommand("host-cursor", new { sessionId = hostCursorSessionId, type = "hide", width = 0, height = 0 });
            hostCursorVisible = false;
            return;
        }

        // A cursor that has not moved is re-sent at most once a second as a heartbeat. Movement is
        // sent right away.
        var now = DateTime.UtcNow;
        if (cursor.Position == hostCursorLastPoint && hostCursorVisible &&
            now - hostCursorLastSentAt < TimeSpan.FromSeconds(1)) return;
        hostCursorVisible = true;
        hostCursorLastPoint = cursor.Position;
        hostCursorLastSentAt = now;
        // Coordinates are fractions of the target. For example, Left 100, Width 800 and cursor X
        // 500 give x = 0.5.
        var x = Math.Clamp((double)(cursor.Position.X - bounds.Left) / bounds.Width, 0, 1);
        var y = Math.Clamp((double)(cursor.Position.Y - bounds.Top) / bounds.Height, 0, 1);
        PostBrowserCommand("host-cursor", new { sessionId = hostCursorSessionId, type = "cursor", x, y, width = bounds.Width, height = bounds.Height, dpiScale });
    }

    /// <summary>
    /// Posts a JSON web message, whereas SendCommand runs a script. Both drop the message silently
    /// until the browser is ready.
    /// </summary>
    private void PostBrowserCommand(string command, object payload)
    {
        if (!browserReady || Browser.CoreWebView2 is null) return;
        Browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { command, payload }));
    }

    /// <summary>
    /// Bumping the epoch before stopping cancels any game fallback still in progress.
    /// </summary>
    private async Task StopNativeCaptureAndReport()
    {
        captureEpoch++;
        await StopNativeCapture();
        SendCommand("capture-stopped");
    }

    /// <summary>
    /// Works only on the Dev channel and otherwise returns an error status at once. The installer
    /// is created once and reused, and progress reports are marshalled to the UI thread.
    /// </summary>
    private Task InstallHarmony2(bool update)
    {
        if (settings.UpdateChannel != ShareSettings.DevChannel)
        {
            SendCommand("harmony2-status", new { state = "error", message = "Harmony 2 Alpha is available on the Dev channel." });
            return Task.CompletedTask;
        }
        harmony2Installer ??= new Harmony2Installer(App.ServerUri);
        return harmony2Installer.InstallOrOpenAsync(update, (state, message, progress) =>
            Dispatcher.InvokeAsync(() => SendCommand("harmony2-status",
                new { state, message, progress, installed = Harmony2Installer.IsInstalled, installedVersion = Harmony2Installer.InstalledVersion })));
    }

    private async Task CheckHarmony2Update(bool force = false)
    {
        if (settings.UpdateChannel != ShareSettings.DevChannel || !Harmony2Installer.IsInstalled) return;
        // The timestamp is set before the network call, so other calls within a minute are skipped
        // even if this lookup fails. A null latest version sends nothing.
        if (!force && DateTime.UtcNow - harmony2CheckedAt < TimeSpan.FromMinutes(1)) return;
        harmony2CheckedAt = DateTime.UtcNow;
        harmony2Installer ??= new Harmony2Installer(App.ServerUri);
        if (await harmony2Installer.LatestVersionAsync() is not { } latest) return;
        var installed = Harmony2Installer.InstalledVersion;
        await Dispatcher.InvokeAsync(() => SendCommand("harmony2-update", new
        {
            available = Harmony2Installer.IsNewer(latest, installed),
            latest,
            installed
        }));
    }

    /// <summary>
    /// Callers cannot await or observe script failures because the method is async void. The
    /// optional call in the script makes a missing page handler a no-op.
    /// </summary>
    private async void SendCommand(string command, object? payload = null)
    {
        if (!browserReady || Browser.CoreWebView2 is null)
        {
            NativeGStreamerPublisher.LogDiagnostic($"SendCommand skipped: {command}; browserReady={browserReady} core={Browser.CoreWebView2 is not null}");
            return;
        }
        NativeGStreamerPublisher.LogDiagnostic("SendCommand executing: " + command);
        // The serialized JSON is placed directly into the script as an object literal argument.
        var json = JsonSerializer.Serialize(new { command, payload });
        await Browser.CoreWebView2.ExecuteScriptAsync($"window.harmonyShareCommand?.({json})");
    }

    private void OpenHarmony(string path = "")
    {
        var target = App.ServerUri;
        // The path is resolved against the server, and the result is used only if its host equals
        // the server host, ignoring case. An absolute URL to another host falls back to the server
        // root.
        if (!string.IsNullOrWhiteSpace(path) && Uri.TryCreate(App.ServerUri, path, out var candidate) && candidate.Host.Equals(App.ServerUri.Host, StringComparison.OrdinalIgnoreCase)) target = candidate;
        Process.Start(new ProcessStartInfo(target.ToString()) { UseShellExecute = true });
    }

    private void Notify(string title, string message)
    {
        trayIcon.BalloonTipTitle = title;
        // Long messages are cut to 240 characters before being shown in the balloon.
        trayIcon.BalloonTipText = message.Length > 240 ? message[..240] : message;
        trayIcon.ShowBalloonTip(5000);
    }

    /// <summary>
    /// Reports each stage once, with a lock on the set of stages. The installation id lives in
    /// LocalAppData\Harmony\diagnostic-id.txt and is regenerated if missing or blank. Any error is
    /// logged, never thrown.
    /// </summary>
    private async Task ReportStartupFailureAsync(string stage, Exception error)
    {
        lock (startupFailureReports)
            if (!startupFailureReports.Add(stage)) return;
        try
        {
            var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var folder = Path.Combine(localData, "Harmony");
            Directory.CreateDirectory(folder);
            var idPath = Path.Combine(folder, "diagnostic-id.txt");
            var id = File.Exists(idPath) ? File.ReadAllText(idPath).Trim() : Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(id)) id = Guid.NewGuid().ToString("N");
            File.WriteAllText(idPath, id);
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // An 8-second client timeout bounds the request. The HResult is formatted as eight hex
            // digits, so an InvalidOperationException gives 0x80131509.
            await client.PostAsJsonAsync(new Uri(App.ServerUri, "api/share-client/startup-report"), new
            {
                installationId = id,
                version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown",
                stage,
                exitCode = $"0x{error.HResult:X8}",
                message = RedactDiagnosticText(error.Message),
                runtime = BundledRuntimes.WebView2Folder == null ? "system" : "bundled",
                username = ReadDiagnosticUsername(),
                log = RedactDiagnosticText(NativeGStreamerPublisher.ReadDiagnosticTail(16 * 1024))
            });
        }
        catch (Exception diagnosticError)
        {
            NativeGStreamerPublisher.LogDiagnostic("Could not send startup diagnostic: " + diagnosticError.Message);
        }
    }

    /// <summary>
    /// Masks the value after token, secret or password followed by = or :, and the token, code and
    /// key query parameters. Only the last 16 KB is kept. For example, "password=abc def" becomes
    /// "password=[redacted] def".
    /// </summary>
    private static string RedactDiagnosticText(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        value = System.Text.RegularExpressions.Regex.Replace(value, "(?i)(token|secret|password)(\\s*[=:]\\s*)[^\\s&]+", "$1$2[redacted]");
        value = System.Text.RegularExpressions.Regex.Replace(value, "(?i)([?&](?:token|code|key)=)[^&\\s]+", "$1[redacted]");
        return value.Length <= 16 * 1024 ? value : value[^(16 * 1024)..];
    }

    private static string DiagnosticUsernamePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Harmony", "diagnostic-user.txt");
    /// <summary>
    /// Returns the trimmed name cut to 64 characters, or empty if the file is missing or
    /// unreadable.
    /// </summary>
    private static string ReadDiagnosticUsername()
    {
        try
        {
            if (!File.Exists(DiagnosticUsernamePath)) return string.Empty;
            var value = File.ReadAllText(DiagnosticUsernamePath).Trim();
            return value[..Math.Min(64, value.Length)];
        }
        catch
        {
            return string.Empty;
        }
    }
    /// <summary>
    /// Stores at most 64 characters and ignores write failures.
    /// </summary>
    private static void SaveDiagnosticUsername(string username)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DiagnosticUsernamePath)!);
            File.WriteAllText(DiagnosticUsernamePath, username[..Math.Min(64, username.Length)]);
        }
        catch
        {
            // Diagnostic metadata is optional.
        }
    }

    /// <summary>
    /// allowClose is set first so Close passes Window_Closing. Hooks, timers, child windows and
    /// publishers are released before the application shuts down.
    /// </summary>
    private void Quit()
    {
        allowClose = true;
        Harmony.Desktop.NotificationSounds.Close();
        trayIcon.Visible = false;
        UnregisterHotKey(windowHandle, HotkeyId);
        UnregisterHotKey(windowHandle, PublicHotkeyId);
        RemoveMouseHotkeyHook();
        RemoveRheelWheelHook();
        overlay.Close();
        rheelTimer.Stop();
        rheel.Close();
        hostChatWindow?.EndHostChat();
        streamStatus.Close();
        settingsTabs.Close();
        androidUsbDiscoveryTimer.Stop();
        iphoneUsbDiscoveryTimer.Stop();
        StopHostCursorProjection();
        iphoneUsb.Close();
        toast?.Close();
        capturePublisher?.CloseSilently();
        nativeCapturePublisher?.CloseSilently();
        scrcpy.CloseSilently();
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Hides the panel on focus loss unless a save picker, settings transition, click in settings,
    /// browser bootstrap or preparation is under way. Inside the grace period it re-arms
    /// panelActivationRetryTimer for the time left, at least 50 ms.
    /// </summary>
    private void Window_Deactivated(object sender, EventArgs e)
    {
        trayMenu.Close();
        if (savePickerOpen)
        {
            return;
        }
        if (settingsTransitionHidden)
        {
            return;
        }
        if (settingsOpenState && settingsTabs.ContainsScreenPoint(System.Windows.Forms.Cursor.Position))
        {
            return;
        }
        if (browserBootstrapPending)
        {
            return;
        }
        var remaining = panelDismissArmedAt - DateTime.UtcNow;
        NativeGStreamerPublisher.LogDiagnostic($"Panel deactivated: visible={IsVisible} preparing={preparing} graceMs={Math.Max(0, remaining.TotalMilliseconds):F0}");
        if (preparing)
        {
            return;
        }
        if (remaining > TimeSpan.Zero)
        {
            panelActivationRetryTimer.Stop();
            panelActivationRetryTimer.Interval = remaining < TimeSpan.FromMilliseconds(50) ? TimeSpan.FromMilliseconds(50) : remaining;
            panelActivationRetryTimer.Start();
            return;
        }
        HidePanel();
    }

    /// <summary>
    /// Unless Quit has set allowClose, closing only hides the window.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (allowClose)
            return;
        e.Cancel = true;
        HidePanel();
    }

    /// <summary>
    /// Each reader returns its fallback when the element is not an object, the property is missing
    /// or the value has the wrong kind. ReadInt also falls back on fractional or out-of-range
    /// numbers.
    /// </summary>
    private static string ReadString(JsonElement element, string property, string fallback = "") =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
    private static int ReadInt(JsonElement element, string property, int fallback = 0) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.TryGetInt32(out var result) ? result : fallback;
    private static long ReadLong(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.TryGetInt64(out var result) ? result : 0;
    private static double ReadDouble(JsonElement element, string property, double fallback = 0) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.TryGetDouble(out var result) ? result : fallback;
    /// <summary>
    /// Accepts JSON booleans and also strings that bool.TryParse reads, such as "True".
    /// </summary>
    private static bool ReadBool(JsonElement element, string property, bool fallback = false) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
                _ => fallback
            }
            : fallback;

    private static bool GetCursorInfo(out CursorInfo cursor)
    {
        // The native call needs Size set to the structure size before it runs.
        cursor = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        return GetCursorInfoNative(ref cursor);
    }

    private void QuickShareMenuItem_Click(object? sender, EventArgs e)
    {
        // Quick share sends the foreground target captured when the menu item is clicked.
        ShowAndCommand("quick-share", CaptureForegroundTarget());
    }

    private void SendFilesMenuItem_Click(object? sender, EventArgs e)
    {
        ShowAndCommand("send-files", null);
    }

    private void PhoneViewerMenuItem_Click(object? sender, EventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(phoneSessionId))
            OpenShareViewer(phoneSessionId);
    }

    private void PauseMenuItem_Click(object? sender, EventArgs e)
    {
        SendCommand(paused ? "resume-share" : "pause-share");
    }

    private void StopMenuItem_Click(object? sender, EventArgs e)
    {
        SendCommand("stop-share");
    }

    private async void CheckUpdatesMenuItem_Click(object? sender, EventArgs e)
    {
        await CheckForUpdates(true);
    }

    private void OpenHarmonyMenuItem_Click(object? sender, EventArgs e)
    {
        SendCommand("open-harmony");
    }

    private void SettingsMenuItem_Click(object? sender, EventArgs e)
    {
        ShowAndCommand("settings", null);
    }

    private void AccountMenuItem_Click(object? sender, EventArgs e)
    {
        ShowAndCommand(authenticated ? "sign-out" : "sign-in", null);
    }

    private void QuitMenuItem_Click(object? sender, EventArgs e)
    {
        Quit();
    }

    private void TrayMenu_Opening(object? sender, CancelEventArgs e)
    {
        RefreshMenuState();
    }

    private void TrayMenu_Opened(object? sender, EventArgs e)
    {
        // Closing is held off for 850 ms after the menu opens. After that, the timer closes the
        // menu once the pointer is outside it and all its open submenus, with no mouse button
        // pressed.
        menuDismissArmedAt = DateTime.UtcNow.AddMilliseconds(850);
        menuDismissTimer.Start();
    }

    private void TrayMenu_Closed(object? sender, ToolStripDropDownClosedEventArgs e)
    {
        menuDismissTimer.Stop();
    }

    private void MenuDismissTimer_Tick(object? sender, EventArgs e)
    {
        if (!trayMenu.Visible || DateTime.UtcNow < menuDismissArmedAt || System.Windows.Forms.Control.MouseButtons != MouseButtons.None)
            return;
        if (trayMenu.Bounds.Contains(System.Windows.Forms.Cursor.Position) ||
            trayMenu.Items.OfType<ToolStripMenuItem>().Any(item => item.DropDown.Visible && item.DropDown.Bounds.Contains(System.Windows.Forms.Cursor.Position)))
            return;
        trayMenu.Close();
    }

}
