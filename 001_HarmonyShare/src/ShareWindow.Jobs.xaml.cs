/*
 * Checks for and installs updates, and starts native window and Android USB captures from page
 * messages. An update check reports its result to the page through SendCommand. If a notice is
 * shown, its channel-and-version key is saved to settings. The user can offer a toast to install.
 * Installing clears the pending channel-switch flag just before handing the package over, and
 * restores the flag if anything throws. Each capture start increments captureEpoch and stops the
 * current native capture. CaptureRequest then checks the handle and session credentials and builds
 * a NativeCaptureRequest. The request goes to OBS game capture or the native publisher, and the
 * page is told when neither starts.
 */
using System.Text.Json;

namespace Harmony.Share;

public partial class ShareWindow
{
    private async Task CheckForUpdates(bool userInitiated)
    {
        var channel = settings.UpdateChannel;
        // The pending channel-switch flag is passed on, so the check knows a switch is still
        // waiting to be installed.
        var update = await updates.CheckAsync(channel, userInitiated, allowChannelDowngrade: settings.UpdateChannelSwitchPending);
        if (update is null)
        {
            // With no update, the state is "error" only when the last check failed, and "current"
            // otherwise.
            SendCommand("update-status", new { state = updates.LastOutcome == UpdateCheckOutcome.Failed ? "error" : "current", message = updates.LastCheckError, installed = updates.InstalledVersion });
            return;
        }
        SendCommand("update-status", new { state = "available", version = update.Version, notes = update.ReleaseNotes, required = update.Required, channelSwitch = updates.AvailableIsChannelSwitch, installed = updates.InstalledVersion });
        var key = UpdateNotices.Key(channel, update.Version);
        // ShowFound decides from settings and the key whether this version earns an automatic
        // notice. When it does, the key is stored as LastUpdateNotice.
        var found = UpdateNotices.ShowFound(settings, key);
        if (found)
        {
            settings = settings with { LastUpdateNotice = key };
            settings.Save();
        }
        // && binds tighter than ||, so the toast shows when a notice was found, or when the user
        // asked and ShowRequested allows it.
        if (found || userInitiated && UpdateNotices.ShowRequested(settings))
            ShowToast("Harmony Share update", $"Version {update.Version} is ready to install.", "Install", DownloadAndInstall);
    }

    /// <summary>
    /// This is async void, so every failure has to be caught here. Download errors leave
    /// channelSwitch false, so the pending flag is untouched.
    /// </summary>
    private async void DownloadAndInstall()
    {
        var channelSwitch = false;
        try
        {
            var package = await updates.DownloadAsync(new Progress<double>(progress => SendCommand("update-progress", new { progress })));
            // The channel switch is done once the switched version is handed over; it stays pending until then.
            channelSwitch = updates.AvailableIsChannelSwitch;
            if (channelSwitch)
            {
                settings = settings with { UpdateChannelSwitchPending = false };
                settings.Save();
            }
            await updates.InstallAsync(package);
        }
        catch (Exception ex)
        {
            // The flag is restored only if this run cleared it, so a failed install leaves the
            // switch pending for the next check.
            if (channelSwitch)
            {
                settings = settings with { UpdateChannelSwitchPending = true };
                settings.Save();
            }
            NativeGStreamerPublisher.LogDiagnostic("Update install failed: " + ex.Message);
            SendCommand("update-status", new { state = "error", message = ex.Message, installed = updates.InstalledVersion });
            Notify("Harmony Share update failed", ex.Message);
        }
    }

    /// <summary>
    /// Polls every five seconds while a share, preparation or transfer is active. Clearing
    /// installWhenIdle during the wait cancels the install.
    /// </summary>
    private async void InstallWhenIdle()
    {
        while (installWhenIdle && (sharing || preparing || transferring)) await Task.Delay(TimeSpan.FromSeconds(5));
        if (!installWhenIdle) return;
        installWhenIdle = false;
        DownloadAndInstall();
    }

    private async void SwitchUpdateChannel()
    {
        await CheckForUpdates(true);
        // The download starts only when the forced check found an update.
        if (updates.LastOutcome == UpdateCheckOutcome.Available) DownloadAndInstall();
    }

