/*
 * Draws viewers' pointers, typing marks and chat bubbles in a transparent, topmost, click-through
 * window, which is excluded from capture so it stays out of the shared picture. SetEnabled decides
 * what to cover. A monitor is covered once, while a window target is re-read every 100 ms, and the
 * overlay hides whenever that window is hidden or minimised. Positions arrive as fractions of the
 * covered area, and Place turns them into canvas coordinates. Elements are kept per username in
 * dictionaries, so each update moves or replaces that user's element instead of adding another.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Harmony.Share;

/// <summary>
/// Click-through layer over the shared screen or window with the viewers' pointers and chat.
/// </summary>
internal sealed class ShareOverlayWindow : Window
{
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int count);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint window, int attribute, out NativeRect value, int size);
    private delegate bool EnumWindowsProc(nint window, nint parameter);
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// The arrow's tip is at (0, 0), so placing the pointer canvas at a coordinate puts the tip
    /// exactly there.
    /// </summary>
    private static readonly Geometry Arrow = Geometry.Parse("M0,0 L0,17 L4.5,13 L7.5,20 L10,19 L7,12 L12.5,12 Z");
    /// <summary>
    /// Touch pointers are a dot of radius 7 centred on the point.
    /// </summary>
    private static readonly Geometry Dot = new EllipseGeometry(new Point(0, 0), 7, 7);
    private static readonly Brush Shade = new SolidColorBrush(Color.FromArgb(0xE6, 0x1E, 0x1E, 0x22));
    private readonly Canvas canvas = new() { IsHitTestVisible = false };
    /// <summary>
    /// This holds fixed-position bubbles, stacked upward from 16 units in from the bottom-left
    /// corner.
    /// </summary>
    private readonly StackPanel fixedStack = new();
    private readonly Dictionary<string, Canvas> cursors = [];
    private readonly Dictionary<string, Border> bubbles = [], typingMarks = [];
    /// <summary>
    /// The timer runs only while a window target is being tracked.
    /// </summary>
    private readonly DispatcherTimer follow = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// This is the tracked window handle; it is 0 when a monitor is covered or the overlay is
    /// disabled.
    /// </summary>
    private nint target;

    public ShareOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Canvas.SetLeft(fixedStack, 16);
        Canvas.SetBottom(fixedStack, 16);
        canvas.Children.Add(fixedStack);
        Content = canvas;
        follow.Tick += (_, _) => Follow();
        Closed += (_, _) => follow.Stop();
        SourceInitialized += (_, _) =>
        {
            nint window = new WindowInteropHelper(this).Handle;
            // The transparent and layered styles together let mouse input pass through to the
            // windows underneath.
            SetWindowLongPtr(window, -20, GetWindowLongPtr(window, -20) | 0x80800A0); // NOACTIVATE | LAYERED | TOOLWINDOW | TRANSPARENT
            SetWindowDisplayAffinity(window, 0x11);
        };
    }

    public void SetEnabled(bool enabled, string displaySurface, string label, string deviceId, int width, int height, nint ownWindow)
    {
        // Tracking always stops first, so a new target fully replaces the previous one.
        follow.Stop();
        target = 0;
        if (!enabled)
        {
            // Disabling removes every per-user element. The fixed stack is added back because
            // clearing the canvas also removed it.
            Hide();
            canvas.Children.Clear();
            fixedStack.Children.Clear();
            canvas.Children.Add(fixedStack);
            cursors.Clear();
            bubbles.Clear();
            typingMarks.Clear();
            return;
        }
        // The client's own sources are "window:<handle>" and "screen:<index>" (capture-started); others go by label and size.
        if (deviceId.StartsWith("window:") && long.TryParse(deviceId[7..], out var handle) && IsWindow((nint)handle)) target = (nint)handle;
        else if (deviceId.StartsWith("screen:") && int.TryParse(deviceId[7..], out var index) && Forms.Screen.AllScreens.ElementAtOrDefault(index) is { } screen)
        {
            // A "screen:<index>" id indexes Screen.AllScreens from 0. An index out of range, like
            // a "window:<handle>" that no longer names a live window, falls through to the label
            // checks.
            Cover(screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height);
            return;
        }
        else if (displaySurface == "monitor")
        {
            // Labels of the native source list: "Primary display", "Display N" (N-th screen); else the size tells.
            var screens = Forms.Screen.AllScreens;
            var sized = screens.FirstOrDefault(screen => screen.Bounds.Width == width && screen.Bounds.Height == height);
            // For example, "Display 2" picks AllScreens[1] when at least two screens exist.
            // "Primary display", or no screen with exactly the given width and height, picks the
            // primary screen; otherwise the first screen of that size is used.
            var chosen = label.StartsWith("Display ") && int.TryParse(label[8..], out var number) && number >= 1 && number <= screens.Length ? screens[number - 1]
                : label == "Primary display" || sized is null ? Forms.Screen.PrimaryScreen! : sized;
            Cover(chosen.Bounds.Left, chosen.Bounds.Top, chosen.Bounds.Width, chosen.Bounds.Height);
            return;
        }
        else if (displaySurface == "window" && label.Length > 0)
        {
            var process = (uint)Environment.ProcessId;
            var title = new StringBuilder(512);
            // This finds the first visible top-level window in enumeration order that is outside
            // this process, is not ownWindow, and whose title equals the label exactly. Returning
            // false stops the scan, and titles longer than 511 characters are cut off and so
            // cannot match.
            EnumWindows((window, _) =>
            {
                GetWindowThreadProcessId(window, out var owner);
                if (window == ownWindow || owner == process || !IsWindowVisible(window)) return true;
                GetWindowText(window, title, title.Capacity);
                if (title.ToString() != label) return true;
                target = window;
                return false;
            }, 0);
        }
        // A found window, including one from a valid "window:<handle>", is covered at once and
        // then every 100 ms; when nothing is found, the overlay hides.
        if (target != 0)
        {
            Follow();
            follow.Start();
            return;
        }
        Hide();
    }

    public void UpdateCursor(string username, string color, string kind, double x, double y, string pointerType)
    {
        // A user's first update builds their pointer canvas from the shape plus a name pill offset
        // 12 right and 18 down.
        if (!cursors.TryGetValue(username, out var pointer))
        {
            var brush = Paint(color);
            var name = Pill(brush, username, brush);
            Canvas.SetLeft(name, 12);
            Canvas.SetTop(name, 18);
            cursors[username] = pointer = new Canvas { Children = { new System.Windows.Shapes.Path { Fill = brush, Stroke = Brushes.White, StrokeThickness = 1.2 }, name } };
            canvas.Children.Add(pointer);
        }
        ((System.Windows.Shapes.Path)pointer.Children[0]).Data = kind == "touch" || pointerType == "touch" ? Dot : Arrow;
        // x and y are fractions of the overlay size. For example, 0.5 and 0.25 on a 1920×1080-unit
        // overlay put the tip at (960, 270).
        Place(pointer, x, y, 0, 0);
    }

    public void HideCursor(string username)
    {
        // A username with no pointer is ignored.
        if (cursors.Remove(username, out var pointer)) canvas.Children.Remove(pointer);
    }

    public void UpdateChat(string username, string color, string text, bool typing, double x, double y, bool fixedPosition)
    {
        // The bubble's border holds the user's colour, which is reused just below as the colour of
        // the name.
        if (!bubbles.TryGetValue(username, out var bubble)) bubbles[username] = bubble = Pill(Paint(color), "", Brushes.White);
        var line = (TextBlock)bubble.Child;
        line.Inlines.Clear();
        line.Inlines.Add(new Run(username + "  ") { Foreground = bubble.BorderBrush, FontWeight = FontWeights.SemiBold });
        line.Inlines.Add(new Run(typing ? text + " •••" : text));
        (bubble.Parent as Panel)?.Children.Remove(bubble);
        // The bubble was detached first because a WPF element can have only one parent; that lets
        // it move between the fixed stack and the canvas.
        if (fixedPosition) fixedStack.Children.Add(bubble);
        else
        {
            canvas.Children.Add(bubble);
            // A floating bubble sits 14 right and 42 below the point, lower than the pointer's
            // name pill.
            Place(bubble, x, y, 14, 42);
        }
    }

    public void UpdateTyping(string username, string color, bool active, double x, double y)
    {
        // Every call removes the old mark, so inactive simply clears it and active draws a new one
        // 26 units above the point.
        if (typingMarks.Remove(username, out var mark)) canvas.Children.Remove(mark);
        if (!active) return;
        var brush = Paint(color);
        typingMarks[username] = mark = Pill(brush, "•••", brush);
        canvas.Children.Add(mark);
        Place(mark, x, y, 14, -26);
    }

    public void ClearChat(string username)
    {
        // The bubble is removed from whichever panel currently holds it.
        if (bubbles.Remove(username, out var bubble)) (bubble.Parent as Panel)?.Children.Remove(bubble);
    }

    private void Follow()
    {
        // DWMWA_EXTENDED_FRAME_BOUNDS: the visible frame, as captured.
        if (!IsWindowVisible(target) || IsIconic(target) || DwmGetWindowAttribute(target, 9, out var r, 16) != 0) { Hide(); return; }
        // A hidden or minimised target, or a failed DWM call, hides the overlay but leaves the
        // timer running, so it reappears once the window is shown again.
        Cover(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    // Device pixels in; moves onto the target's monitor first so its DPI converts them.
    private void Cover(int x, int y, int width, int height)
    {
        nint window = new WindowInteropHelper(this).EnsureHandle();
        // Moving first without resizing puts the overlay on the target's monitor, so
        // GetDpiForWindow then reports that monitor's DPI.
        SetWindowPos(window, 0, x, y, 0, 0, 0x0015); // NOACTIVATE | NOZORDER | NOSIZE
        // WPF positions are in 96-DPI units. For example, at 144 DPI the scale is 1.5, so a
        // 2880-pixel-wide area becomes 1920 units; the Max keeps a 0 DPI from dividing by zero.
        double scale = Math.Max(1, GetDpiForWindow(window)) / 96.0;
        Left = x / scale;
        Top = y / scale;
        Width = width / scale;
        Height = height / scale;
        // Follow calls this every tick, so Show runs only when the overlay is hidden.
        if (!IsVisible) Show();
    }

    private void Place(UIElement element, double x, double y, double dx, double dy)
    {
        // dx and dy are fixed offsets in device-independent units, added after the fractions are
        // scaled.
        Canvas.SetLeft(element, x * Width + dx);
        Canvas.SetTop(element, y * Height + dy);
    }

    private static Border Pill(Brush color, string text, Brush foreground) => new()
    {
        Background = Shade, BorderBrush = color, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
        Padding = new Thickness(7, 2, 7, 3), Margin = new Thickness(0, 6, 0, 0), MaxWidth = 300, HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock { Text = text, Foreground = foreground, FontSize = 13, TextWrapping = TextWrapping.Wrap },
    };

    /// <summary>
    /// Any string BrushConverter accepts, such as "#RRGGBB" or a named colour, is used as given;
    /// anything it rejects becomes white.
    /// </summary>
    private static Brush Paint(string color)
    {
        try { return (Brush)new BrushConverter().ConvertFromString(color)!; }
        catch { return Brushes.White; }
    }
}
