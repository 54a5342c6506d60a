/*
 * Shows a topmost circular HUD at the pointer that does not take focus. While a chord is held, the
 * user picks one of up to 50 text replies by pointing in a direction or by turning the mouse
 * wheel, and ReplySelected fires when the chord is released on a selection. The caller drives it
 * by calling Poll repeatedly with the current input state. The first held Poll opens the window
 * through OpenAtPointer, which builds two rings of card Borders. Each later Poll updates the
 * RheelSelection, eases the drawn step in UpdateVisualStep, and redraws through RenderSelection
 * and RenderCard. When FrostedGlass.Enabled is set at open, a timer grabs and blurs the desktop
 * behind the window into one WriteableBitmap, which backs the plate outline, the center card and
 * every card.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows;
using Screen = System.Windows.Forms.Screen;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Harmony.Share;

/// <summary>
/// Windows are created and polled on the UI thread. All per-hold state lives in instance fields,
/// and Reset clears it.
/// </summary>
public sealed class RheelWindow : Window
{
    /// <summary>
    /// Used when Poll receives no options. Its length also sizes the selection before the first
    /// open.
    /// </summary>
    public static readonly string[] Defaults = ["Yes", "No", "Hi", "Bye", "Left", "Right", "Up", "Down", "wow", "Eek!", ":O", "brb", "g2g", "restarting"];
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetCursorPos(out System.Drawing.Point point);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(nint window, out NativeRect rect);
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    /// <summary>
    /// Field order matches the left, top, right, bottom layout that GetWindowRect fills.
    /// </summary>
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    private readonly System.Windows.Controls.Canvas canvas = new(), cardLayer = new();
    /// <summary>
    /// Two rings of cards, indexed by page parity through PositiveMod(page, 2). An outgoing page
    /// and an incoming page can then share a slot during a handoff, each on its own Border.
    /// </summary>
    private readonly List<System.Windows.Controls.Border>[] cards = [[], []];
    /// <summary>
    /// The center label. RenderSelection sets it to the selected reply, or to the fallback text
    /// when nothing is selected.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock hint = new() { TextAlignment = System.Windows.TextAlignment.Center, Foreground = Brushes.White, FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold, Width = 142, MaxHeight = 70, TextWrapping = System.Windows.TextWrapping.Wrap, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Center };
    private string[] replies = Defaults;
    private RheelSelection selection = new(Defaults.Length);
    /// <summary>
    /// Window center in physical pixels. Poll subtracts it from the cursor position and divides by
    /// scale to get the pointer offset in device-independent units.
    /// </summary>
    private System.Drawing.Point center;
    private double scale = 1;
    /// <summary>
    /// held is set by the first chord Poll. cancelled blocks any selection until the chord is
    /// released. wheelMode stops the pointer from moving the selection once the wheel has scrolled.
    /// </summary>
    private bool held, cancelled, wheelMode;
    /// <summary>
    /// wheelRemainder keeps the part of the wheel delta that has not yet made a full 120-unit
    /// notch.
    /// </summary>
    private int wheelIndex, wheelRemainder;
    /// <summary>
    /// The step actually drawn. It trails selection.VisualStep while an eased jump is in progress.
    /// </summary>
    private double renderedVisualStep;
    /// <summary>
    /// A value of 0 means no frame has been drawn yet, so the next UpdateVisualStep snaps instead
    /// of easing.
    /// </summary>
    private long lastVisualTick;
    private bool easingVisualJump, wasFirstPageLocked;
    public event Action<string>? ReplySelected;

    // Whole-desktop frosted glass: grab the screen under the HUD, blur it at reduced
    // resolution, and feed it to both plate layers.
    private readonly GlassBackdrop grabber = new();
    private readonly DisplayTimer frostTimer = new(System.Windows.Threading.DispatcherPriority.Background);
    private WriteableBitmap? frost;
    /// <summary>
    /// framePixels receives the 4-byte-per-pixel image copied out of the native buffer.
    /// frameScratch is a working array of the same length passed to FrostFrame.
    /// </summary>
    private byte[] framePixels = [], frameScratch = [];
    /// <summary>
    /// Unmanaged buffer of frameBytes bytes that the grabber writes into. It is reallocated only
    /// when the needed size changes.
    /// </summary>
    private nint frameBuffer;
    private int frameBytes;
    private bool glass;
    /// <summary>
    /// Angular samples of the plate outline, spaced 3 degrees apart.
    /// </summary>
    private const int PlateSamples = 120;
    private const double PlatePadding = 16;
    /// <summary>
    /// plateRadii holds one outline radius per sample. plateScratch is the work buffer Smooth
    /// writes into before copying back.
    /// </summary>
    private readonly double[] plateRadii = new double[PlateSamples], plateScratch = new double[PlateSamples];
    /// <summary>
    /// plateFrost and plateTint draw the same plate geometry: the blurred desktop first, then a
    /// tint with a rim stroke on top. marker is an open stroked arc just inside the plate edge at
    /// the selected slot.
    /// </summary>
    private readonly System.Windows.Shapes.Path plateFrost = new() { IsHitTestVisible = false }, plateTint = new() { Fill = GlassPlateTint, Stroke = GlassRims[12], StrokeThickness = 1, IsHitTestVisible = false }, marker = new() { Stroke = GlassMarker, StrokeThickness = 3.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, IsHitTestVisible = false };
    /// <summary>
    /// Stopwatch timestamp before which timer-driven refreshes are skipped.
    /// </summary>
    private long nextFrost;

    // Reads the desktop behind the plates. Skipped while hidden, unless the HUD is opening.
    private void RefreshFrost() => RefreshFrost(false);
    /// <summary>
    /// Passing opening = true bypasses the visibility check, the throttle and Motion.Moving. The
    /// window is not yet shown at that point, and a backdrop must exist before OpenAt builds
    /// brushes on frost.
    /// </summary>
    private void RefreshFrost(bool opening)
    {
        if (!glass || (!IsVisible && !opening)) return;
        long now = Stopwatch.GetTimestamp();
        // Refreshes are throttled by their own cost and paused while an animation runs.
        if (now < nextFrost || Motion.Moving)
        {
            if (!opening) return;
        }
        nint window = new WindowInteropHelper(this).Handle;
        // Window bounds are in physical screen pixels. No handle or a failed query leaves the
        // previous backdrop in place.
        if (window == 0 || !GetWindowRect(window, out NativeRect r)) return;
        int width = r.Right - r.Left, height = r.Bottom - r.Top;
        // A quarter-size backdrop is plenty under heavily blurred frosted glass.
        int frostWidth = Math.Max(1, width / 2), frostHeight = Math.Max(1, height / 2);
        // The native buffer size comes from GlassBackdrop and can differ from the managed pixel
        // array, which is sized separately below.
        int bytes = GlassBackdrop.BufferBytes(frostWidth, frostHeight);
        // Everything is reallocated together on first use or when the size changes. For example, a
        // 510-pixel window gives a 255 x 255 backdrop and a 260100-byte pixel array.
        if (bytes != frameBytes || frost is null)
        {
            if (frameBuffer != 0) Marshal.FreeHGlobal(frameBuffer);
            frameBuffer = Marshal.AllocHGlobal(bytes);
            frameBytes = bytes;
            framePixels = new byte[frostWidth * frostHeight * 4];
            frameScratch = new byte[framePixels.Length];
            frost = new WriteableBitmap(frostWidth, frostHeight, 96, 96, PixelFormats.Bgr32, null);
        }
        // A failed grab keeps the last blurred frame on screen.
        if (!grabber.Grab(r.Left, r.Top, width, height, frostWidth, frostHeight, frameBuffer)) return;
        // Pixel data is read starting 16 bytes into the native buffer, as many bytes as the
        // managed array holds.
        Marshal.Copy(frameBuffer + 16, framePixels, 0, framePixels.Length);
        FrostedGlass.FrostFrame(framePixels, frameScratch, frostWidth, frostHeight, 9);
        // Stride is frostWidth * 4 bytes per row for the Bgr32 bitmap. Every brush built on frost
        // sees the new pixels without being rebuilt.
        frost.WritePixels(new Int32Rect(0, 0, frostWidth, frostHeight), framePixels, frostWidth * 4, 0);
        long done = Stopwatch.GetTimestamp();
        // The next refresh waits as long as this one took. A 6 ms grab and blur blocks refreshes
        // for the following 6 ms, so a slow capture never runs back to back.
        nextFrost = done + (done - now);
    }
    // One raster serves all three layers; each is this ImageBrush viewing its part of it.
    private ImageBrush FrostFor(double left, double top, double width, double height) => new(frost!) {
        Viewbox = new Rect(left / Width, top / Height, width / Width, height / Height), ViewboxUnits = BrushMappingMode.RelativeToBoundingBox, Stretch = Stretch.Fill
    };

    /// <summary>
    /// Sets up a borderless, transparent, topmost window that takes no focus. Its real size and
    /// position are set per open in OpenAt.
    /// </summary>
    public RheelWindow()
    {
        // Placeholder diameter. OpenAt resizes the window to fit the DPI and the monitor's work
        // area.
        Width = Height = 510;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Content = canvas;
        // The timer only runs while the HUD is up. OpenAt starts it, and both Dismiss and hiding
        // stop it.
        frostTimer.Tick += RefreshFrost;
        IsVisibleChanged += (_, _) => { if (!IsVisible) frostTimer.Stop(); };
        // SourceInitialized is the first point where the native handle exists, so style changes
        // and display affinity are applied here.
        SourceInitialized += (_, _) =>
        {
            nint window = new WindowInteropHelper(this).Handle;
            // Reads the extended style at index -20 and ORs two bits into it, keeping every
            // existing bit.
            long extended = GetWindowLongPtr(window, -20).ToInt64();
            SetWindowLongPtr(window, -20, new nint(extended | 0x8000000L | 0x20L));
            SetWindowDisplayAffinity(window, 17); // WDA_EXCLUDEFROMCAPTURE: screenshots show the desktop behind the HUD, not the HUD
        };
    }

    /// <summary>
    /// Called once per input tick. If the HUD is unavailable, it resets. When the chord is
    /// released, it applies any last wheel delta, commits the selection only if the hold was live
    /// and uncancelled, resets, and then raises ReplySelected. While the chord is held, the first
    /// call opens the HUD, and every call moves the selection by wheel or pointer before redrawing.
    /// </summary>
    public void Poll(bool available, bool chordHeld, bool cancel, string[] options, int wheelDelta = 0)
    {
        if (!available) { Reset(); return; }
        if (!chordHeld)
        {
            if (!cancelled && wheelDelta != 0) ApplyWheelDelta(wheelDelta);
            bool hasSelection = held && IsVisible && !cancelled && !cancel && selection.Selected;
            // The reply is read before Reset, and the event fires after Reset, so handlers see the
            // HUD already dismissing.
            string selected = replies[selection.Index];
            Reset();
            if (hasSelection) ReplySelected?.Invoke(selected);
            return;
        }
        // held stays true so the still-held chord does not reopen the HUD. The later release then
        // resets without raising ReplySelected.
        if (cancel) { cancelled = true; Dismiss(); held = true; return; }
        if (!held)
        {
            held = true;
            // Only the first 50 options are used. An empty options array falls back to Defaults.
            replies = options.Length == 0 ? Defaults : [.. options.Take(50)];
            selection = new RheelSelection(replies.Length);
            OpenAtPointer();
        }
        if (cancelled || !IsVisible) return;
        if (wheelDelta != 0) ApplyWheelDelta(wheelDelta);
        if (!wheelMode)
        {
            GetCursorPos(out System.Drawing.Point pointer);
            // Example: at scale 1.5, a pointer 150 physical pixels right of center moves the
            // selection by (100, 0).
            selection.Move((pointer.X - center.X) / scale, (pointer.Y - center.Y) / scale);
        }
        UpdateVisualStep();
        RenderSelection();
    }

    /// <summary>
    /// Clears the per-hold flags and wheel state and starts the dismissal. replies and selection
    /// stay as they are until the next open replaces them.
    /// </summary>
    public void Reset()
    {
        held = cancelled = wheelMode = false; wheelIndex = wheelRemainder = 0; lastVisualTick = 0; easingVisualJump = false;
        Dismiss();
    }
    /// <summary>
    /// True while the exit fade runs. It stops Dismiss from restarting and tells OpenAt to cut the
    /// fade short.
    /// </summary>
    private bool dismissing;
    private void Dismiss()
    {
        if (!IsVisible || dismissing) return;
        frostTimer.Stop();
        // With client-area animation off, or before any open has installed a ScaleTransform, the
        // window hides at once.
        if (!SystemParameters.ClientAreaAnimation || canvas.RenderTransform is not ScaleTransform scaler) { Hide(); return; }
        dismissing = true; // Poll must not restart the fade before this dismissal lands
        DoubleAnimation fade = new(canvas.Opacity, 0, Motion.ExitDuration) { EasingFunction = Motion.ExitEase };
        // Checking dismissing means a fade cancelled by OpenAt cannot hide the reopened window
        // when it completes.
        fade.Completed += (_, _) => { if (dismissing) { dismissing = false; Hide(); } };
        DoubleAnimation shrink = new(scaler.ScaleX, 0.9, Motion.ExitDuration) { EasingFunction = Motion.ExitEase };
        scaler.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
        scaler.BeginAnimation(ScaleTransform.ScaleYProperty, shrink);
        canvas.BeginAnimation(OpacityProperty, fade);
    }

	    /// <summary>
	    /// Turns raw wheel delta into whole 120-unit notches. Integer division truncates toward
	    /// zero, so the remainder keeps its sign. For example, -200 gives -1 notch and leaves -80;
	    /// a further -40 makes -120, which is one more notch with 0 left.
	    /// </summary>
	    private void ApplyWheelDelta(int delta)
	    {
	        wheelRemainder += delta;
	        int notches = wheelRemainder / 120;
	        wheelRemainder -= notches * 120;
        if (notches == 0) return;
        // The first notch only switches into wheel mode, on a fresh selection at index 0. That
        // notch is consumed, and any further notches move from there.
        if (!wheelMode)
        {
            wheelMode = true;
            wheelIndex = 0;
            selection = new RheelSelection(replies.Length);
            selection.SelectWheelIndex(0);
            renderedVisualStep = 0;
            lastVisualTick = 0;
            notches -= Math.Sign(notches); // first scroll in chord mode selects the first reply
        }
        // Outward notches wrap. With 14 replies at index 12 and notches = -3, the new index is (12
        // + 3) % 14 = 1. Inward notches decrease the index and stop at 0 without wrapping.
        int before = wheelIndex;
        // Negative goes to the next reply (away from the HUD). Normalize before adding so the
        // widest possible wheel delta cannot overflow a 32-bit modulo calculation.
        wheelIndex = notches < 0 ? (wheelIndex + (-notches % replies.Length)) % replies.Length : Math.Max(0, wheelIndex - notches);
        selection.SelectWheelIndex(wheelIndex);
        // Only an outward wrap re-derives the phase, so wheel snapping skips the visual jump.
        if (notches < 0 && wheelIndex < before)
        {
            // After a wrap, the drawn step jumps straight to the new phase instead of easing back
            // around the whole ring.
            renderedVisualStep = selection.VisualStep;
            lastVisualTick = 0;
        }
    }

    /// <summary>
    /// Moves renderedVisualStep toward selection.VisualStep. It snaps when animation is off, on the
    /// first frame, or when the first-page lock changes. Otherwise it follows small changes
    /// directly and eases only jumps larger than 0.7, using the real time since the previous call.
    /// </summary>
    private void UpdateVisualStep()
    {
        long now = Stopwatch.GetTimestamp();
        double target = selection.VisualStep;
        // lastVisualTick == 0 is set by Reset, OpenAt and ApplyWheelDelta to request a snap.
        if (!SystemParameters.ClientAreaAnimation || lastVisualTick == 0 || selection.FirstPageLocked != wasFirstPageLocked)
        {
            renderedVisualStep = target;
            easingVisualJump = false;
        }
        else
        {
            // During a lock the first page is immune to the logical jumps, so its whole motion is
            // this small angular offset - ease it (flow the ring) like any other small change.
            if (selection.FirstPageLocked)
            {
                double offset = target - renderedVisualStep;
                // Picks the equivalent of the target that is a whole number of Slots away and
                // nearest the drawn step. With 8 slots, rendered 0.2 and target 7.9, the offset
                // 7.7 rounds to 1 turn, so the target becomes -0.1.
                target -= selection.Slots * Math.Round(offset / selection.Slots);
            }
            double jump = target - renderedVisualStep;
            // Easing starts only once the step jumps by more than a fraction of a slot; smaller
            // changes are followed directly.
            if (!easingVisualJump && Math.Abs(jump) > 0.7) easingVisualJump = true;
            if (easingVisualJump)
            {
                // Elapsed seconds since the previous frame, so the easing speed does not depend on
                // how often Poll runs.
                double seconds = (double)(now - lastVisualTick) / Stopwatch.Frequency;
                renderedVisualStep = RheelSpiral.EaseVisualStep(renderedVisualStep, target, seconds);
                // Within 0.025 of the target, the step lands exactly on it and easing ends.
                if (Math.Abs(target - renderedVisualStep) < 0.025) { renderedVisualStep = target; easingVisualJump = false; }
            }
            else renderedVisualStep = target;
        }
        wasFirstPageLocked = selection.FirstPageLocked;
        lastVisualTick = now;
    }

    /// <summary>
    /// Opens the HUD centered on the current cursor position.
    /// </summary>
    private void OpenAtPointer() { GetCursorPos(out System.Drawing.Point pointer); OpenAt(pointer); }
    /// <summary>
    /// Sizes and places the window on the pointer's monitor and rebuilds the cards, plates and
    /// center card. It then draws the first frame before Show and starts the entrance animation.
    /// </summary>
    private void OpenAt(System.Drawing.Point pointer)
    {
        if (dismissing) { dismissing = false; Hide(); } // a mid-dismiss Activate would leave the fade running on a visible window
        // Working area of the monitor under the pointer, in physical pixels.
        System.Drawing.Rectangle area = Screen.FromPoint(pointer).WorkingArea;
        nint window = new WindowInteropHelper(this).EnsureHandle();
        // Moving the window onto the pointer's monitor first lets GetDpiForWindow report that
        // monitor's DPI.
        SetWindowPos(window, 0, pointer.X, pointer.Y, 0, 0, 0x0015); // NOACTIVATE | NOZORDER | NOSIZE
        // For example, 144 DPI gives scale 1.5. The Max keeps a zero DPI from producing a zero
        // scale.
        scale = Math.Max(1, GetDpiForWindow(window)) / 96.0;
        // At scale 1.5 the diameter is 765 pixels, unless the work area's shorter side is smaller.
        double physicalDiameter = Math.Min(510 * scale, Math.Min(area.Width, area.Height));
        // Centers on the pointer but clamps the whole circle inside the work area. This assumes
        // the diameter fits, which the Min above guarantees.
        double left = Math.Clamp(pointer.X - physicalDiameter / 2, area.Left, area.Right - physicalDiameter);
        double top = Math.Clamp(pointer.Y - physicalDiameter / 2, area.Top, area.Bottom - physicalDiameter);
        Width = Height = physicalDiameter / scale;
        Left = left / scale;
        Top = top / scale;
        // The clamped physical center. It can differ from the pointer near screen edges, and Poll
        // measures pointer offsets from it.
        center = new System.Drawing.Point((int)(left + physicalDiameter / 2), (int)(top + physicalDiameter / 2));
        // The hint TextBlock is reused each open, so it must leave its previous center Border
        // before it can join a new one.
        if (hint.Parent is Border oldCenter) oldCenter.Child = null;
        canvas.Children.Clear(); // also detaches previous cards from old ring containers
        renderedVisualStep = 0; lastVisualTick = 0; easingVisualJump = false; wasFirstPageLocked = false;
        // At the default diameter, mid is 255 and cards sit on a 175-unit ring.
        double mid = Width / 2, radius = mid - 80;
        cardLayer.Width = cardLayer.Height = Width;
        cardLayer.Children.Clear();
        Panel.SetZIndex(cardLayer, 2);
        // Both rings get one card per slot, on the same positions. Slot 0 is at the top, and
        // angles increase clockwise.
        for (int ring = 0; ring < cards.Length; ring++)
        {
            cards[ring].Clear();
            for (int i = 0; i < selection.Slots; i++)
            {
                double angle = i * Math.PI * 2 / selection.Slots;
                Grid contentGrid = new();
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                TextBlock number = new() { FontSize = 10, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
                TextBlock reply = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(reply, 1);
                contentGrid.Children.Add(number);
                contentGrid.Children.Add(reply);
                Border card = new() { Padding = new Thickness(6, 5, 8, 5), CornerRadius = new CornerRadius(15), Child = contentGrid };
                // Cards are 132 x 62. The offsets 66 and 31 below are half that, so each card is
                // centered on its ring point.
                Border cardShell = new() { Width = 132, Height = 62, CornerRadius = new CornerRadius(PlatePadding), BorderThickness = new Thickness(1), Child = card };
                // The child order Scale, Rotate, Translate is relied on by RenderCard and
                // ShapePlate, which read Children[0], [1] and [2] by index.
                TransformGroup transform = new();
                transform.Children.Add(new ScaleTransform());
                transform.Children.Add(new RotateTransform());
                transform.Children.Add(new TranslateTransform());
                cardShell.RenderTransform = transform;
                cardShell.RenderTransformOrigin = new Point(0.5, 0.5);
                Canvas.SetLeft(cardShell, mid + Math.Sin(angle) * radius - 66);
                Canvas.SetTop(cardShell, mid - Math.Cos(angle) * radius - 31);
                cardLayer.Children.Add(cardShell);
                cards[ring].Add(cardShell);
            }
        }
        canvas.Children.Add(cardLayer);
        // Glass mode is chosen once per open. Cards drawn in the other mode are restyled because
        // glass is part of their cached tag.
        glass = FrostedGlass.Enabled;
        if (glass)
        {
            // Two plate layers behind the cards: the blurred desktop, then a dark tint.
            Panel.SetZIndex(plateFrost, 0);
            canvas.Children.Add(plateFrost);
            Panel.SetZIndex(plateTint, 0);
            canvas.Children.Add(plateTint);
            // Hidden until RenderSelection has positioned it.
            marker.Visibility = Visibility.Hidden;
            Panel.SetZIndex(marker, 4);
            canvas.Children.Add(marker);
        }
        // The 164 x 92 size, placed at mid - 82 and mid - 46, is the rectangle ShapePlate's ideal
        // outline is built around.
        Border centerCard = new() { Width = 164, Height = 92, CornerRadius = new CornerRadius(40), Child = hint, Background = Brush("#EA111113"), Padding = new Thickness(11, 8, 11, 8), ClipToBounds = true };
        Panel.SetZIndex(centerCard, 3);
        Canvas.SetLeft(centerCard, mid - 82);
        Canvas.SetTop(centerCard, mid - 46);
        canvas.Children.Add(centerCard);
        // Places and sizes the window in physical pixels before Show, with the NOACTIVATE flag.
        SetWindowPos(window, new nint(-1), (int)left, (int)top, (int)physicalDiameter, (int)physicalDiameter, 0x0010); // NOACTIVATE
        if (glass)
        {
            // Forces a first grab while still hidden, so frost exists for the brushes built just
            // below.
            RefreshFrost(true);
            // The center card gets its own slice of the blurred desktop under a dark tint.
            centerCard.Background = new DrawingBrush(new DrawingGroup { Children =
            {
                new GeometryDrawing(FrostFor(mid - 82, mid - 46, 164, 92), null, new RectangleGeometry(new Rect(0, 0, 164, 92))),
                new GeometryDrawing(GlassCenterTint, null, new RectangleGeometry(new Rect(0, 0, 164, 92)))
            } });
            centerCard.BorderBrush = GlassRims[20];
            centerCard.BorderThickness = new Thickness(1);
            // The plate brush spans the whole window, so the plate path reveals the part of the
            // backdrop directly behind it.
            plateFrost.Fill = new ImageBrush(frost!) { ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, Width, Height), Stretch = Stretch.Fill };
        }
        // Drawing before Show means the first visible frame already has positioned cards.
        RenderSelection();
        // Scales about the window center, so the grow and shrink animations stay centered.
        ScaleTransform scaler = new(1, 1, mid, mid);
        canvas.RenderTransform = scaler;
        // Clears any leftover fade animation. Without this, the local Opacity set next would be
        // overridden.
        canvas.BeginAnimation(OpacityProperty, null);
        bool moving = SystemParameters.ClientAreaAnimation;
        canvas.Opacity = moving ? 0 : 1;
        if (moving) { scaler.ScaleX = scaler.ScaleY = 0.6; }
        Show();
        // The window is placed and sized again after Show, with the same flags.
        SetWindowPos(window, new nint(-1), (int)left, (int)top, (int)physicalDiameter, (int)physicalDiameter, 0x0010);
        if (glass) frostTimer.Start(); // refresh the backdrop while the HUD is up
        if (!moving) return;
        // While Motion reports movement, timer refreshes of the frost are skipped.
        Motion.MarkMoving();
        canvas.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, Motion.Fade) { EasingFunction = Motion.FadeEase });
        DoubleAnimation grow = Motion.To(0.6, 1);
        scaler.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scaler.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
    }

    /// <summary>
    /// For each slot, asks the selection which page or pages are visible and how far a handoff has
    /// progressed, then draws one card or cross-fades two. Last it updates the hint and, in glass
    /// mode, the plate and marker.
    /// </summary>
    private void RenderSelection()
    {
        bool moving = SystemParameters.ClientAreaAnimation;
        // Wraps the step into a slot index for the marker. For example, step -1 with 8 slots gives
        // slot 7.
        int baseStep = PositiveMod(selection.Step, selection.Slots);
        for (int slot = 0; slot < selection.Slots; slot++)
        {
            (int from, int to, double progress) = selection.VisibleSlot(slot, renderedVisualStep);
            if (!moving)
            {
                // Without animation, the nearer page wins at the halfway point, and the other
                // ring's card in that slot is hidden.
                int page = from == to || progress < .5 ? from : to;
                RenderCard(page, slot, 1, 0, false, false);
                cards[PositiveMod(page + 1, cards.Length)][slot].Opacity = 0;
            }
            else if (from == to)
            {
                RenderCard(from, slot, 1, 0, false);
                cards[PositiveMod(from + 1, cards.Length)][slot].Opacity = 0;
            }
            else
            {
                // Outgoing and incoming cards fade on different curves. At progress 0.5, the
                // outgoing card is at about 0.47 and the incoming at about 0.61.
                RenderCard(from, slot, Math.Pow(1 - progress, 1.1), progress, false);
                RenderCard(to, slot, Math.Pow(progress, .72), progress, true);
            }
        }
        hint.Text = selection.Selected ? replies[selection.Index] : "Rheel";
        // The plate is shaped after every card has its final opacity and transform, because
        // ShapePlate reads them.
        if (glass) ShapePlate(baseStep);
    }

    // Traces the plate outline and the selection marker as vector Paths.
    private void ShapePlate(int selectedSlot)
    {
        // Polar origin is the window center. Each sample's direction is (sin, -cos), clockwise
        // from the top, matching card placement.
        double mid = Width / 2;
        // Start from the ideal 82|sinθ|+46|cosθ| and grow it so no visible card's rendered
        // corners poke out, then smooth the outline so it follows the gaps between cards.
        for (int i = 0; i < PlateSamples; i++)
        {
            double angle = i * Math.PI * 2 / PlateSamples;
            double sin = Math.Sin(angle), cos = -Math.Cos(angle); // same direction convention as the marker path
            // The reach of the 164 x 92 center card along this direction, which the plate must at
            // least cover.
            double ideal = 82 * Math.Abs(sin) + 46 * Math.Abs(cos);
            double radius = ideal;
            foreach (System.Windows.Controls.Border card in cards.SelectMany(ring => ring))
            {
                // Cards hidden by RenderCard have opacity exactly 0 and add nothing.
                if (card.Opacity <= 0) continue;
                TransformGroup transform = (TransformGroup)card.RenderTransform;
                double scale = ((ScaleTransform)transform.Children[0]).ScaleX;
                double tilt = ((RotateTransform)transform.Children[1]).Angle * Math.PI / 180;
                TranslateTransform slide = (TranslateTransform)transform.Children[2];
                // The card center relative to the window center, including its slide offset.
                double cardLeft = Canvas.GetLeft(card) + card.Width / 2 + slide.X - mid, cardTop = Canvas.GetTop(card) + card.Height / 2 + slide.Y - mid;
                double c = Math.Cos(tilt), s = Math.Sin(tilt);
                double dirX = cardLeft * sin + cardTop * cos;
                // Projects the card center onto the direction, then adds the half-extents of the
                // scaled, rotated rectangle along that direction. This is the card's farthest
                // reach.
                double reach = dirX + card.Width / 2 * scale * Math.Abs(sin * c + cos * s) + card.Height / 2 * scale * Math.Abs(-sin * s + cos * c);
                // A card's extent is granted in proportion to its opacity (in full from a quarter
                // opacity on), so the plate eases between poses during a page handoff.
                radius = Math.Max(radius, ideal + (reach - ideal) * Math.Min(1, card.Opacity * 4));
            }
            // Adds the padding but stays 6 units inside the window edge.
            plateRadii[i] = Math.Min(mid - 6, radius + PlatePadding);
        }
        // A maximum pass over ±4 samples (±12 degrees) first widens every bulge. Two mean passes
        // over ±5 samples then round it off.
        Smooth(plateRadii, plateScratch, 4, true);
        Smooth(plateRadii, plateScratch, 5, false);
        Smooth(plateRadii, plateScratch, 5, false);
        StreamGeometry plate = new();
        using (StreamGeometryContext context = plate.Open())
            for (int i = 0; i < PlateSamples; i++)
            {
                double angle = i * Math.PI * 2 / PlateSamples;
                Point p = new(mid + Math.Sin(angle) * plateRadii[i], mid - Math.Cos(angle) * plateRadii[i]);
                // The first sample opens a closed, filled figure, and the rest are joined with
                // straight segments.
                if (i == 0) context.BeginFigure(p, true, true); else context.LineTo(p, true, true);
            }
        plate.Freeze();
        // One frozen geometry is shared by the frost layer and the tint layer.
        plateFrost.Data = plateTint.Data = plate;

        marker.Visibility = selection.Selected ? Visibility.Visible : Visibility.Hidden;
        if (!selection.Selected) return;
        StreamGeometry dot = new();
        using (StreamGeometryContext context = dot.Open())
        {
            // Centered on the selected slot's angle.
            double slotAngle = selectedSlot * Math.PI * 2 / selection.Slots;
            const double steps = 5; // ten degrees either side of the slot, in two-degree steps
            // 11 points from step -5 to 5.
            for (double step = -steps; step <= steps; step++)
            {
                double angle = slotAngle + step * 2 * Math.PI / 180;
                // Converts the angle to a fractional sample index in [0, PlateSamples). For
                // example, -2 degrees gives -0.67 and then 119.33.
                double position = (angle / (Math.PI * 2) * PlateSamples % PlateSamples + PlateSamples) % PlateSamples;
                int from = (int)position;
                // Sit just inside the plate's edge, interpolated between its samples.
                double radius = plateRadii[from] + (plateRadii[(from + 1) % PlateSamples] - plateRadii[from]) * (position - from) - 9;
                Point point = new(mid + Math.Sin(angle) * radius, mid - Math.Cos(angle) * radius);
                // The first point opens an unfilled, open figure, so the marker is drawn only as a
                // stroke.
                if (step == -steps) context.BeginFigure(point, false, false);
                else context.LineTo(point, true, true);
            }
        }
        dot.Freeze();
        marker.Data = dot;
    }

    // Circular window over the samples: each becomes the maximum or the mean of its
    // neighbors within reach.
    private static void Smooth(double[] values, double[] scratch, int reach, bool maximum)
    {
        // Indexes wrap around, so the first and last samples are neighbors.
        int n = values.Length;
        for (int i = 0; i < n; i++)
        {
            // The maximum starts from double.MinValue, so the first neighbor always replaces it.
            double sum = maximum ? double.MinValue : 0;
            for (int k = -reach; k <= reach; k++)
            {
                // For example, with n = 120, i = 0 and k = -4 read sample 116.
                double value = values[(i + k + n) % n];
                sum = maximum ? Math.Max(sum, value) : sum + value;
            }
            // Mean over all 2 * reach + 1 neighbors, or their maximum.
            scratch[i] = maximum ? sum : sum / (2 * reach + 1);
        }
        // Results go through scratch, so every output is computed from unmodified inputs before
        // values is overwritten.
        Array.Copy(scratch, values, n);
    }
    /// <summary>
    /// Draws one page's reply on one slot, using the card from that page's ring. Opacity, z-order,
    /// scale, tilt and offset come from RheelSpiral depth and passage values. Text and brushes are
    /// updated only when visible, and brushes only when the cached tag changes. With animate =
    /// false, the card rests untransformed at full opacity.
    /// </summary>
    private void RenderCard(int page, int slot, double opacity, double mix, bool incoming, bool animate = true)
    {
        int ring = PositiveMod(page, cards.Length);
        System.Windows.Controls.Border card = cards[ring][slot];
        RheelSpiral.Depth depth = RheelSpiral.ForSlot(slot, page, renderedVisualStep, selection.Slots, selection.FirstPageLocked);
        // Incoming cards get at least 0.84 of the fade, so they read clearly even on deep layers.
        double visibility = animate ? opacity * (incoming ? Math.Max(.84, depth.Opacity) : depth.Opacity) : opacity;
        // In glass mode, depth opacity is ignored and the fade is flattened. For example, 0.5
        // becomes about 0.78.
        if (glass) visibility = animate ? Math.Pow(opacity, 0.35) : opacity; // whole-screen glass: slow dissolve between pages
        // Near-invisible cards are forced to exactly 0. ShapePlate skips them, and this method
        // stops before their text is updated.
        card.Opacity = visibility < .045 ? 0 : visibility;
        // Selected only if this slot is the selected one and this page shows the reply the
        // selection points at, so an outgoing page's card in that slot stays unselected.
        bool cardSelected = selection.Selected && selection.IsSelected(slot) && selection.ReplyAt(slot) == selection.ReplyAtPage(page, slot);
        // 250 puts the selected card above every depth layer. Otherwise incoming cards sit one
        // above outgoing cards on the same layer.
        int zIndex = cardSelected ? 250 : depth.Layer * 2 + (incoming ? 1 : 0);
        // Writes the z-index only when it changes.
        if (Panel.GetZIndex(card) != zIndex) Panel.SetZIndex(card, zIndex);
        TransformGroup transform = (TransformGroup)card.RenderTransform;
        ScaleTransform scaleTransform = (ScaleTransform)transform.Children[0];
        RotateTransform rotateTransform = (RotateTransform)transform.Children[1];
        TranslateTransform translateTransform = (TranslateTransform)transform.Children[2];
        RheelSpiral.Passage passage = RheelSpiral.ForPassage(incoming, mix);
        // Without animation every card sits at rest in its slot.
        scaleTransform.ScaleX = scaleTransform.ScaleY = animate ? depth.Scale * passage.Scale : 1;
        rotateTransform.Angle = animate ? depth.Tilt + passage.Tilt : 0;
        double angle = slot * Math.PI * 2 / selection.Slots;
        // The inset moves the card toward the center along its radius. At the top slot, angle 0,
        // it is pure downward Y. The tangent term moves it along the ring, and the vertical sag is
        // added as is.
        double inset = depth.Inset + passage.Inset;
        // translate the inward component along the radius, the rolled-around component along the
        // ring tangent, and preserve screen-vertical sag so normal card centers remain radial.
        translateTransform.X = animate ? -Math.Sin(angle) * inset + Math.Cos(angle) * passage.Tangent : 0;
        translateTransform.Y = animate ? Math.Cos(angle) * inset + Math.Sin(angle) * passage.Tangent + passage.Vertical : 0;
        // Hidden cards keep stale text and brushes. Both are refreshed once they become visible
        // again.
        if (card.Opacity <= 0) return;
        int replyIndex = selection.ReplyAtPage(page, slot);
        System.Windows.Controls.Border label = (System.Windows.Controls.Border)card.Child;
        Grid contentGrid = (Grid)label.Child;
        TextBlock number = (TextBlock)contentGrid.Children[0];
        TextBlock reply = (TextBlock)contentGrid.Children[1];
        string replyText = replies[replyIndex];
        if (reply.Text != replyText)
        {
            // A changed reply fades in from 0.45 when animating. The static path cancels any
            // running fade and sets full opacity.
            if (animate) reply.BeginAnimation(OpacityProperty, new DoubleAnimation(.45, 1, TimeSpan.FromMilliseconds(130)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            else { reply.BeginAnimation(OpacityProperty, null); reply.Opacity = 1; }
            reply.Text = replyText;
        }
        // One-based, two-digit number, so index 0 shows "01".
        string numberText = $"{replyIndex + 1:00}";
        if (number.Text != numberText) number.Text = numberText;
        // Depth layers are bucketed in steps of 5 into 0 to 20, and incoming cards are treated as
        // at least layer 25. For example, layer 12 gives bucket 2, and an incoming card on layer 3
        // gives bucket 5.
        int depthBucket = Math.Clamp((int)Math.Round(Math.Max(depth.Layer, incoming ? 25 : 0) / 5.0), 0, DepthBackgrounds.Length - 1);
        // Brushes and effects are rebuilt only when reply, selection, bucket or glass mode change.
        if (Equals(card.Tag, (replyIndex, cardSelected, depthBucket, glass))) return;
        card.Tag = (replyIndex, cardSelected, depthBucket, glass);
        reply.Foreground = cardSelected ? SelectedText : glass ? GlassTexts[depthBucket] : DepthTexts[depthBucket];
        number.Foreground = cardSelected ? SelectedNumber : glass ? GlassNumberText : NumberText;
        if (glass)
        {
            // Blurred desktop under each card, then the selection tint: light for the slot the
            // cursor chose, frosted-dark for every other card. Regenerated per tag change - the
            // backdrop position moves per slot.
            card.Background = FrostFor(Canvas.GetLeft(card), Canvas.GetTop(card), card.Width, card.Height);
            label.Background = cardSelected ? GlassSelectedBackground : GlassDepthTints[depthBucket];
            card.BorderBrush = cardSelected ? SelectedBorder : GlassRims[depthBucket];
            // Shadow depth, blur and opacity grow linearly with the bucket. The selected card gets
            // the strongest shadow.
            card.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, Direction = 270, ShadowDepth = cardSelected ? 6 : 1 + 4 * depthBucket / 20.0, BlurRadius = cardSelected ? 18 : 6 + 10 * depthBucket / 20.0, Opacity = cardSelected ? 0.7 : 0.35 + 0.3 * depthBucket / 20.0 };
        }
        else
        {
            // Clears glass-only brushes and effects left from an earlier glass-mode open.
            label.Background = null;
            card.Effect = null;
            card.Background = cardSelected ? SelectedBackground : DepthBackgrounds[depthBucket];
            card.BorderBrush = cardSelected ? SelectedBorder : DepthBorders[depthBucket];
        }
    }

    /// <summary>
    /// Modulo that never returns a negative value. For example, (-1, 2) gives 1, where -1 % 2 would
    /// give -1.
    /// </summary>
    private static int PositiveMod(int value, int modulus) => (value % modulus + modulus) % modulus;

    /// <summary>
    /// A diagonal two-stop gradient, darker toward depth 0 and lighter toward depth 1.
    /// </summary>
    private static Brush MakeDepthBackground(double depth) => Frozen(new LinearGradientBrush(DepthColor(depth, (26, 26, 29), (52, 52, 58), 242), DepthColor(depth, (31, 31, 35), (62, 62, 69), 242), new Point(0, 0), new Point(1, 1)));

    /// <summary>
    /// Interpolates linearly per channel from far (depth 0) to near (depth 1). For example, depth
    /// 0.5 between 26 and 52 gives 39.
    /// </summary>
    private static Color DepthColor(double depth, (int R, int G, int B) far, (int R, int G, int B) near, byte alpha = 240) =>
        Color.FromArgb(alpha, (byte)Math.Round(far.R + (near.R - far.R) * depth), (byte)Math.Round(far.G + (near.G - far.G) * depth), (byte)Math.Round(far.B + (near.B - far.B) * depth));

    /// <summary>
    /// Freezing lets these static brushes be shared by every window and redraw.
    /// </summary>
    private static T Frozen<T>(T brush) where T : Freezable
    {
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Returns an unfrozen brush. The static fields pass it through Frozen themselves.
    /// </summary>
    private static SolidColorBrush Brush(string value) => new((Color)ColorConverter.ConvertFromString(value));

    // Offwhite favorite card with its neighbors still in the HUD's ordinary dark material.
    private static readonly Brush SelectedBackground = Frozen(new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#F0EDEDEF"), (Color)ColorConverter.ConvertFromString("#F0FFFFFF"), new Point(0, 0), new Point(1, 1)));
    private static readonly Brush SelectedBorder = Frozen(Brush("#FFFFFF")), SelectedText = Frozen(Brush("#111113")), SelectedNumber = Frozen(Brush("#55555C"));
    // 21 depth steps: computed once and shared across redraws.
    private static readonly Brush[] DepthBackgrounds = Enumerable.Range(0, 21).Select(i => MakeDepthBackground(i / 20.0)).ToArray();
    /// <summary>
    /// Border colors for the 21 depth buckets, from dark to light.
    /// </summary>
    private static readonly Brush[] DepthBorders = Enumerable.Range(0, 21).Select(i => Frozen(new SolidColorBrush(DepthColor(i / 20.0, (38, 38, 42), (74, 74, 82))))).ToArray();
    /// <summary>
    /// Reply text brightens from grey toward near-white as cards come nearer.
    /// </summary>
    private static readonly Brush[] DepthTexts = Enumerable.Range(0, 21).Select(i => Frozen(new SolidColorBrush(DepthColor(i / 20.0, (139, 139, 147), (237, 237, 239))))).ToArray();
    private static readonly Brush NumberText = Frozen(Brush("#8B8B93"));
    // Whole-screen glass: translucency comes from the desktop blur (FrostFor), so these layers
    // are varying alphas of one neutral.
    private static readonly Brush GlassSelectedBackground = Frozen(Brush("#E6F2F2F4"));
    private static readonly Brush GlassCenterTint = Frozen(Brush("#D00C0C0E"));
    private static readonly Brush GlassPlateTint = Frozen(Brush("#A00C0C0E")), GlassMarker = Frozen(Brush("#F2FFFFFF"));
    // Dark tints for non-selected cards, stepped by depth.
    private static readonly Brush[] GlassDepthTints = Enumerable.Range(0, 21).Select(i => Frozen(new LinearGradientBrush(DepthColor(i / 20.0, (8, 8, 10), (52, 52, 58), (byte)Math.Round(234 - 48 * i / 20.0)), DepthColor(i / 20.0, (5, 5, 6), (36, 36, 41), (byte)Math.Round(238 - 48 * i / 20.0)), new Point(0, 0), new Point(0, 1)))).ToArray();
    /// <summary>
    /// Lighter text ramp for glass mode, indexed by the same depth bucket.
    /// </summary>
    private static readonly Brush[] GlassTexts = Enumerable.Range(0, 21).Select(i => Frozen(new SolidColorBrush(DepthColor(i / 20.0, (188, 188, 194), (246, 246, 248))))).ToArray();
    private static readonly Brush GlassNumberText = Frozen(Brush("#A2A2AA"));
    /// <summary>
    /// White rims whose alpha rises with the bucket, stronger at the top-left than the
    /// bottom-right. Index 12 strokes the plate tint, and index 20 rims the glass center card.
    /// </summary>
    private static readonly Brush[] GlassRims = Enumerable.Range(0, 21).Select(i => Frozen(new LinearGradientBrush(Color.FromArgb((byte)Math.Round(40 + 60 * i / 20.0), 255, 255, 255), Color.FromArgb((byte)Math.Round(10 + 20 * i / 20.0), 255, 255, 255), new Point(0, 0), new Point(1, 1)))).ToArray();
}