    /// <summary>
    /// Uses "handle" unless it is missing or zero, then "windowHandle". For example,
    /// {"handle":0,"windowHandle":1234} captures 1234.
    /// </summary>
    private Task StartActiveWindowCapture(JsonElement root) =>
        StartWindowCapture(root, ReadLong(root, "handle") is var handle and not 0 ? handle : ReadLong(root, "windowHandle"));

    private Task StartBrowserWindowCapture(JsonElement root) => StartWindowCapture(root, ReadLong(root, "windowHandle"));

    private async Task StartWindowCapture(JsonElement root, long handle)
    {
        // The new epoch makes any Android capture still awaiting its preparation give up.
        captureEpoch++;
        await StopNativeCapture();
        var window = new nint(handle);
        var target = InspectWindow(window);
        GetWindowRect(window, out var rect);
        // A handle that is no longer a window becomes 0, so CaptureRequest rejects it and sends
        // the fallback. The title comes from the message, defaulting to the window's own title.
        if (CaptureRequest(root, "window", IsWindow(window) ? handle : 0, ReadString(root, "title", target.Title), rect.Width, rect.Height, target.ProcessId) is not { } request) return;
        var autoSend = ReadBool(root, "autoSend");
        // "isGame" from the message overrides the classifier. Non-games skip OBS capture and keep
        // the default result, which has Started false.
        var game = ReadBool(root, "isGame", GameWindowClassifier.Classify(window, target.ProcessId, target.ProcessName).IsGame)
            ? await TryStartObsGameCapture(request, autoSend) : default;
        if (game.Started) return;
        if (!await TryStartNativePublisher(request with { HdrWindow = game.HdrSource }, autoSend, false))
            SendCommand("capture-native-fallback", new { sessionId = request.SessionId, message = "Native window capture could not start; using the browser source picker." });
    }

    private async Task StartAndroidUsbCapture(JsonElement root)
    {
        // The epoch is kept locally because preparing the phone mirror is awaited and another
        // capture may start meanwhile.
        var epoch = ++captureEpoch;
        await StopNativeCapture();
        var sessionId = ReadString(root, "sessionId");
        var mirror = await scrcpy.PrepareCaptureAsync();
        if (epoch != captureEpoch) return;
        if (mirror is null)
        {
            SendCommand("capture-failed", new { sessionId, message = "Connect an Android phone with USB debugging on." });
            return;
        }
        if (CaptureRequest(root, "mobile", mirror.WindowHandle, mirror.Label, mirror.Width, mirror.Height, mirror.ProcessId) is not { } request) return;
        // The session id is remembered only when the publisher started.
        if (await TryStartNativePublisher(request, ReadBool(root, "autoSend"))) androidUsbSessionId = sessionId;
    }

    /// <summary>
    /// Returns null after telling the page: "mobile" requests get capture-failed, and window
    /// requests fall back to the browser picker.
    /// </summary>
    private NativeCaptureRequest? CaptureRequest(JsonElement root, string kind, long handle, string label, int width, int height, uint processId)
    {
        var sessionId = ReadString(root, "sessionId");
        var url = ReadString(root, "url");
        var token = ReadString(root, "token");
        if (handle == 0 || string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(token))
        {
            SendCommand(kind == "mobile" ? "capture-failed" : "capture-native-fallback", new { sessionId, message = "The native publisher did not receive a valid window or session credentials." });
            return null;
        }
        // The quality is lowercased and then mapped. For example, "Clarity" becomes 2160, "smooth"
        // becomes 1080, and anything else, including the "adaptive" default, becomes 1440.
        var quality = ReadString(root, "quality", "adaptive").ToLowerInvariant();
        var sound = ReadBool(root, "sound");
        // The bitrate offset is clamped to -50..50, so 80 becomes 50. The process id is passed
        // only when sound is on, and 0 otherwise.
        return new NativeCaptureRequest(sessionId, kind, handle, -1, label, url, token, sound, quality, width, height,
            quality switch { "clarity" => 2160, "smooth" => 1080, _ => 1440 },
            settings.ResolveDesktopFrameRate(ReadInt(root, "framerate")), Math.Clamp(ReadInt(root, "bitrateOffset"), -50, 50),
            sound ? processId : 0, ReadBool(root, "microphone"), SourceMatched: settings.UsesSourceMatchedFrameRate);
    }

    private void OpenShareViewer(string sessionId) => ShowAndCommand("open-share", new { id = sessionId });
}
