/*
 * Shows a small topmost card near the top right of the work area with a stream's title, its state
 * and audio, the time live and one line per viewer. The owner pushes every change through
 * UpdateStatus, which rebuilds the viewer lines and restarts a one-second timer whose ticks
 * rewrite the state line through ShowTime. Only the first UpdateStatus after construction or after
 * HideStatus shows the window and plays the entry motion. HideStatus stops the timer and passes
 * Hide to the exit motion. Opacity drops to one minus the mobile fade strength, except while the
 * mouse is over the card.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Harmony.Share;

/// <summary>
/// The stream's status card in the top right corner: title, time live, viewers and audio.
/// </summary>
internal sealed class StreamStatusWindow : Window
{
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

    /// <summary>
    /// White at alpha 0xCC, used for the state line, the mute notes and the empty-list placeholder.
    /// </summary>
    private static readonly Brush Dim = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));
    private readonly Border surface = new() { CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x1E, 0x1E, 0x22)), BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)), BorderThickness = new Thickness(1), Padding = new Thickness(14, 10, 14, 10) };
    private readonly TextBlock title = new() { Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock state = new() { Foreground = Dim, Margin = new Thickness(0, 2, 0, 4) };
    private readonly StackPanel viewerList = new();
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly FrostedGlass frostedGlass;
    /// <summary>
    /// Start time in Unix milliseconds; zero makes ShowTime leave the time out.
    /// </summary>
    private long startedAt;
    /// <summary>
    /// Built by UpdateStatus and shown after the elapsed time on each tick.
    /// </summary>
    private string stateText = "";
    /// <summary>
    /// Set while the window is shown, so Show and the entry motion run once per showing.
    /// </summary>
    private bool shown;
    /// <summary>
    /// Kept between 0 and 0.9 by SetMobileFadeStrength.
    /// </summary>
    private double fade;

    public StreamStatusWindow()
    {
        Width = 260;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        // Sits 14 px in from the work area's right and top edges; with a right edge of 1920 the
        // card's Left is 1920 - 260 - 14 = 1646.
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 14;
        Top = area.Top + 14;
        surface.Child = new StackPanel { Children = { title, state, viewerList } };
        Content = surface;
        frostedGlass = new FrostedGlass(this, surface, _ => { }, () => 0x11);
        clock.Tick += (_, _) => ShowTime();
        // Stops the timer so no ticks arrive after the window closes.
        Closed += (_, _) => clock.Stop();
        MouseEnter += (_, _) => Fade(true);
        MouseLeave += (_, _) => Fade(false);
        // The native handle exists only from SourceInitialized on, so the style and affinity are
        // set here.
        SourceInitialized += (_, _) =>
        {
            nint window = new WindowInteropHelper(this).Handle;
            // Index -20 selects the extended style, and the OR keeps the bits already set.
            SetWindowLongPtr(window, -20, GetWindowLongPtr(window, -20) | 0x8000080); // NOACTIVATE | TOOLWINDOW
            SetWindowDisplayAffinity(window, 0x11); // left out of the stream it describes
        };
    }

    public void UpdateStatus(string title, long startedAt, bool preparing, bool paused, IReadOnlyList<StreamViewerStatus> viewers, bool audioEnabled, bool audioAvailable)
    {
        this.title.Text = title;
        // Preparing forces zero, so no time is shown until the stream starts.
        this.startedAt = preparing ? 0 : startedAt;
        // "unavailable" wins over the enabled flag; a paused stream with audio available but
        // disabled reads "Paused · Audio off".
        stateText = (preparing ? "Preparing…" : paused ? "Paused" : "Live") + " · Audio " + (!audioAvailable ? "unavailable" : audioEnabled ? "on" : "off");
        viewerList.Children.Clear();
        foreach (var viewer in viewers)
        {
            var line = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            line.Inlines.Add(new Run(viewer.Username) { Foreground = Paint(viewer.Color) });
            // With both mutes the line gets " · cursor muted · chat muted" after the name.
            var muted = (viewer.CursorMuted ? " · cursor muted" : "") + (viewer.ChatMuted ? " · chat muted" : "");
            if (muted.Length > 0) line.Inlines.Add(new Run(muted) { Foreground = Dim });
            viewerList.Children.Add(line);
        }
        if (viewers.Count == 0) viewerList.Children.Add(new TextBlock { Text = "No viewers yet", Foreground = Dim });
        // Refreshes at once rather than waiting up to a second for the next tick.
        ShowTime();
        clock.Start();
        // Calls made while the card is already shown only update its content.
        if (shown) return;
        shown = true;
        Show();
        Fade(IsMouseOver);
        Motion.Enter(surface, new Point(1, 0), -14);
    }

    public void HideStatus()
    {
        clock.Stop();
        if (!shown) return;
        shown = false;
        Motion.Exit(surface, Hide, -8);
    }

    public void SetMobileFadeStrength(double fade)
    {
        // Opacity never drops below 0.1; a strength of 1.5 becomes 0.9, and the card then sits at
        // 0.1 until hovered.
        this.fade = Math.Clamp(fade, 0, 0.9);
        Fade(IsMouseOver);
    }

    public void Signal(double r, double g, double b, double intensity) => frostedGlass.Signal(r, g, b, intensity);

    private void ShowTime()
    {
        // Math.Max keeps a start time in the future from producing a negative span.
        var elapsed = TimeSpan.FromMilliseconds(Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAt));
        // 3725 seconds reads "1:02:05" and 125 seconds reads "2:05"; hours keep counting past 24.
        var time = elapsed.TotalHours >= 1 ? $"{(int)elapsed.TotalHours}:{elapsed:mm\\:ss}" : $"{elapsed:m\\:ss}";
        state.Text = startedAt > 0 ? $"{time} · {stateText}" : stateText;
    }

    private void Fade(bool over) => BeginAnimation(OpacityProperty, new DoubleAnimation(over ? 1 : 1 - fade, Motion.Fade));

    private static Brush Paint(string color)
    {
        // Any string the converter cannot read, null included, falls back to white.
        try { return (Brush)new BrushConverter().ConvertFromString(color)!; }
        catch { return Brushes.White; }
    }
}
