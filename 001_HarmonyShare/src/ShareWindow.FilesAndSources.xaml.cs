/*
 * Glue between the Harmony web panel in WebView2 and the Windows desktop. It parses hotkey
 * strings, stacks message and transfer toasts, and rebuilds the tray's rejoin menu from JSON the
 * page sends. It also turns WebView2 downloads and page save requests into native dialogs, hands
 * the page file system handles for save targets and dropped paths, and lists displays and windows
 * with JPEG thumbnails for the source picker. Replies go out through SendCommand, or
 * PostWebMessageAsJson when a handle must travel with them. The shared fields savePickerOpen,
 * pickedSaveTargets, toastSaveTarget and pendingPaths let one dialog run at a time, let empty
 * placeholder files be deleted after a failed save, and hold paths until the browser is ready.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Forms = System.Windows.Forms;

namespace Harmony.Share;

public partial class ShareWindow
{
    /// <summary>
    /// Readiness is checked before the busy flags. If the page is not ready or not signed in, the
    /// panel is shown and the command is sent anyway, and no busy check runs.
    /// </summary>
    private void TriggerPublicHotkey(object? target)
    {
        NativeGStreamerPublisher.LogDiagnostic("Public stream hotkey received.");
        if (!browserReady || !authenticated) { ShowAndCommand("quick-share-public", target); return; }
        // When neither sharing nor preparing is set, only transferring can be true here, so the
        // second message is the file-transfer one.
        if (sharing || preparing || transferring) { Notify("Harmony Share", sharing || preparing ? "A stream is already active or starting." : "Wait for the current file transfer to finish."); return; }
        SendCommand("quick-share-public", target);
    }

    /// <summary>
    /// Splits on '+' and drops empty or blank parts, matching names case-insensitively. Modifiers
    /// accumulate, while every non-modifier part overwrites key, and an unknown name resets it to
    /// 0. For example "Ctrl+Shift+F5" gives ModControl|ModShift and key 0x74, and "Ctrl+A+Foo"
    /// fails.
    /// </summary>
    private static bool TryParseHotkey(string value, out uint modifiers, out uint key)
    {
        modifiers = 0; key = 0;
        foreach (var part in value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Single characters are checked before the F-key rule, so a bare "F" is the letter F.
            // A lowercase "a" becomes 'A' (65).
            if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase)) modifiers |= ModAlt;
            else if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || part.Equals("Control", StringComparison.OrdinalIgnoreCase)) modifiers |= ModControl;
            else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase)) modifiers |= ModShift;
            else if (part.Equals("Win", StringComparison.OrdinalIgnoreCase)) modifiers |= ModWin;
            else if (part.Length == 1) key = char.ToUpperInvariant(part[0]);
            else if (part.StartsWith('F') && uint.TryParse(part[1..], out var function) && function is >= 1 and <= 24) key = 0x70u + function - 1;
            else key = part.ToLowerInvariant() switch
            {
                "backspace" => 0x08u, "tab" => 0x09u, "enter" => 0x0du, "space" => 0x20u,
                "pageup" => 0x21u, "pagedown" => 0x22u, "end" => 0x23u, "home" => 0x24u,
                "left" => 0x25u, "up" => 0x26u, "right" => 0x27u, "down" => 0x28u,
                "insert" => 0x2du, "delete" => 0x2eu, "mouse4" => 0x05u, "mouse5" => 0x06u,
                _ => 0u
            };
        }
        // A key with no modifier is accepted only for the two mouse buttons. "Mouse4" alone parses
        // as 0x05, while "A" alone returns false.
        return key != 0 && (modifiers != 0 || IsMouseKey(key));
    }

    /// <summary>
    /// These are the two codes the parser assigns to mouse4 and mouse5.
    /// </summary>
    private static bool IsMouseKey(uint key) => key is 0x05 or 0x06;

    /// <summary>
    /// Only one message toast is kept. The old one is closed and fileToastId is cleared before the
    /// new window replaces it.
    /// </summary>
    private void ShowToast(string title, string message, string? actionLabel, Action? action)
    {
        toast?.Close();
        fileToastId = null;
        toast = new ToastWindow(title, message, actionLabel, action);
        toast.Closed += (_, _) => toast = null;
        // While a transfer toast is up, the new toast is lifted by that toast's height plus 8
        // pixels once its layout is done, so the two stack instead of overlapping.
        if (transferToast is not null) toast.Loaded += (_, _) => toast.Top -= transferToast.Height + 8;
        toast.Show();
    }

    /// <summary>
    /// An inactive report finishes the toast and clears the dismissed flag, so the next transfer
    /// shows a toast again. A dismissal otherwise hides the toast until the current transfer ends.
    /// </summary>
    private void UpdateTransferToast(JsonElement root)
    {
        fileTransferMoving = ReadBool(root, "active", false);
        if (!fileTransferMoving) { transferToastDismissed = false; transferToast?.Finish(); return; }
        if (transferToastDismissed) return;
        if (transferToast is null)
        {
            transferToast = new TransferToastWindow(() => ShowAndCommand("send-files"),
                () => transferToastDismissed = true);
            // The local copy lets the Closed handler clear the field only when it still points to
            // this window, not to a newer toast created later.
            var shown = transferToast;
            shown.Closed += (_, _) => { if (transferToast == shown) transferToast = null; };
            shown.Show();
        }
        // A missing or non-numeric progress value becomes 0.
        var progress = root.TryGetProperty("progress", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : 0;
        transferToast.Update(ReadString(root, "title", "Transferring files"), ReadString(root, "detail", ""), progress);
    }

    /// <summary>
    /// Rebuilds the menu from scratch on each call. The phone session and Connect item are reset
    /// first, so neither survives a message with no shares array.
    /// </summary>
    private void UpdateActiveShares(JsonElement root)
    {
        activeSharesItem.DropDownItems.Clear();
        phoneSessionId = null;
        connectPhoneItem.Visible = false;
        if (!root.TryGetProperty("shares", out var shares) || shares.ValueKind != JsonValueKind.Array || shares.GetArrayLength() == 0)
        {
            activeSharesItem.Visible = false;
            return;
        }
        var count = 0;
        foreach (var share in shares.EnumerateArray())
        {
            // Entries with a blank id are skipped. An owner that is missing falls back to "Live
            // share".
            var id = ReadString(share, "id", "");
            var owner = ReadString(share, "owner", "Live share");
            if (string.IsNullOrWhiteSpace(id)) continue;
            // The user's own mobile view becomes the phone session instead of a rejoin item. If
            // several match, the last one wins.
            if (ReadBool(share, "selfView", false) && ReadString(share, "sourceKind", "").Equals("mobile", StringComparison.OrdinalIgnoreCase))
            {
                phoneSessionId = id;
                connectPhoneItem.Visible = true;
                continue;
            }
            // Each handler captures its own id and sends open-share with it.
            activeSharesItem.DropDownItems.Add(new Forms.ToolStripMenuItem(owner + " — Rejoin", null, (_, _) => ShowAndCommand("open-share", new { id })));
            count++;
        }
        // The submenu shows only when at least one rejoin item was added. An array holding only
        // the phone view leaves it hidden.
        activeSharesItem.Visible = count > 0;
    }

    /// <summary>
    /// The deferral keeps the download waiting while the dialog runs after this handler returns.
    /// Complete is called in the finally block, so it runs on save, cancel and dialog failure.
    /// </summary>
    private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // Do not start WebView2's own Windows picker; Harmony's dialog replaces it.
        e.Handled = true;
        var deferral = e.GetDeferral();
        // A blank suggested name falls back to "Harmony file" in the dialog.
        var suggestedName = Path.GetFileName(e.ResultFilePath);
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                var save = new Microsoft.Win32.SaveFileDialog { FileName = string.IsNullOrWhiteSpace(suggestedName) ? "Harmony file" : suggestedName, OverwritePrompt = true };
                if (save.ShowDialog() == true) { e.ResultFilePath = save.FileName; WatchDownload(e.DownloadOperation, save.FileName); }
                else e.Cancel = true;
            }
            catch (Exception ex) { NativeGStreamerPublisher.LogDiagnostic("Download dialog failed: " + ex.Message); e.Cancel = true; }
            finally { deferral.Complete(); }
        });
    }

    /// <summary>
    /// Only Completed and Interrupted raise a notice. Other state changes are ignored.
    /// </summary>
    private void WatchDownload(CoreWebView2DownloadOperation download, string path)
    {
        var name = Path.GetFileName(path);
        download.StateChanged += (_, _) =>
        {
            if (download.State == CoreWebView2DownloadState.Completed) Notify("File saved", name + " is saved.");
            else if (download.State == CoreWebView2DownloadState.Interrupted)
            {
                NativeGStreamerPublisher.LogDiagnostic($"Download of {name} stopped: {download.InterruptReason}");
                Notify("Could not save file", $"{name} did not download ({download.InterruptReason}).");
            }
        };
    }


    /// <summary>
    /// Sends "choosing", then shows the dialog, makes a placeholder file if needed, records the
    /// target and posts "ready" with a read-write handle attached. The page's later result goes to
    /// CompletePickedSave.
    /// </summary>
    private void PickSaveTarget(string id, string name)
    {
        // When the browser is not ready, no status is sent back for this id.
        if (Browser.CoreWebView2 is null || !browserReady) return;
        // An empty id, an id over 100 characters and an open dialog all get this same error
        // message.
        if (string.IsNullOrEmpty(id) || id.Length > 100 || savePickerOpen)
        {
            SendCommand("file-save-target", new { id, status = "error", message = "Another save dialog is already open." });
            return;
        }

        string? emptyFile = null;
        savePickerOpen = true;
        SendCommand("file-save-target", new { id, status = "choosing" });
        try
        {
            var save = new Microsoft.Win32.SaveFileDialog
            {
                FileName = Path.GetFileName(string.IsNullOrWhiteSpace(name) ? "Harmony file" : name),
                OverwritePrompt = true,
                Title = "Save Harmony file"
            };
            // Cancelling sends "cancelled". The finally block still clears savePickerOpen.
            if (save.ShowDialog(this) != true)
            {
                SendCommand("file-save-target", new { id, status = "cancelled" });
                return;
            }

            // CreateNew throws if the file appears in the meantime. A file that already exists is
            // left alone and not marked as created here, so cleanup never deletes it.
            if (!File.Exists(save.FileName))
            {
                using (new FileStream(save.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                emptyFile = save.FileName;
            }

            var handle = Browser.CoreWebView2.Environment.CreateWebFileSystemFileHandle(save.FileName, CoreWebView2FileSystemHandlePermission.ReadWrite);
            // The flag tells CompletePickedSave whether this code made the file.
            pickedSaveTargets[id] = (save.FileName, emptyFile is not null);
            Browser.CoreWebView2.PostWebMessageAsJson(
                JsonSerializer.Serialize(new { type = "file-save-target", payload = new { id, status = "ready" } }),
                new List<object> { handle });
            NativeGStreamerPublisher.LogDiagnostic("File Save destination handed to the downloader.");
        }
        catch (Exception ex)
        {
            // On failure the placeholder is deleted only if it still has zero bytes.
            pickedSaveTargets.Remove(id);
            if (emptyFile is not null)
            {
                try { if (File.Exists(emptyFile) && new FileInfo(emptyFile).Length == 0) File.Delete(emptyFile); }
                catch { }
            }
            NativeGStreamerPublisher.LogDiagnostic("File Save picker failed: " + ex.GetType().Name + ": " + ex.Message);
            SendCommand("file-save-target", new { id, status = "error", message = ex.Message });
        }
        finally { savePickerOpen = false; panelDismissArmedAt = DateTime.UtcNow.AddMilliseconds(700); }
    }

    /// <summary>
    /// The entry is removed whatever the outcome. The file is deleted only for a failed save of a
    /// placeholder made here that still has zero bytes, so a partly written file is kept.
    /// </summary>
    private void CompletePickedSave(string id, bool ok)
    {
        if (!pickedSaveTargets.Remove(id, out var target) || ok || !target.emptyFile) return;
        try { if (File.Exists(target.path) && new FileInfo(target.path).Length == 0) File.Delete(target.path); }
        catch (Exception ex) { NativeGStreamerPublisher.LogDiagnostic("Could not remove this request's empty Save placeholder: " + ex.Message); }
    }

    private void OnToastSaveResult(string id, bool ok)
    {
        // Only the single pending toast target is handled. A result for another id is ignored and
        // leaves the target in place.
        if (toastSaveTarget is not { } target || target.id != id) return;
        toastSaveTarget = null;
        if (ok) return; // Finished: the chosen file must stay on disk
        try { if (target.created && File.Exists(target.path) && new FileInfo(target.path).Length == 0) File.Delete(target.path); }
        catch (Exception ex) { NativeGStreamerPublisher.LogDiagnostic("Could not remove the empty save target: " + ex.Message); }
        // After a failed save the panel reopens on send-files.
        ShowAndCommand("send-files");
    }

    /// <summary>
    /// Saving from the toast picks the destination here, with the native
    /// dialog, so the dialog belongs to the user's click rather than to a
    /// toast behind their other work, and there is no second click.
    /// </summary>
    private void SaveFromToast(string id, string name, string suggestedName, bool pickFolder)
    {
        if (!browserReady || Browser.CoreWebView2 is null)
        {
            // Never leave the request unanswered.
            ShowAndCommand("save-file", new { id, name });
            return;
        }
        // While another dialog is open the user gets a notice, and nothing is sent to the page.
        if (savePickerOpen) { Notify("Save file", "Finish the open save dialog first."); return; }
        savePickerOpen = true;
        try
        {
            object handle;
            var environment = Browser.CoreWebView2.Environment;
            // Folder mode posts a directory handle and does not set toastSaveTarget, so no
            // placeholder cleanup follows a folder save.
            if (pickFolder)
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = "Where should " + name + " go?"
                };
                // Cancelling returns with no message to the page. The finally block still clears
                // savePickerOpen.
                if (dialog.ShowDialog(this) != true) return;
                handle = environment.CreateWebFileSystemDirectoryHandle(dialog.FolderName, CoreWebView2FileSystemHandlePermission.ReadWrite);
            }
            else
            {
                var save = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = string.IsNullOrWhiteSpace(suggestedName) ? "Harmony file" : suggestedName,
                    OverwritePrompt = true
                };
                if (save.ShowDialog(this) != true) return;
                // The created flag lets OnToastSaveResult delete only a file made here.
                var created = !File.Exists(save.FileName);
                if (created) { using (new FileStream(save.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { } }
                toastSaveTarget = (id, save.FileName, created);
                handle = environment.CreateWebFileSystemFileHandle(save.FileName, CoreWebView2FileSystemHandlePermission.ReadWrite);
            }
            // The payload carries only the id, and the handle travels as the additional object.
            Browser.CoreWebView2.PostWebMessageAsJson(
                JsonSerializer.Serialize(new { type = "save-file-to", payload = new { id } }),
                new List<object> { handle });
        }
        catch (Exception ex)
        {
            // The panel keeps the Save As path working whatever went wrong here.
            NativeGStreamerPublisher.LogDiagnostic("save-from-toast fell back to the panel: " + ex.Message);
            ShowAndCommand("save-file", new { id, name });
        }
        finally { savePickerOpen = false; panelDismissArmedAt = DateTime.UtcNow.AddMilliseconds(700); }
    }

    /// <summary>
    /// The handle is sent as an Int64 so it serializes as a JSON number.
    /// </summary>
    private static object CaptureForegroundTarget()
    {
        var target = InspectWindow(GetForegroundWindow());
        return new { title = target.Title, processName = target.ProcessName, processId = target.ProcessId, applicationName = target.ApplicationName, handle = target.Handle.ToInt64() };
    }

    private async Task SendNativeSourceListAsync()
    {
        // The panel handle is read before Task.Run, so the background callback compares against a
        // local copy. The await resumes on the captured context before SendCommand runs.
        var panelHandle = windowHandle;
        var payload = await Task.Run(() =>
        {
            var choices = new List<NativeSourceChoice>();
            var screens = Forms.Screen.AllScreens;
            for (var i = 0; i < screens.Length; i++)
            {
                var screen = screens[i];
                // Displays come first, in screen order. The primary one is labelled "Primary
                // display" and the rest by position, so the third screen is "Display 3".
                choices.Add(new NativeSourceChoice("monitor", screen.Primary ? "Primary display" : $"Display {i + 1}", "Entire screen", "Display", 0, 0, i, screen.Bounds.Width, screen.Bounds.Height, false, CaptureRegionPreview(screen.Bounds)));
            }

            // Windows are gathered apart so they can be sorted, games first and then by
            // application and title, and capped at 100 before being appended after the displays.
            var windows = new List<NativeSourceChoice>();
            EnumWindows((handle, _) =>
            {
                // Returning true moves on to the next window. This skips the panel itself, hidden
                // or untitled windows, windows of this process, owned windows and cloaked windows.
                if (handle == IntPtr.Zero || handle == panelHandle || !IsWindowVisible(handle) || GetWindowTextLength(handle) == 0) return true;
                GetWindowThreadProcessId(handle, out var ownerId);
                if (ownerId == 0 || ownerId == (uint)Environment.ProcessId || GetWindow(handle, GwOwner) != IntPtr.Zero) return true;
                if (DwmGetWindowAttribute(handle, DwmWaCloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
                var window = InspectWindow(handle);
                if (string.IsNullOrWhiteSpace(window.Title) || window.Title is "Program Manager" or "Windows Input Experience") return true;
                // Windows smaller than 120 by 80 are left out.
                if (!GetWindowRect(handle, out var rect) || rect.Width < 120 || rect.Height < 80) return true;
                windows.Add(new NativeSourceChoice(
                    "window", window.Title, window.ApplicationName, window.ProcessName, window.ProcessId,
                    window.Handle.ToInt64(), -1, rect.Width, rect.Height,
                    IsLikelyGame(window, rect), CaptureWindowPreview(handle, rect)));
                return true;
            }, IntPtr.Zero);

            // Keep the selector useful even if a remote desktop/driver app owns
            // an unusually large number of top-level utility windows.
            choices.AddRange(windows.OrderByDescending(value => value.IsGame).ThenBy(value => value.ApplicationName, StringComparer.OrdinalIgnoreCase).ThenBy(value => value.Title, StringComparer.OrdinalIgnoreCase).Take(100));
            // The projection uses camelCase property names for the page's JSON.
            return choices.Select(value => new { sourceKind = value.SourceKind, title = value.Title, applicationName = value.ApplicationName, processName = value.ProcessName, processId = value.ProcessId, windowHandle = value.WindowHandle, monitorIndex = value.MonitorIndex, width = value.Width, height = value.Height, isGame = value.IsGame, preview = value.Preview }).ToArray();
        });
        NativeGStreamerPublisher.LogDiagnostic($"Native source list returned {payload.Count(value => value.sourceKind == "monitor")} displays and {payload.Count(value => value.sourceKind == "window")} windows.");
        SendCommand("native-window-list", new { sources = payload });
    }

    private static bool IsLikelyGame(WindowTarget target, NativeRect rect)
    {
        // The result comes entirely from GameWindowClassifier, using the handle, process id and
        // process name.
        var classification = GameWindowClassifier.Classify(target.Handle, target.ProcessId, target.ProcessName);
        return classification.IsGame;
    }

    /// <summary>
    /// The bitmap is capped at 4096 by 2160. If PrintWindow fails, the screen area under the window
    /// rectangle is copied instead, showing whatever is drawn there. Any exception yields an empty
    /// string, meaning no preview.
    /// </summary>
    private static string CaptureWindowPreview(IntPtr handle, NativeRect rect)
    {
        try
        {
            // Preserve native window dimensions and give DWM a chance to paint
            // hardware-accelerated Settings pages. BitBlt is a fallback for
            // classic surfaces that refuse PrintWindow.
            using var full = new Bitmap(Math.Min(rect.Width, 4096), Math.Min(rect.Height, 2160), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(full))
            {
                var hdc = graphics.GetHdc();
                try { if (!PrintWindow(handle, hdc, 2)) return CaptureRegionPreview(new Rectangle(rect.Left, rect.Top, rect.Width, rect.Height)); }
                finally { graphics.ReleaseHdc(hdc); }
            }
            return EncodePreview(full);
        }
        catch { return string.Empty; }
    }

    private static string CaptureRegionPreview(Rectangle bounds)
    {
        try
        {
            // A source larger than the cap is cropped to its top-left part, not scaled. A
            // zero-size area makes Bitmap throw, which gives an empty preview.
            using var full = new Bitmap(Math.Min(bounds.Width, 4096), Math.Min(bounds.Height, 2160), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(full)) graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, full.Size, CopyPixelOperation.SourceCopy);
            return EncodePreview(full);
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Letterboxes the source into a 256 by 144 dark frame while keeping its aspect ratio. 1920 by
    /// 1080 fills the frame at scale 0.1333. 1000 by 1000 scales by 0.144 to 144 by 144, centred 56
    /// pixels from the left.
    /// </summary>
    private static string EncodePreview(Bitmap source)
    {
        using var preview = new Bitmap(256, 144, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(preview))
        {
            graphics.Clear(System.Drawing.Color.FromArgb(11, 17, 23));
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            var scale = Math.Min(256d / source.Width, 144d / source.Height);
            var width = Math.Max(1, (int)Math.Round(source.Width * scale));
            var height = Math.Max(1, (int)Math.Round(source.Height * scale));
            graphics.DrawImage(source, (256 - width) / 2, (144 - height) / 2, width, height);
        }
        using var output = new MemoryStream();
        // First throws if no JPEG encoder is installed. Both capture callers catch that and return
        // an empty string.
        var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(value => value.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        using var encoderSettings = new System.Drawing.Imaging.EncoderParameters(1);
        encoderSettings.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 58L);
        preview.Save(output, encoder, encoderSettings);
        // The result is a data URL the page can use directly as an image source.
        return "data:image/jpeg;base64," + Convert.ToBase64String(output.ToArray());
    }

    private static WindowTarget InspectWindow(IntPtr handle)
    {
        // The buffer holds at least 256 characters. For a zero handle no text is read and the
        // title stays empty.
        var title = new StringBuilder(Math.Max(256, GetWindowTextLength(handle) + 1));
        if (handle != IntPtr.Zero) GetWindowText(handle, title, title.Capacity);
        GetWindowThreadProcessId(handle, out var processId);
        string processName = "Application", applicationName = processName;
        try
        {
            // A process id of 0, or a failed lookup such as a process that has exited, leaves the
            // names as "Application" or the plain process name.
            if (processId != 0)
            {
                using var process = Process.GetProcessById((int)processId);
                processName = process.ProcessName;
                // The file description is preferred, then the product name, then the process name.
                applicationName = process.MainModule?.FileVersionInfo.FileDescription ?? process.MainModule?.FileVersionInfo.ProductName ?? processName;
            }
        }
        catch { applicationName = processName; }
        // An untitled window takes the application name as its title.
        return new WindowTarget(string.IsNullOrWhiteSpace(title.ToString()) ? applicationName : title.ToString(), processName, applicationName, processId, handle);
    }

    private void TogglePanel()
    {
        // A panel that is visible but not focused is brought forward again instead of hidden.
        if (IsVisible && IsActive) HidePanel();
        else ShowPanel();
    }

    private void HidePanel()
    {
        panelActivationRetryTimer.Stop();
        settingsOpenState = false;
        settingsTransitionHidden = false;
        settingsTabs.Hide();
        if (browserReady) SendCommand("close-settings");
        StopPanelMotion();
        // The size saved before settings opened is restored within the window's limits. Width is
        // restored only when a height was saved.
        if (heightBeforeSettings is { } h)
        {
            Height = Math.Max(MinHeight, h);
            if (widthBeforeSettings is { } w) Width = Math.Clamp(w, MinWidth, MaxWidth);
            heightBeforeSettings = null;
            widthBeforeSettings = null;
        }
        Hide();
    }

    public void ReceivePaths(IEnumerable<string> paths)
    {
        // Paths that no longer exist are dropped. Nothing is shown when none remain.
        pendingPaths.AddRange(paths.Where(path => File.Exists(path) || Directory.Exists(path)));
        if (pendingPaths.Count == 0) return;
        ShowPanel();
        SendPendingPaths();
    }

    private void SendPendingPaths()
    {
        // When the browser is not ready, the queue is kept for a later call.
        if (!browserReady || Browser.CoreWebView2 is null || pendingPaths.Count == 0) return;
        var handles = new List<object>();
        // Paths that differ only in case are sent once. The page gets read-only handles, and a
        // path whose handle fails is logged and skipped.
        foreach (var path in pendingPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                handles.Add(Directory.Exists(path)
                    ? Browser.CoreWebView2.Environment.CreateWebFileSystemDirectoryHandle(path, CoreWebView2FileSystemHandlePermission.ReadOnly)
                    : Browser.CoreWebView2.Environment.CreateWebFileSystemFileHandle(path, CoreWebView2FileSystemHandlePermission.ReadOnly));
            }
            catch (Exception ex) { NativeGStreamerPublisher.LogDiagnostic("send-paths skipped " + path + ": " + ex.Message); }
        }
        // The queue is cleared even when some handles failed, so those paths are not retried.
        pendingPaths.Clear();
        if (handles.Count == 0) return;
        // The count in the payload matches the number of handles attached.
        Browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "send-paths", payload = new { count = handles.Count } }), handles);
    }

    /// <summary>
    /// The panel is shown before the command is sent.
    /// </summary>
    private void ShowAndCommand(string command, object? payload = null)
    {
        NativeGStreamerPublisher.LogDiagnostic("ShowAndCommand: " + command);
        ShowPanel();
        SendCommand(command, payload);
    }

    private void UpdateRecentRecipients(JsonElement root)
    {
    }

}
