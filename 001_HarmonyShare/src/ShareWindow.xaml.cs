/*
 * Receives the JSON messages that the hosted WebView2 page posts and dispatches each one by its
 * "type" field to tray, toast, overlay, settings, update and native capture handlers. Startup runs
 * in two steps: the window is first placed offscreen, and then the page's "ready" message finishes
 * the bootstrap, while ShowBrowserFailure covers the failure path. The fields sharing, preparing,
 * authenticated, settings, fileToastId and activeChatSession are written here and read elsewhere
 * in the window. Stream status messages drive the host chat window, the rheel timer and hook, and
 * the streamStatus display. Settings messages rebuild or copy the ShareSettings record, save it,
 * and echo it back to the page.
 */
using System.Text.Json;
using System.Windows;
using Harmony.Desktop;

namespace Harmony.Share;

public partial class ShareWindow
{
    /// <summary>
    /// Runs once per posted message. An unknown type matches no case and is ignored. Every
    /// exception thrown during the synchronous handling is caught at the bottom and logged, so one
    /// malformed message does not stop the handling of later ones.
    /// </summary>
    private void OnWebMessage(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var root = document.RootElement;
            var type = ReadString(root, "type");
            // Types other than overlay-cursors and overlay-chat leave a log line on arrival.
            if (type is not "overlay-cursors" and not "overlay-chat") NativeGStreamerPublisher.LogDiagnostic($"Shell message received: {type}");
            switch (type)
            {
                case "native-debug":
                    NativeGStreamerPublisher.LogDiagnostic($"Web UI: {ReadString(root, "message")}");
                    break;
                case "ready":
                    // The browser is flagged ready before anything is sent. Glass state is
                    // replayed only when it is active, with glass-hidden added if the window is
                    // not visible. Pending paths are sent after settings.
                    browserReady = true;
                    CompleteBrowserBootstrap();
                    trayIcon.Text = "Harmony Share";
                    SendSettings();
                    CheckHarmony2Update();
                    if (glassActive)
                    {
                        SendCommand("glass-state", new { enabled = true });
                        if (!IsVisible) SendCommand("glass-hidden");
                    }
                    SendPendingPaths();
                    break;
                case "status":
                    preparing = ReadBool(root, "preparing");
                    // Preparing overrides sharing. For example, preparing=true with sharing=true
                    // leaves sharing false, so the tray text below reads "preparing" rather than
                    // "sharing".
                    sharing = ReadBool(root, "sharing") && !preparing;
                    paused = ReadBool(root, "paused");
                    transferring = ReadBool(root, "transferring");
                    // Precedence runs sharing (paused or not), then preparing, then transferring,
                    // then ready.
                    trayIcon.Text = sharing ? (paused ? "Harmony Share — paused" : "Harmony Share — sharing") : preparing ? "Harmony Share — preparing" : transferring ? "Harmony Share — transferring" : "Harmony Share — ready";
                    var replacedIcon = trayIcon.Icon;
                    // The icon is re-extracted from the running executable, and the previous icon
                    // is kept if extraction returns null. The old icon is disposed only when a
                    // different instance replaced it, so the icon on display is never disposed.
                    trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? replacedIcon;
                    if (trayIcon.Icon != replacedIcon) replacedIcon?.Dispose();
                    RefreshMenuState();
                    if (!sharing && !preparing) streamStatus.HideStatus();
                    break;
                case "stream-status":
                    UpdateStreamStatus(root);
                    break;
                case "host-chat-open":
                    OpenHostChat(root);
                    break;
                case "notify":
                    Notify(ReadString(root, "title", "Harmony Share"), ReadString(root, "message"));
                    break;
                case "copy-text":
                    var shareText = ReadString(root, "text");
                    // Missing or whitespace-only text leaves the clipboard untouched and shows no
                    // notification.
                    if (!string.IsNullOrWhiteSpace(shareText))
                    {
                        System.Windows.Clipboard.SetText(shareText);
                        Notify(ReadString(root, "title", "Link copied"), ReadString(root, "message", "Anyone with the link can watch this active stream."));
                    }
                    break;
                case "share-toast":
                    var sessionId = ReadString(root, "sessionId");
                    var phoneShare = ReadBool(root, "phone");
                    // A phone share opens the share viewer. Any other share shows this window and
                    // asks the page to open the session. Both lambdas capture sessionId for when
                    // the toast button is pressed.
                    Action openShare = phoneShare ? () => OpenShareViewer(sessionId) : () => { Show(); SendCommand("open-session", new { sessionId }); };
                    ShowToast(phoneShare ? "Your phone started sharing" : $"{ReadString(root, "owner", "Someone")} is sharing", ReadString(root, "message", phoneShare ? "Phone screen is live." : "Screen share"), phoneShare ? "Connect" : "View", openShare);
                    break;
                case "auth-state":
                    authenticated = ReadBool(root, "authenticated");
                    var diagnosticUsername = ReadString(root, "username");
                    if (!string.IsNullOrWhiteSpace(diagnosticUsername)) SaveDiagnosticUsername(diagnosticUsername);
                    RefreshMenuState();
                    break;
                case "capture-diagnostic":
                    NativeGStreamerPublisher.LogDiagnostic($"Capture diagnostic ({ReadString(root, "stage", "failure")}): {ReadString(root, "message")}");
                    ReportStartupFailureAsync("capture-" + ReadString(root, "stage", "failure"), new InvalidOperationException(ReadString(root, "message", "Native capture failed.")));
                    break;
                case "file-toast":
                    var fileId = ReadString(root, "id");
                    var fileName = ReadString(root, "name", "Harmony file");
                    var suggestedName = ReadString(root, "suggestedName");
                    // Folder picking is chosen only when "pick" is exactly "folder". Any other
                    // value, or none, means a file target.
                    var pickFolder = ReadString(root, "pick") == "folder";
                    Action saveFile = () => SaveFromToast(fileId, fileName, suggestedName, pickFolder);
                    var fileTitle = ReadString(root, "title", $"{ReadString(root, "uploader", "Someone")} sent a file");
                    ShowToast(fileTitle, fileName, "Save…", saveFile);
                    // Records which file the open toast belongs to, so that file-toast-gone closes
                    // the toast only for the same id.
                    fileToastId = fileId;
                    break;
                case "file-toast-gone":
                    if (toast is not null && fileToastId == ReadString(root, "id")) toast.Close();
                    break;
                case "save-file-to-result":
                    OnToastSaveResult(ReadString(root, "id"), ReadBool(root, "ok"));
                    break;
                case "pick-save-target":
                    var saveRequestId = ReadString(root, "id");
                    var saveRequestName = ReadString(root, "name", "Harmony file");
                    // The request is refused unless the user is signed in and the message source
                    // has the same scheme, host and port as App.ServerUri, compared through
                    // GetLeftPart(UriPartial.Authority). A page from a different host yields a
                    // different authority string and gets the error reply.
                    if (!authenticated || !Uri.TryCreate(e.Source, UriKind.Absolute, out var requestUri) || requestUri.GetLeftPart(UriPartial.Authority) != App.ServerUri.GetLeftPart(UriPartial.Authority))
                    {
                        SendCommand("file-save-target", new { id = saveRequestId, status = "error", message = "Sign in to Harmony before saving this file." });
                        break;
                    }
                    // BeginInvoke queues the picker on the dispatcher, so it opens after this
                    // handler has returned rather than inside the WebView2 event callback.
                    Dispatcher.BeginInvoke(new Action(() => PickSaveTarget(saveRequestId, saveRequestName)));
                    break;
                case "file-save-target-finished":
                    CompletePickedSave(ReadString(root, "id"), ReadBool(root, "ok"));
                    break;
                case "transfer-progress":
                    UpdateTransferToast(root);
                    break;
                case "join-request-alert":
                    ShowPanel();
                    break;
                case "active-shares":
                    UpdateActiveShares(root);
                    break;
                case "overlay-enable":
                    // When the message has no "capture" object, capture is default(JsonElement),
                    // and that default is still passed to each reader below.
                    var capture = root.TryGetProperty("capture", out var captureValue) ? captureValue : default;
                    overlay.SetEnabled(ReadBool(root, "enabled"), ReadString(capture, "displaySurface"), ReadString(capture, "label"), ReadString(capture, "deviceId"), ReadInt(capture, "width"), ReadInt(capture, "height"), windowHandle);
                    break;
                case "overlay-cursors":
                    // A missing or non-array "cursors" is ignored. Each array entry updates one
                    // cursor, with defaults filling in absent fields.
                    if (!root.TryGetProperty("cursors", out var cursors) || cursors.ValueKind != JsonValueKind.Array) break;
                    foreach (var cursor in cursors.EnumerateArray())
                        overlay.UpdateCursor(ReadString(cursor, "username", "Friend"), ReadString(cursor, "color", "#58A6FF"), ReadString(cursor, "kind", "cursor"), ReadDouble(cursor, "x"), ReadDouble(cursor, "y"), ReadString(cursor, "pointerType", "mouse"));
                    break;
                case "overlay-hide-cursor":
                    overlay.HideCursor(ReadString(root, "username"));
                    break;
                case "overlay-chat":
                    overlay.UpdateChat(ReadString(root, "username"), ReadString(root, "color", "#8CBCE0"), ReadString(root, "text"), ReadBool(root, "typing"), ReadDouble(root, "x"), ReadDouble(root, "y"), ReadBool(root, "fixed"));
                    break;
                case "overlay-typing":
                    overlay.UpdateTyping(ReadString(root, "username"), ReadString(root, "color", "#8CBCE0"), ReadBool(root, "active"), ReadDouble(root, "x"), ReadDouble(root, "y"));
                    break;
                case "overlay-clear-chat":
                    overlay.ClearChat(ReadString(root, "username"));
                    break;
                case "settings-save":
                    SaveSettings(root);
                    ApplyGlassBackdrop();
                    break;
                case "glass-unavailable":
                    DisableGlass(ReadString(root, "reason", "page renderer unavailable"));
                    break;
                case "glass-signal":
                    // The signal applies only while glass is active and "color" is an array of
                    // exactly three items. A non-numeric item makes GetDouble throw, which the
                    // outer catch logs. Intensity falls back to 1 when it is missing, non-numeric,
                    // NaN or infinite.
                    if (glassActive && root.TryGetProperty("color", out var glassColor) && glassColor.ValueKind == JsonValueKind.Array && glassColor.GetArrayLength() == 3)
                        streamStatus.Signal(glassColor[0].GetDouble(), glassColor[1].GetDouble(), glassColor[2].GetDouble(),
                            root.TryGetProperty("intensity", out var intensity) && intensity.TryGetDouble(out var level) && double.IsFinite(level) ? level : 1);
                    break;
                case "glass-buffer-request":
                    // Zeroing the cached buffer size and setting glassRefreshOnce to 1 asks for
                    // one fresh buffer. Interlocked.Exchange writes the flag atomically.
                    glassBufferWidth = glassBufferHeight = 0;
                    Interlocked.Exchange(ref glassRefreshOnce, 1);
                    break;
                case "settings-glass":
                    // The with expression copies the record with only GlassPanel changed. The copy
                    // is then saved, the backdrop is reapplied, and the page receives the
                    // settings.
                    settings = settings with { GlassPanel = ReadBool(root, "enabled") };
                    settings.Save();
                    ApplyGlassBackdrop();
                    SendSettings();
                    break;
                case "stream-audio-setting":
                    // A missing "enabled" keeps the current value. The stored value is echoed back
                    // so the page shows what was saved.
                    settings = settings with { PublicStreamAudio = ReadBool(root, "enabled", settings.PublicStreamAudio) };
                    settings.Save();
                    SendCommand("stream-audio-setting", new { enabled = settings.PublicStreamAudio });
                    break;
                case "settings-tab-state":
                    settingsTabs.SetActive(ReadString(root, "name", "general"));
                    break;
                case "hotkey-recording":
                    SetHotkeyRecording(ReadBool(root, "active"));
                    break;
                case "settings-size":
                    ResizeForSettings(root);
                    break;
                case "settings-opening":
                    BeginSettingsTransition();
                    CheckHarmony2Update(force: true);
                    break;
                case "panel-size":
                    ResizeForPanel(root);
                    break;
                case "notification-sound":
                    NotificationSounds.Play(ReadString(root, "action"));
                    break;
                case "notification-setting":
                    settings = settings with
                    {
                        NotificationSoundsEnabled = ReadBool(root, "enabled"),
                        NotificationVolume = Math.Clamp(ReadDouble(root, "volume"), 0, 1)
                    };
                    settings.Save();
                    // The == true comparison passes true only when the stored value is exactly
                    // true.
                    NotificationSounds.Configure(settings.NotificationSoundsEnabled == true, settings.NotificationVolume);
                    break;
                case "open-harmony":
                    OpenHarmony(ReadString(root, "path"));
                    break;
                case "check-updates":
                    // Passes true for a check the user asked for. The background variant below
                    // passes false.
                    CheckForUpdates(true);
                    break;
                case "install-harmony2":
                    InstallHarmony2(ReadBool(root, "update"));
                    break;
                case "check-updates-background":
                    CheckForUpdates(false);
                    break;
                case "install-update":
                    DownloadAndInstall();
                    break;
                case "install-update-idle":
                    // The flag is set before InstallWhenIdle runs. remind-update clears it again.
                    installWhenIdle = true;
                    InstallWhenIdle();
                    break;
                case "remind-update":
                    installWhenIdle = false;
                    break;
                case "recent-recipients":
                        UpdateRecentRecipients(root);
                        break;
                    case "window-list":
                        SendNativeSourceListAsync();
                        break;
                    case "capture-active-window":
                        // Clone copies the element out of the JsonDocument, which is disposed when
                        // this handler returns while the asynchronous capture starter may still be
                        // reading it. The returned task is discarded, and RunCaptureCommand
                        // observes its failures.
                        _ = RunCaptureCommand(StartActiveWindowCapture(root.Clone()), "capture-active-window");
                        break;
                    case "capture-browser-window":
                        _ = RunCaptureCommand(StartBrowserWindowCapture(root.Clone()), "capture-browser-window");
                        break;
                    case "capture-entire-screen":
                        _ = RunCaptureCommand(StartNativeScreenPublisherAsync(root.Clone()), "capture-entire-screen");
                        break;
                    case "capture-android-usb":
                        _ = RunCaptureCommand(StartAndroidUsbCapture(root.Clone()), "capture-android-usb");
                        break;
                    case "capture-stop":
                        StopNativeCaptureAndReport();
                        break;
                    case "capture-pause":
                        SetNativeCapturePaused(ReadBool(root, "paused"));
                        break;
                    case "hide":
                        HidePanel();
                        break;
                case "quit":
                    Quit();
                    break;
            }
        }
        catch (Exception ex) { NativeGStreamerPublisher.LogDiagnostic($"Shell message failed: {ex}"); }
    }

    /// <summary>
    /// Awaits a capture task that the message handler discarded, so this is where its exceptions
    /// are observed. A failure is logged, reported under a "capture-command-" tag together with the
    /// command name, and the page gets a generic capture-failed message. Successful completion
    /// sends nothing.
    /// </summary>
    private async Task RunCaptureCommand(Task operation, string command)
    {
        try { await operation; }
        catch (Exception ex)
        {
            NativeGStreamerPublisher.LogDiagnostic($"{command} failed: {ex}");
            ReportStartupFailureAsync("capture-command-" + command, ex);
            SendCommand("capture-failed", new { message = "Harmony could not change the capture source. Please try again." });
        }
    }
    /// <summary>
    /// Places the window to the left of the whole virtual screen by its own width plus 800 pixels,
    /// and stops it from taking focus when shown. For example, with VirtualScreenLeft 0 and Width
    /// 400, Left becomes -1200, which is fully outside the desktop.
    /// </summary>
    private void PrepareBrowserBootstrapWindow()
    {
        ShowActivated = false;
        WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
        Left = SystemParameters.VirtualScreenLeft - Width - 800;
        Top = SystemParameters.VirtualScreenTop;
        NativeGStreamerPublisher.LogDiagnostic($"Preparing offscreen WebView2 host at {Left},{Top}.");
    }

    /// <summary>
    /// Runs on the page's "ready" message. The timeout timer is stopped first so it cannot report a
    /// failure after success. If no panel was requested during bootstrap, the window hides and the
    /// surface refresh is skipped.
    /// </summary>
    private void CompleteBrowserBootstrap()
    {
        browserReadyTimeoutTimer.Stop();
        browserBootstrapPending = false;
        LoadingPanel.Visibility = Visibility.Collapsed;
        ShowActivated = true;
        NativeGStreamerPublisher.LogDiagnostic($"Browser bootstrap completed; panelRequested={panelRequestedDuringBootstrap}.");
        if (!panelRequestedDuringBootstrap) { Hide(); return; }
        RefreshBrowserSurface();
    }

    /// <summary>
    /// Failure counterpart of CompleteBrowserBootstrap. It stops the same timer, shows the loading
    /// panel with the error, and keeps the window visible only when the panel was requested during
    /// bootstrap.
    /// </summary>
    private void ShowBrowserFailure(string message)
    {
        browserReadyTimeoutTimer.Stop();
        browserBootstrapPending = false;
        ShowActivated = true;
        LoadingTitle.Text = "Harmony Share could not start";
        LoadingMessage.Text = message;
        LoadingPanel.Visibility = Visibility.Visible;
        NativeGStreamerPublisher.LogDiagnostic($"Browser failure shown: {message}");
        if (!panelRequestedDuringBootstrap) Hide();
    }

    /// <summary>
    /// Applies a stream-status message. An inactive stream clears the chat session, the rheel hook,
    /// timer and state, the host chat window and the status display.
    /// </summary>
    private void UpdateStreamStatus(JsonElement root)
    {
        if (!ReadBool(root, "active"))
        {
            activeChatSession = "";
            RemoveRheelWheelHook();
            rheelTimer.Stop();
            rheel.Reset();
            // The field is cleared before EndHostChat runs, so the field is already null during
            // that call.
            var closingHostChat = hostChatWindow;
            hostChatWindow = null;
            closingHostChat?.EndHostChat();
            streamStatus.HideStatus();
            return;
        }
        var sessionId = ReadString(root, "sessionId");
        // A new session id ends the previous host chat window. The same session keeps it open.
        if (activeChatSession != sessionId && hostChatWindow is not null)
        {
            var closingHostChat = hostChatWindow;
            hostChatWindow = null;
            closingHostChat.EndHostChat();
        }
        activeChatSession = sessionId;
        // The rheel timer starts only once the stream is no longer preparing.
        if (!ReadBool(root, "preparing")) rheelTimer.Start();
        var viewers = new List<StreamViewerStatus>();
        if (root.TryGetProperty("viewers", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray())
            {
                var username = ReadString(item, "username");
                // The id falls back to the username, and entries with a blank username are
                // skipped.
                var id = ReadString(item, "id", username);
                if (string.IsNullOrWhiteSpace(username)) continue;
                viewers.Add(new StreamViewerStatus(id, username, ReadBool(item, "cursorMuted"), ReadBool(item, "chatMuted"),
                    ReadString(item, "activeStreamId"), ReadString(item, "color", "#E2ECF3")));
            }
        // When the message omits "audioEnabled", the stored PublicStreamAudio setting is used.
        streamStatus.UpdateStatus(ReadString(root, "title", "Sharing your screen"), ReadLong(root, "startedAt"),
            ReadBool(root, "preparing"), ReadBool(root, "paused"), viewers, ReadBool(root, "audioEnabled", settings.PublicStreamAudio),
            ReadBool(root, "audioAvailable"));
    }

    /// <summary>
    /// Rebuilds the whole settings record from a settings-save message. Each field takes the value
    /// from the message and falls back to the current setting when that value is missing.
    /// NotificationSound, NotificationSoundsEnabled, NotificationVolume and LastUpdateNotice are
    /// always carried over unchanged.
    /// </summary>
    private void SaveSettings(JsonElement root)
    {
        var previousChannel = settings.UpdateChannel;
        // The channel is normalized before the comparison, so a value that normalizes to the
        // current channel does not count as a change.
        var normalizedChannel = ShareSettings.NormalizeUpdateChannel(ReadString(root, "updateChannel", settings.UpdateChannel));
        var channelChanged = normalizedChannel != previousChannel;
        // Arguments are positional and must follow the constructor's order. Cursor behavior is
        // "fixed" only for that exact string, and anything else becomes "follow". The status fade
        // is clamped to 0–0.9, so 1.2 becomes 0.9. Rheel replies keep only string items, trimmed
        // and non-empty, take the first 50, and cut each to 240 runes, which keeps surrogate pairs
        // whole. A missing array keeps the existing replies. A channel switch stays pending if one
        // was pending already or the channel just changed.
        settings = new ShareSettings(
            ReadString(root, "hotkey", settings.Hotkey),
            ReadBool(root, "launchAtStartup", settings.LaunchAtStartup),
            ReadBool(root, "silentDownload", settings.SilentDownload),
            normalizedChannel, ReadBool(root, "prefer60Fps", settings.Prefer60Fps),
            ReadString(root, "publicHotkey", settings.PublicHotkey),
            ReadBool(root, "autoAcceptJoinRequests", settings.AutoAcceptJoinRequests),
            ReadBool(root, "publicStreamMicrophone", settings.PublicStreamMicrophone),
            ReadBool(root, "autoOpenAndroidUsb", settings.AutoOpenAndroidUsb), ReadBool(root, "publicStreamAudio", settings.PublicStreamAudio), settings.NotificationSound, settings.NotificationSoundsEnabled, settings.NotificationVolume, ReadBool(root, "autoOpenIPhoneUsb", settings.AutoOpenIPhoneUsb), ReadString(root, "streamCursorBehavior", settings.StreamCursorBehavior) == "fixed" ? "fixed" : "follow", Math.Clamp(ReadDouble(root, "streamStatusFade", settings.StreamStatusFade), 0, 0.9), ReadString(root, "rheelHotkey", settings.RheelHotkey),
            root.TryGetProperty("rheelReplies", out var replies) && replies.ValueKind == JsonValueKind.Array
                ? replies.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String).Select(value => (value.GetString() ?? "").Trim()).Where(value => value.Length > 0).Take(50).Select(value => string.Concat(value.EnumerateRunes().Take(240))).ToArray()
                : settings.RheelReplies,
            false, ReadBool(root, "sourceMatchedFrameRate", settings.UsesSourceMatchedFrameRate), channelChanged || settings.UpdateChannelSwitchPending, ReadBool(root, "glassPanel", settings.GlassPanel),
            ReadBool(root, "notificationLights", settings.NotificationLights), root.TryGetProperty("notificationLightEvents", out var notificationLightEvents) ? ShareSettings.ReadNotificationLightEvents(notificationLightEvents, settings.NotificationLightEvents) : settings.NotificationLightEvents, ReadBool(root, "updateNotifications", settings.UpdateNotifications), settings.LastUpdateNotice);
        // An unparsable rheel hotkey is replaced with "Ctrl+Alt" before saving, so the saved value
        // is always one that parses.
        if (!TryParseRheelHotkey(settings.RheelHotkey, out _, out _)) settings = settings with { RheelHotkey = "Ctrl+Alt" };
        // The record is saved before the hotkey is registered and the settings are echoed, and the
        // update channel is switched last, only when it actually changed.
        settings.Save();
        streamStatus.SetMobileFadeStrength(settings.StreamStatusFade);
        RegisterHotkey();
        SendSettings();
        if (channelChanged) SwitchUpdateChannel();
    }
}
