/*
 * Hosts the tray-resident, topmost share panel: a borderless WebView2 window docked at the
 * bottom-right of the work area. The constructor loads settings, creates the helper windows, tray
 * menu and timers, and starts the browser with a 30-second ready timeout. Native setup that needs
 * a window handle waits for SourceInitialized. Keyboard hotkeys arrive as WM_HOTKEY through
 * WndProc. Mouse side-button hotkeys come through a low-level mouse hook. Both paths end in
 * OnHotkey. Panel resizes animate with spring values and keep the bottom-right corner fixed. The
 * glass backdrop grabs and frosts the desktop under the panel, then posts it to the page in a
 * shared buffer.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Harmony.Desktop;
using Microsoft.Web.WebView2.Core;
using Forms = System.Windows.Forms;

namespace Harmony.Share;

public partial class ShareWindow
{
    private ShareSettings settings;
    private bool browserReady, authenticated, sharing, preparing, paused, transferring, savePickerOpen, transferToastDismissed,
        fileTransferMoving, browserBootstrapPending, panelRequestedDuringBootstrap, settingsOpenState, settingsTransitionHidden,
        glassActive, allowClose, installWhenIdle, gameFallbackInProgress, hostCursorVisible;
    private ToastWindow? toast;
    private TransferToastWindow? transferToast;
    private string? fileToastId;
    private (string id, string path, bool created)? toastSaveTarget;
    private readonly Dictionary<string, (string path, bool emptyFile)> pickedSaveTargets = [];
    private DateTime panelDismissArmedAt, menuDismissArmedAt, harmony2CheckedAt, hostCursorLastSentAt;
    private readonly List<string> pendingPaths = [];
    private string? phoneSessionId;
    private string activeChatSession = "";
    private string? hostCursorSessionId;
    private nint hostCursorWindow;
    private System.Drawing.Rectangle hostCursorScreenBounds;
    private System.Drawing.Point hostCursorLastPoint;
    private NativeGStreamerPublisher? nativeCapturePublisher, capturePublisher;
    private ObsGameCaptureProcess? obsGameCapture;
    private NativeCaptureRequest? obsGameRequest;
    /// <summary>
    /// Incremented at every capture start. Async capture code compares its saved copy to drop work
    /// that a newer capture has superseded.
    /// </summary>
    private int captureEpoch;
    private string? androidUsbSessionId;
    private readonly HashSet<string> startupFailureReports = [];
    private Harmony2Installer? harmony2Installer;
    private nint windowHandle;
    private readonly Forms.NotifyIcon trayIcon;
    private readonly Forms.ContextMenuStrip trayMenu;
    private readonly Forms.ToolStripMenuItem activeSharesItem, connectPhoneItem, quickShareItem, pauseItem, stopItem, accountItem;
    private readonly DispatcherTimer menuDismissTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly DispatcherTimer panelActivationRetryTimer = new();
    private readonly DispatcherTimer browserReadyTimeoutTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Ticks about 30 times a second to publish the host cursor.
    /// </summary>
    private readonly DispatcherTimer hostCursorProjectionTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// Ticks about 60 times a second to poll the rheel hotkey and wheel.
    /// </summary>
    private readonly DispatcherTimer rheelTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    /// <summary>
    /// Both USB discovery timers run all the time, but each polls only while its auto-open setting
    /// is on.
    /// </summary>
    private readonly DispatcherTimer androidUsbDiscoveryTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer iphoneUsbDiscoveryTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly RheelWindow rheel;
    private readonly StreamStatusWindow streamStatus;
    private readonly ShareOverlayWindow overlay;
    private HostChatWindow? hostChatWindow;
    private readonly SettingsTabsWindow settingsTabs;
    private readonly IPhoneUsbBridge iphoneUsb = new();
    private readonly AndroidUsbMirror scrcpy = new();
    private readonly UpdateService updates;
    /// <summary>
    /// glassRefreshOnce works as a one-shot request flag that RefreshGlass consumes atomically.
    /// </summary>
    private int glassBufferWidth, glassBufferHeight, glassRefreshOnce;
    private double? widthBeforeSettings, heightBeforeSettings;

    /// <summary>
    /// The hook callbacks are stored in fields so the delegates stay reachable while native hooks
    /// hold pointers to them.
    /// </summary>
    private readonly LowLevelMouseProc mouseHotkeyProc, rheelWheelProc;
    private readonly List<(int id, uint modifiers, uint key)> mouseHotkeys = [];
    private nint mouseHotkeyHook, rheelWheelHook;
    /// <summary>
    /// Wheel movement collected by the rheel hook between polls, in signed wheel units.
    /// </summary>
    private int rheelWheelDelta;
    private readonly DisplayTimer panelMotionTimer = new(), glassTimer = new();
    private Motion.SpringValue panelWidth, panelHeight;
    private long panelMotionAt;
    private readonly GlassBackdrop glassGrabber = new();

    public ShareWindow(bool background)
    {
        settings = ShareSettings.Load();
        InitializeComponent();
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        Width = 400;
        Height = 600;
        MinWidth = 320;
        MinHeight = 200;
        // The maximum size leaves 24 px of the work area free, but never drops below the minimum.
        MaxWidth = Math.Max(MinWidth, SystemParameters.WorkArea.Width - 24);
        MaxHeight = Math.Max(MinHeight, SystemParameters.WorkArea.Height - 24);
        NotificationSounds.Configure(settings.NotificationSoundsEnabled == true, settings.NotificationVolume);
        FrostedGlass.Enabled = settings.GlassPanel;
        rheel = new RheelWindow();
        streamStatus = new StreamStatusWindow();
        overlay = new ShareOverlayWindow();
        streamStatus.SetMobileFadeStrength(settings.StreamStatusFade);
        // The update service gets a busy test, so it can tell when sharing, preparing or
        // transferring is under way.
        updates = new UpdateService(App.ServerUri, () => sharing || preparing || transferring);
        settingsTabs = new SettingsTabsWindow(name => SendCommand("settings-tab", new { name }));
        mouseHotkeyProc = MouseHotkeyHookProc;
        rheelWheelProc = RheelWheelHookProc;

        quickShareItem = new("Quick share", null, QuickShareMenuItem_Click);
        connectPhoneItem = new("Connect to phone screen", null, PhoneViewerMenuItem_Click) { Visible = false };
        activeSharesItem = new("Active shares") { Visible = false };
        pauseItem = new("Pause sharing", null, PauseMenuItem_Click);
        stopItem = new("Stop sharing", null, StopMenuItem_Click);
        accountItem = new("Sign in", null, AccountMenuItem_Click);
        trayMenu = new Forms.ContextMenuStrip();
        trayMenu.Items.AddRange(new Forms.ToolStripItem[]
        {
            quickShareItem, new Forms.ToolStripMenuItem("Send files…", null, SendFilesMenuItem_Click), connectPhoneItem, activeSharesItem,
            new Forms.ToolStripSeparator(), pauseItem, stopItem, new Forms.ToolStripSeparator(),
            new Forms.ToolStripMenuItem("Check for updates", null, CheckUpdatesMenuItem_Click),
            new Forms.ToolStripMenuItem("Open Harmony", null, OpenHarmonyMenuItem_Click),
            new Forms.ToolStripMenuItem("Settings", null, SettingsMenuItem_Click), accountItem,
            new Forms.ToolStripSeparator(), new Forms.ToolStripMenuItem("Quit", null, QuitMenuItem_Click)
        });
        trayMenu.Opening += TrayMenu_Opening;
        trayMenu.Opened += TrayMenu_Opened;
        trayMenu.Closed += TrayMenu_Closed;
        trayIcon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "Harmony Share — starting",
            ContextMenuStrip = trayMenu,
            Visible = true
        };
        // A left click toggles the panel. A right click opens trayMenu through ContextMenuStrip.
        trayIcon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) TogglePanel(); };
        RefreshMenuState();

        rheel.ReplySelected += SendHostChat;
        menuDismissTimer.Tick += MenuDismissTimer_Tick;
        panelActivationRetryTimer.Tick += (_, _) =>
        {
            panelActivationRetryTimer.Stop();
            if (!IsActive) HidePanel();
        };
        browserReadyTimeoutTimer.Tick += (_, _) => FailBrowser("Harmony did not answer. Check your connection and the server address, then restart Harmony Share.", new TimeoutException("The share page did not report ready."));
        hostCursorProjectionTimer.Tick += (_, _) => PublishHostCursor();
        rheelTimer.Tick += (_, _) => PollRheel();
        androidUsbDiscoveryTimer.Tick += (_, _) => { if (settings.AutoOpenAndroidUsb) _ = scrcpy.PollAsync(Notify); };
        iphoneUsbDiscoveryTimer.Tick += (_, _) => { if (settings.AutoOpenIPhoneUsb) _ = iphoneUsb.PollAsync(Notify); };
        panelMotionTimer.Tick += StepPanelMotion;
        glassTimer.Tick += RefreshGlass;
        androidUsbDiscoveryTimer.Start();
        iphoneUsbDiscoveryTimer.Start();

        // The window handle exists only after SourceInitialized, and hotkeys, WndProc and display
        // affinity all need it.
        SourceInitialized += (_, _) =>
        {
            windowHandle = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(windowHandle).AddHook(WndProc);
            RegisterHotkey();
            ApplyGlassBackdrop();
        };
        PrepareBrowserBootstrapWindow();
        // The flag is set before ShowPanel, so a foreground start only records that the panel was
        // requested. Show() always runs so the handle and browser get created even in background
        // mode.
        browserBootstrapPending = true;
        if (!background) ShowPanel();
        Show();
        browserReadyTimeoutTimer.Start();
        StartBrowser();
    }

    private async void StartBrowser()
    {
        try
        {
            // WebView2 uses the bundled runtime and keeps its user data under
            // LocalApplicationData\Harmony\Share\WebView2. Handlers are attached before Navigate
            // so the page's first messages are received.
            var environment = await CoreWebView2Environment.CreateAsync(BundledRuntimes.WebView2Folder,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Harmony", "Share", "WebView2"));
            await Browser.EnsureCoreWebView2Async(environment);
            Browser.CoreWebView2.WebMessageReceived += OnWebMessage;
            Browser.CoreWebView2.DownloadStarting += OnDownloadStarting;
            Browser.CoreWebView2.Navigate(new Uri(App.ServerUri, "share/desktop").ToString());
        }
        catch (Exception ex) { FailBrowser("WebView2 could not start: " + ex.Message, ex); }
    }

    private void FailBrowser(string message, Exception error)
    {
        // The failure report is fire-and-forget. The panel is surfaced only if the user asked for
        // it while the browser was starting.
        _ = ReportStartupFailureAsync("webview2", error);
        ShowBrowserFailure(message);
        if (panelRequestedDuringBootstrap) RefreshBrowserSurface();
    }

    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // Only WM_HOTKEY is handled, and the return value is always 0.
        if (message == WmHotkey) { OnHotkey((int)wParam); handled = true; }
        return 0;
    }

    private void OnHotkey(int id)
    {
        if (id == HotkeyId) TogglePanel();
        else if (id == PublicHotkeyId) TriggerPublicHotkey(CaptureForegroundTarget());
    }

    private void ShowPanel()
    {
        if (browserBootstrapPending) { panelRequestedDuringBootstrap = true; return; }
        RefreshBrowserSurface();
    }

    private void RefreshBrowserSurface()
    {
        var area = SystemParameters.WorkArea;
        // Docks the panel 12 px in from the work area's bottom-right corner. The dismiss time is
        // armed 500 ms ahead of the moment it is shown.
        Left = area.Right - Width - 12;
        Top = area.Bottom - Height - 12;
        panelDismissArmedAt = DateTime.UtcNow.AddMilliseconds(500);
        Show();
        Activate();
        Browser.Focus();
    }

    private void RefreshMenuState()
    {
        quickShareItem.Enabled = !sharing && !preparing;
        pauseItem.Text = paused ? "Resume sharing" : "Pause sharing";
        pauseItem.Enabled = sharing;
        stopItem.Enabled = sharing || preparing;
        accountItem.Text = authenticated ? "Sign out" : "Sign in";
        connectPhoneItem.Visible = !string.IsNullOrEmpty(phoneSessionId);
    }

    private void SendSettings() => SendCommand("settings-state", new
    {
        hotkey = settings.Hotkey, launchAtStartup = settings.LaunchAtStartup, silentDownload = settings.SilentDownload,
        updateChannel = settings.UpdateChannel, prefer60Fps = settings.Prefer60Fps, publicHotkey = settings.PublicHotkey,
        autoAcceptJoinRequests = settings.AutoAcceptJoinRequests, publicStreamMicrophone = settings.PublicStreamMicrophone,
        autoOpenAndroidUsb = settings.AutoOpenAndroidUsb, publicStreamAudio = settings.PublicStreamAudio,
        autoOpenIPhoneUsb = settings.AutoOpenIPhoneUsb, streamCursorBehavior = settings.StreamCursorBehavior,
        streamStatusFade = settings.StreamStatusFade, rheelHotkey = settings.RheelHotkey,
        rheelReplies = settings.RheelReplies ?? RheelWindow.Defaults, sourceMatchedFrameRate = settings.UsesSourceMatchedFrameRate,
        glassPanel = settings.GlassPanel, notificationLights = settings.NotificationLights,
        notificationLightEvents = settings.NotificationLightEvents, updateNotifications = settings.UpdateNotifications,
        notificationSoundsEnabled = settings.NotificationSoundsEnabled == true, notificationVolume = settings.NotificationVolume,
        installedVersion = updates.InstalledVersion
    });

    private void UnregisterHotkeys()
    {
        UnregisterHotKey(windowHandle, HotkeyId);
        UnregisterHotKey(windowHandle, PublicHotkeyId);
        RemoveMouseHotkeyHook();
    }

    private void RegisterHotkey()
    {
        // Unregisters first so the same ids can be registered again after a settings change.
        UnregisterHotkeys();
        mouseHotkeys.Clear();
        foreach (var (id, value) in new[] { (HotkeyId, settings.Hotkey), (PublicHotkeyId, settings.PublicHotkey) })
        {
            if (!TryParseHotkey(value, out var modifiers, out var key)) continue;
            // Mouse keys cannot use RegisterHotKey, so they go to the hook list. ModNoRepeat stops
            // a held key from firing again.
            if (IsMouseKey(key)) mouseHotkeys.Add((id, modifiers, key));
            else if (!RegisterHotKey(windowHandle, id, modifiers | ModNoRepeat, key))
                NativeGStreamerPublisher.LogDiagnostic($"Hotkey {value} could not be registered.");
        }
        // The hook is installed only when at least one hotkey is a mouse button. Thread id 0 makes
        // it system-wide.
        if (mouseHotkeys.Count > 0) mouseHotkeyHook = SetWindowsHookEx(WhMouseLl, mouseHotkeyProc, Marshal.GetHINSTANCE(typeof(ShareWindow).Module), 0);
    }

    private nint MouseHotkeyHookProc(int code, nint message, nint data)
    {
        if (code >= 0 && (message == WmXButtonDown || message == WmXButtonUp))
        {
            // The high word of mouseData is 1 or 2 for the side buttons. Adding 4 gives 5 or 6,
            // the VK_XBUTTON1 and VK_XBUTTON2 key codes.
            var key = (Marshal.PtrToStructure<MouseHookData>(data).MouseData >> 16) + 4;
            var held = HeldModifiers();
            // Modifiers must match exactly, so Ctrl+side button does not fire while Shift is also
            // held.
            foreach (var hotkey in mouseHotkeys)
                if (hotkey.key == key && hotkey.modifiers == held)
                {
                    // Both down and up are swallowed so the foreground app sees neither, but the
                    // hotkey fires only on down. It is queued to the dispatcher so the hook
                    // returns at once.
                    if (message == WmXButtonDown) Dispatcher.BeginInvoke(() => OnHotkey(hotkey.id));
                    return 1;
                }
        }
        return CallNextHookEx(0, code, message, data);
    }

    private void RemoveMouseHotkeyHook()
    {
        if (mouseHotkeyHook != 0) UnhookWindowsHookEx(mouseHotkeyHook);
        mouseHotkeyHook = 0;
    }

    private void SetHotkeyRecording(bool active)
    {
        // While a hotkey is being recorded, all hotkeys are released so the pressed combination
        // reaches the page.
        if (active) UnregisterHotkeys();
        else RegisterHotkey();
    }

    private static bool KeyHeld(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    private static uint HeldModifiers() =>
        (KeyHeld(0x12) ? ModAlt : 0) | (KeyHeld(0x11) ? ModControl : 0) | (KeyHeld(0x10) ? ModShift : 0) | (KeyHeld(0x5B) || KeyHeld(0x5C) ? ModWin : 0);

    /// <summary>
    /// The parse result is ignored. A rheel hotkey counts only when it has a modifier, and key 0
    /// means modifiers alone.
    /// </summary>
    private static bool TryParseRheelHotkey(string value, out uint modifiers, out uint key)
    {
        TryParseHotkey(value, out modifiers, out key);
        return modifiers != 0;
    }

    private void PollRheel()
    {
        // The rheel is available only while sharing with a chat session and while the panel is not
        // focused.
        var available = sharing && activeChatSession.Length > 0 && !IsActive;
        // Extra modifiers are tolerated because the held set is masked. For example, Ctrl+Alt with
        // key 0 still counts as held when Shift is also down.
        var held = available && TryParseRheelHotkey(settings.RheelHotkey, out var modifiers, out var key)
            && (HeldModifiers() & modifiers) == modifiers && (key == 0 || KeyHeld((int)key));
        // The wheel hook exists only while the hotkey is held, and is removed on the first poll
        // after release.
        if (held && rheelWheelHook == 0) rheelWheelHook = SetWindowsHookEx(WhMouseLl, rheelWheelProc, Marshal.GetHINSTANCE(typeof(ShareWindow).Module), 0);
        // The delta is read and zeroed on every tick, so each poll receives only the movement
        // since the last one. Escape state is passed to the rheel as well.
        var delta = rheelWheelDelta;
        rheelWheelDelta = 0;
        if (!held) RemoveRheelWheelHook();
        rheel.Poll(available, held, KeyHeld(0x1B), settings.RheelReplies ?? RheelWindow.Defaults, delta);
    }

    private nint RheelWheelHookProc(int code, nint message, nint data)
    {
        if (code < 0 || message != WmMouseWheel) return CallNextHookEx(0, code, message, data);
        // Every wheel event is swallowed while the hook exists. The signed high word is 120 per
        // notch up and -120 per notch down, summed until the next poll.
        rheelWheelDelta += (short)(Marshal.PtrToStructure<MouseHookData>(data).MouseData >> 16);
        return 1;
    }

    private void RemoveRheelWheelHook()
    {
        if (rheelWheelHook != 0) UnhookWindowsHookEx(rheelWheelHook);
        rheelWheelHook = 0;
    }

    private void SendHostChat(string text) => SendCommand("host-chat-send", new { sessionId = activeChatSession, text });

    private void OpenHostChat(JsonElement root)
    {
        var sessionId = ReadString(root, "sessionId");
        if (sessionId.Length > 0) activeChatSession = sessionId;
        if (hostChatWindow is null)
        {
            var window = hostChatWindow = new HostChatWindow(SendHostChat);
            // The close handler clears the field only if it still points at this window, so a
            // newer chat window is never forgotten.
            window.Closed += (_, _) => { if (hostChatWindow == window) hostChatWindow = null; };
        }
        hostChatWindow.Show();
        hostChatWindow.Activate();
    }

    private void ResizeForPanel(JsonElement root)
    {
        // Sizes missing from the message fall back to the size saved before settings opened, then
        // to the current size. The saved size is then discarded.
        var width = ReadDouble(root, "width", widthBeforeSettings ?? Width);
        var height = ReadDouble(root, "height", heightBeforeSettings ?? Height);
        widthBeforeSettings = heightBeforeSettings = null;
        if (settingsOpenState) { settingsOpenState = false; settingsTabs.Hide(); }
        AnimatePanel(width, height);
    }

    private void ResizeForSettings(JsonElement root)
    {
        // ??= saves the size only on the first settings resize, so repeated resizes still return
        // to the original panel size.
        widthBeforeSettings ??= Width;
        heightBeforeSettings ??= Height;
        settingsOpenState = true;
        AnimatePanel(ReadDouble(root, "width", Width), ReadDouble(root, "height", Height));
    }

    private void BeginSettingsTransition() => settingsTransitionHidden = true;

    private void AnimatePanel(double width, double height)
    {
        // The size is clamped first. It is applied instantly when the window is hidden, the
        // browser is starting, or the system turns client-area animation off.
        width = Math.Clamp(width, MinWidth, MaxWidth);
        height = Math.Clamp(height, MinHeight, MaxHeight);
        if (!IsVisible || browserBootstrapPending || !SystemParameters.ClientAreaAnimation)
        {
            SetPanelSize(width, height);
            EndPanelMotion();
            return;
        }
        // Springs restart from the current size only when no motion is running. Otherwise they are
        // retargeted mid-flight.
        if (!panelMotionTimer.IsEnabled)
        {
            panelWidth = new(Width);
            panelHeight = new(Height);
            panelMotionAt = Stopwatch.GetTimestamp();
        }
        panelWidth.Retarget(width);
        panelHeight.Retarget(height);
        panelMotionTimer.Start();
    }

    private void StepPanelMotion()
    {
        var now = Stopwatch.GetTimestamp();
        // Elapsed time comes from Stopwatch ticks. For example, 160,000 ticks at a frequency of
        // 10,000,000 is a 0.016 s step.
        var seconds = (double)(now - panelMotionAt) / Stopwatch.Frequency;
        panelMotionAt = now;
        panelWidth.Step(seconds);
        panelHeight.Step(seconds);
        SetPanelSize(panelWidth.Value, panelHeight.Value);
        if (panelWidth.Settled && panelHeight.Settled) EndPanelMotion();
    }

    // Keeps the panel's bottom-right corner where it is.
    private void SetPanelSize(double width, double height)
    {
        // For example, Left 100 and Width 400 give a right edge of 500. A new width of 300 then
        // moves Left to 200.
        double right = Left + Width, bottom = Top + Height;
        Width = width;
        Height = height;
        Left = right - width;
        Top = bottom - height;
    }

    private void EndPanelMotion()
    {
        StopPanelMotion();
        // The settings tabs appear beside the panel only once motion ends and settings are still
        // open.
        if (settingsOpenState && IsVisible) settingsTabs.ShowBeside(this);
        settingsTransitionHidden = false;
    }

    private void StopPanelMotion() => panelMotionTimer.Stop();

    private void ApplyGlassBackdrop()
    {
        if (!settings.GlassPanel) { DisableGlass("turned off in settings"); return; }
        // Glass needs the panel excluded from screen capture, so the desktop grab sees what lies
        // beneath instead of the panel itself.
        if (!SetWindowDisplayAffinity(windowHandle, WdaExcludeFromCapture)) { DisableGlass("capture exclusion unsupported"); return; }
        FrostedGlass.Enabled = glassActive = true;
        glassTimer.Start();
        SendCommand("glass-state", new { enabled = true });
    }

    private void DisableGlass(string reason)
    {
        NativeGStreamerPublisher.LogDiagnostic("Glass off: " + reason);
        FrostedGlass.Enabled = glassActive = false;
        glassTimer.Stop();
        // Affinity is reset only once a handle exists.
        if (windowHandle != 0) SetWindowDisplayAffinity(windowHandle, 0);
        SendCommand("glass-state", new { enabled = false });
    }

    // Answers the page's glass-buffer-request: the frosted desktop under the panel, at the page's size.
    private void RefreshGlass()
    {
        // The timer calls this often, but the work runs only when a request has set
        // glassRefreshOnce. Interlocked.Exchange clears the request and reads it in one step.
        if (!glassActive || !IsVisible || browserBootstrapPending || Browser.CoreWebView2 is null
            || Interlocked.Exchange(ref glassRefreshOnce, 0) == 0 || !GetWindowRect(windowHandle, out var rect)) return;
        var region = new GlassRegion(rect.Left, rect.Top, rect.Width, rect.Height);
        // The buffer matches the panel's WPF size rounded to at least 1×1, while the grab covers
        // the window's screen rectangle.
        glassBufferWidth = Math.Max(1, (int)Math.Round(ActualWidth));
        glassBufferHeight = Math.Max(1, (int)Math.Round(ActualHeight));
        using var buffer = Browser.CoreWebView2.Environment.CreateSharedBuffer((ulong)GlassBackdrop.BufferBytes(glassBufferWidth, glassBufferHeight));
        if (!glassGrabber.Grab(region.Left, region.Top, region.Width, region.Height, glassBufferWidth, glassBufferHeight, buffer.Buffer)) return;
        // Pixels are 4 bytes each and start 16 bytes into the shared buffer. For example, 400×600
        // is 960,000 bytes, copied out, frosted and written back.
        var pixels = new byte[glassBufferWidth * glassBufferHeight * 4];
        Marshal.Copy(buffer.Buffer + 16, pixels, 0, pixels.Length);
        FrostedGlass.FrostFrame(pixels, new byte[pixels.Length], glassBufferWidth, glassBufferHeight, 12);
        Marshal.Copy(pixels, 0, buffer.Buffer + 16, pixels.Length);
        // The buffer is posted read-only with its dimensions, so the page can interpret the
        // pixels.
        Browser.CoreWebView2.PostSharedBufferToScript(buffer, CoreWebView2SharedBufferAccess.ReadOnly,
            JsonSerializer.Serialize(new { type = "glass-frame", width = glassBufferWidth, height = glassBufferHeight }));
    }

    /// <summary>
    /// HotkeyId and PublicHotkeyId are used both for RegisterHotKey and for the entries in the
    /// mouse hotkey list.
    /// </summary>
    private const int HotkeyId = 1, PublicHotkeyId = 2, WmHotkey = 0x0312, WhMouseLl = 14, WmMouseWheel = 0x020A,
        WmXButtonDown = 0x020B, WmXButtonUp = 0x020C, GwOwner = 4, DwmWaCloaked = 14;
    private const uint ModAlt = 1, ModControl = 2, ModShift = 4, ModWin = 8, ModNoRepeat = 0x4000, WdaExcludeFromCapture = 0x11;

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, int command);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int count);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextLength(nint window);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out NativeRect rect);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint window, nint hdc, uint flags);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint window);
    [DllImport("user32.dll", EntryPoint = "GetCursorInfo")] private static extern bool GetCursorInfoNative(ref CursorInfo cursor);
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint window, int id);
    [DllImport("user32.dll")] private static extern nint SetWindowsHookEx(int hook, LowLevelMouseProc callback, nint module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);
}
