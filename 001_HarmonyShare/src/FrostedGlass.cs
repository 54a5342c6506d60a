using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Harmony.Share;

/// <summary>
/// Frosted surface for a borderless window: the wallpaper and windows behind, fogged,
/// desaturated and tinted, with lit bevels on the surface and on glass nested in it.
/// </summary>
/// <remarks>
/// <para>
/// The fog runs on the CPU: on each display frame <see cref="GlassBackdrop"/> grabs the
/// screen under the surface at a reduced size, which is blurred, composed and written
/// into a bitmap brush on the surface. The next frame waits as long as the last one took,
/// and while the window moves the last image stays.
/// </para>
/// <para>
/// The window is kept out of its own capture with <see cref="ExcludeFromCapture"/>, so it
/// does not fog its own image, while the compositor still draws it.
/// </para>
/// </remarks>
public sealed class FrostedGlass {
  /// <summary>
  /// Process wide opt in, shared by every window. Off leaves the caller's
  /// <see cref="Background"/> in place and changes nothing else.
  /// </summary>
  public static bool Enabled {
    get => enabled;
    set {
      // Setting the same value raises no event.
      if (enabled == value) {
        return;
      }
      enabled = value;
      EnabledChanged?.Invoke();
    }
  }
  private static bool enabled;
  private static event Action? EnabledChanged;

  [DllImport("user32.dll", EntryPoint = "SetWindowDisplayAffinity")]
  private static extern bool SetWindowDisplayAffinity(IntPtr window, int affinity);

  /// <summary>
  /// WDA_EXCLUDEFROMCAPTURE: the window is drawn on screen but left out of captures.
  /// </summary>
  private const int ExcludeFromCapture = 0x11;

  /// <summary>
  /// Saturation kept by the fog, 0 grey to 1 unchanged.
  /// </summary>
  public const double Saturation = 0.25;

  /// <summary>
  /// Strength of the tint mixed over the fogged wallpaper (0..1).
  /// </summary>
  public const double TintAmount = 0.42;

  /// <summary>
  /// RGB of the tint, grey.
  /// </summary>
  public const double TintGrey = 25.5;

  /// <summary>
  /// Extra darkening per glass nested inside the one behind it.
  /// </summary>
  public const double NestShade = 0.2;

  /// <summary>
  /// Least corner radius of the surface while frosted, in device independent units.
  /// </summary>
  public const double CornerRadius = 20;

  /// <summary>
  /// Blur radius in screen pixels, divided by the capture's downscale.
  /// </summary>
  private const int BlurScreenPixels = 14;

  /// <summary>
  /// Upper bound on captured pixels: the capture is downscaled by a whole factor, at
  /// least 2, to stay under it.
  /// </summary>
  private const int MaxPixels = 160_000;

  /// <summary>
  /// Duration of the glow started by <see cref="Signal"/>.
  /// </summary>
  private const double SignalMs = 1800;

  private readonly Window window;
  private readonly Border surface;
  private readonly Action<bool> applyStyles;
  private readonly Func<int> solidAffinity;
  private readonly Func<IEnumerable<FrameworkElement>> nested;
  private readonly DisplayTimer timer = new(DispatcherPriority.Background);
  private readonly GlassBackdrop grabber = new();
  private byte[] pixels = [], scratch = [], output = [];
  private long nextFrame;
  private Brush? solidBackground, solidBorder;
  private CornerRadius solidCorners;
  private WriteableBitmap? bitmap;
  private IntPtr buffer;
  private int bufferBytes;
  private bool active;
  /// <summary>
  /// Null while no glow runs.
  /// </summary>
  private (double R, double G, double B, double Intensity)? signalColor;
  private DateTime signalStart;

  public FrostedGlass(
      Window window,
      Border surface,
      Action<bool> applyStyles,
      Func<int>? solidAffinity = null,
      Func<IEnumerable<FrameworkElement>>? nested = null) {
    this.window = window;
    this.surface = surface;
    this.applyStyles = applyStyles;
    // Affinity 0 shows the window in captures again when the glass turns off.
    this.solidAffinity = solidAffinity ?? (() => 0);
    this.nested = nested ?? (() => []);
    timer.Tick += Refresh;
    EnabledChanged += Update;
    window.IsVisibleChanged += (_, _) => Update();
    // Handle is zero until the source is initialized, so Update runs again at that point.
    window.SourceInitialized += (_, _) => Update();
    window.Closed += (_, _) => {
      // The static event would otherwise keep this instance, and its window, alive after close.
      EnabledChanged -= Update;
      Stop();
      grabber.Dispose();
      if (buffer != IntPtr.Zero) {
        Marshal.FreeHGlobal(buffer);
      }
    };
  }

  /// <summary>
  /// Sends a glow of the given color (channels 0..1) around the surface's outline.
  /// Ignored while the glass is off.
  /// </summary>
  public void Signal(double r, double g, double b, double intensity = 1) {
    if (!active) {
      return;
    }
    // Scaled to the 0..255 range that Compose works in.
    signalColor = (r * 255, g * 255, b * 255, Math.Clamp(intensity, 0, 1));
    signalStart = DateTime.UtcNow;
  }

  private IntPtr Handle => new WindowInteropHelper(window).Handle;

  private void Update() {
    var on = enabled && window.IsVisible && Handle != IntPtr.Zero;
    if (on == active) {
      return;
    }
    if (on) {
      Start();
      return;
    }
    Stop();
  }

  private void Start() {
    // Without exclusion the capture would contain this window itself; on failure active stays
    // false, and the next Update tries again.
    if (!SetWindowDisplayAffinity(Handle, ExcludeFromCapture)) {
      return;
    }
    active = true;
    // Kept so Stop can put the solid look back.
    solidBackground = surface.Background;
    solidBorder = surface.BorderBrush;
    solidCorners = surface.CornerRadius;
    // One radius for all corners, taken from the top left.
    surface.CornerRadius = new CornerRadius(Math.Max(solidCorners.TopLeft, CornerRadius));
    surface.BorderBrush = new LinearGradientBrush(
        Color.FromArgb(64, 255, 255, 255),
        Color.FromArgb(20, 255, 255, 255),
        new Point(0, 0),
        new Point(1, 1));
    // Forces Refresh to allocate again and install a fresh ImageBrush, since Stop put the solid
    // background back over any earlier one.
    bufferBytes = 0;
    applyStyles(true);
    // Draws a first frame at once rather than waiting for the next display frame.
    Refresh();
    timer.Start();
  }

  private void Stop() {
    // Runs even when inactive, so the timer never outlives the glass.
    timer.Stop();
    if (!active) {
      return;
    }
    active = false;
    signalColor = null;
    // Once the window is destroyed the handle is zero and there is nothing to reset.
    if (Handle != IntPtr.Zero) {
      SetWindowDisplayAffinity(Handle, solidAffinity());
    }
    surface.Background = solidBackground;
    surface.BorderBrush = solidBorder;
    surface.CornerRadius = solidCorners;
    applyStyles(false);
  }

  private void Refresh() {
    if (!active || !surface.IsVisible || surface.ActualWidth < 2 || surface.ActualHeight < 2) {
      return;
    }
    var started = Stopwatch.GetTimestamp();
    // While Motion.Moving is set the last image stays, but only once there is an image.
    if (started < nextFrame || Motion.Moving && bitmap != null) {
      return;
    }
    var dpi = VisualTreeHelper.GetDpi(surface);
    var origin = surface.PointToScreen(new Point(0, 0));
    var screenWidth = (int)Math.Round(surface.ActualWidth * dpi.DpiScaleX);
    var screenHeight = (int)Math.Round(surface.ActualHeight * dpi.DpiScaleY);
    // Example: 800 by 600 units at 150 percent is 1200 by 900, or 1,080,000 pixels; the square
    // root of 6.75 rounds up to 3, giving a 400 by 300 capture of 120,000.
    var scale = Math.Max(2, (int)Math.Ceiling(Math.Sqrt((double)screenWidth * screenHeight / MaxPixels)));
    var width = Math.Max(1, screenWidth / scale);
    var height = Math.Max(1, screenHeight / scale);
    var bytes = GlassBackdrop.BufferBytes(width, height);
    // Width is compared too, since a 400 by 300 and a 300 by 400 capture need the same bytes. The
    // three arrays always share one length.
    if (bytes != bufferBytes || bitmap?.PixelWidth != width) {
      if (buffer != IntPtr.Zero) {
        Marshal.FreeHGlobal(buffer);
      }
      buffer = Marshal.AllocHGlobal(bytes);
      bufferBytes = bytes;
      pixels = new byte[width * height * 4];
      scratch = new byte[pixels.Length];
      output = new byte[pixels.Length];
      // At 96 dpi one bitmap pixel is one unit, and Stretch.Fill then scales it to the surface.
      bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
      surface.Background = new ImageBrush(bitmap) { Stretch = Stretch.Fill };
    }
    // On failure the previous image stays and nextFrame is unchanged, so the next tick tries
    // again.
    if (!grabber.Grab((int)Math.Round(origin.X), (int)Math.Round(origin.Y), screenWidth, screenHeight, width, height, buffer)) {
      return;
    }
    // The pixels start 16 bytes into the buffer.
    Marshal.Copy(buffer + 16, pixels, 0, pixels.Length);
    // Example: scale 3 gives a radius of 4; scale 10 would give 1, which is raised to 2.
    Blur(pixels, scratch, width, height, Math.Max(2, BlurScreenPixels / scale));
    // Capture pixels per device independent unit; at 150 percent and scale 3 that is 0.5. The
    // horizontal scale serves both axes.
    var perPixel = dpi.DpiScaleX / scale;
    var shapes = new List<Shape> {
      new Shape(0, 0, width, height, surface.CornerRadius.TopLeft * perPixel, 0)
    };
    foreach (var element in nested()) {
      if (!element.IsVisible || element.ActualWidth < 1) {
        continue;
      }
      // Bounds in the surface's units, turned into capture pixels with a radius of half the
      // height.
      var bounds = element.TransformToAncestor(surface).TransformBounds(new Rect(element.RenderSize));
      shapes.Add(new Shape(
          bounds.X * perPixel,
          bounds.Y * perPixel,
          bounds.Width * perPixel,
          bounds.Height * perPixel,
          bounds.Height * perPixel / 2,
          1));
    }
    Compose(pixels, output, width, height, shapes, SignalNow(width, height), 1 / perPixel);
    bitmap!.WritePixels(new Int32Rect(0, 0, width, height), output, width * 4, 0);
    var finished = Stopwatch.GetTimestamp();
    // A frame that took 5 ms lets the next one start no sooner than 5 ms after it ends, so the fog
    // takes about half of the dispatcher thread's time at most.
    nextFrame = finished + (finished - started);
  }

  private (double R, double G, double B, double Intensity, double Phase)? SignalNow(
      double width,
      double height) {
    if (signalColor is not var (r, g, b, intensity)) {
      return null;
    }
    var elapsed = (DateTime.UtcNow - signalStart).TotalMilliseconds / SignalMs;
    if (elapsed >= 1) {
      // Cleared once the glow has run its length, so later frames skip it.
      signalColor = null;
      return null;
    }
    //Starting point on the outline, measured as Perimeter measures it.
    var start = (4 * width + 3 * height) / (4 * (width + height));
    //Eased travel once around the outline.
    var spin = (1 - Math.Cos(Math.PI * elapsed)) / 2;
    //Fades in over the first 12 percent of the time and out over the last 30.
    var fade = SmoothStep(0, 0.12, elapsed) * (1 - SmoothStep(0.7, 1, elapsed));
    // A phase of -1 tells Compose to light the whole outline at once while client area animations
    // are off.
    return (r, g, b, fade * intensity, SystemParameters.ClientAreaAnimation ? (start + spin) % 1 : -1);
  }

  private static void Compose(
      byte[] frost,
      byte[] target,
      int width,
      int height,
      List<Shape> shapes,
      (double R, double G, double B, double Intensity, double Phase)? signal,
      double screenPerPixel) {
    // 1.5 screen pixels, expressed in capture pixels.
    var lipDepth = 1.5 / screenPerPixel;
    for (var y = 0; y < height; y++) {
      for (var x = 0; x < width; x++) {
        var pointX = x + 0.5;
        var pointY = y + 0.5;
        var inside = 0.0;
        var edgeDistance = 4.0;
        var arrivalX = 0.0;
        var arrivalY = 0.0;
        var refractY = 0.0;
        var outerCoverage = 0.0;
        var refractX = 0.0;
        var depth = 0.0;
        var level = 0;
        // Shapes go in list order with the root first. Each one pulls every sum toward its own
        // value by its coverage, so later shapes lie on top.
        for (var i = 0; i < shapes.Count; i++) {
          var shape = shapes[i];
          var (distance, outwardX, outwardY) = RoundedRect(pointX, pointY, shape);
          //One pixel of antialiased coverage at the edge.
          var coverage = Math.Clamp(0.5 - distance, 0, 1);
          if (coverage <= 0) {
            continue;
          }
          //The bevel follows the corner radius, capped at 26 screen pixels; on it the fog
          //is sampled from further inside, as if refracted.
          var bevel = Math.Max(Math.Min(shape.Radius * 0.85, 26 / screenPerPixel), 3);
          var rim = Math.Clamp(-distance / bevel, 0, 1);
          // The inward shift is largest at the outer edge and gone where the bevel ends; nested
          // glass shifts by 0.25 of its bevel, the root by 0.3.
          var lift = (1 - rim) * (1 - rim) * bevel * (shape.Depth > 0 ? Saturation : 0.3);
          refractX += (-outwardX * lift - refractX) * coverage;
          refractY += (-outwardY * lift - refractY) * coverage;
          inside += (1 - rim - inside) * coverage;
          edgeDistance += (-distance - edgeDistance) * coverage;
          arrivalX += (outwardX - arrivalX) * coverage;
          arrivalY += (outwardY - arrivalY) * coverage;
          depth += ((shape.Depth > 0 ? 1 - rim : 0) - depth) * coverage;
          outerCoverage = Math.Max(outerCoverage, coverage);
          // The level is that of the last shape covering more than half the pixel.
          if (coverage > 0.5) {
            level = shape.Depth;
          }
        }
        //The fog at the refracted point.
        var slideX = (int)(pointX + refractX);
        var slideY = (int)(pointY + refractY);
        // Clamped so that a shift near the border never reads outside the frame.
        var source = (Math.Clamp(slideY, 0, height - 1) * width + Math.Clamp(slideX, 0, width - 1)) * 4;
        var blue = (double)frost[source];
        var green = (double)frost[source + 1];
        var red = (double)frost[source + 2];

        Smoke(ref red, ref green, ref blue);
        //Each nesting level is NestShade darker, down to 45 percent.
        var factor = 1 - Math.Min(level * NestShade, 0.45);
        red *= factor;
        green *= factor;
        blue *= factor;
        //Nested glass is also mixed toward a dark blue grey, more at each level.
        var lens = Math.Min(level * NestShade * 1.2, TintAmount);
        red += (14 - red) * lens;
        green += (14 - green) * lens;
        blue += (16.6 - blue) * lens;

        //Rim light: the bevel facing the light brightens most, the opposite one a little,
        //plus a thin line just inside the outer edge. Nested glass gets a third of it.
        var insideEased = SmoothStep(0, 1, inside);
        var lipGate = level > 0 ? 0.35 : 1;
        // On the top edge the normal is (0, -1) and this term is about 0.88, adding up to about 25
        // to every channel from the bevel term.
        var lipLit = Math.Max(arrivalX * Light.X + arrivalY * Light.Y, 0);
        var opposite = Math.Max(-(arrivalX * Light.X + arrivalY * Light.Y), 0);
        var highlightDelta = ((Math.Pow(lipLit, 1.5) * 0.12
            + opposite * opposite * 0.04)
            * insideEased * insideEased * insideEased * 255
            + (1 - SmoothStep(0, lipDepth, edgeDistance)) * 0.12 * 255 * outerCoverage)
            * lipGate;
        red += highlightDelta;
        green += highlightDelta;
        blue += highlightDelta;

        if (signal is var (signalR, signalG, signalB, intensity, phase) && intensity > 0) {
          //The glow travels along the root surface's outline, strongest on its rim and
          //with a soft halo inward; without animations it lights the whole outline.
          var root = shapes[0];
          var offsetX = pointX - (root.X + root.Width / 2);
          var offsetY = pointY - (root.Y + root.Height / 2);
          // How far the pixel lies inside the root; zero outside it.
          var outside = Math.Max(-RoundedRect(pointX, pointY, root).Distance, 0);
          // Position along the outline relative to the glow's head, wrapped into -0.5..0.5.
          var wrapped = phase < 0 ? 0 : Fract(Perimeter(offsetX, offsetY, root.Width / 2, root.Height / 2) - phase + 0.5) - 0.5;
          // The falloff spans 0.05 of the outline ahead of the head and 0.15 behind it, which
          // leaves a tail.
          var arrival = phase < 0 ? 1 : Math.Exp(-Math.Pow(wrapped / (wrapped > 0 ? 0.05 : 0.15), 2));
          var steady = (1 - SmoothStep(0, lipDepth * 1.4, outside)) * 0.9
              + Math.Exp(-outside * screenPerPixel / 12) * 0.5;
          var landing = arrival * intensity * (steady + SmoothStep(0, 1, depth) * depth * 0.06) * outerCoverage;
          var mix = Math.Min(landing, 1) * 0.5;
          red += (signalR - red) * mix;
          green += (signalG - green) * mix;
          blue += (signalB - blue) * mix;
          //Then added on top, so it also shows over a dark backdrop.
          red += signalR * landing * 0.45;
          green += signalG * landing * 0.45;
          blue += signalB * landing * 0.45;
        }
        var pixel = (y * width + x) * 4;
        target[pixel] = (byte)Math.Clamp(blue, 0, 255);
        target[pixel + 1] = (byte)Math.Clamp(green, 0, 255);
        target[pixel + 2] = (byte)Math.Clamp(red, 0, 255);
        // Opaque; Bgr32 ignores this byte.
        target[pixel + 3] = 255;
      }
    }
  }

  /// <summary>
  /// Blurs one BGRA frame and applies the fog to it, for a still image of the glass.
  /// </summary>
  public static void FrostFrame(byte[] pixels, byte[] scratch, int width, int height, int radius) {
    Blur(pixels, scratch, width, height, radius);
    for (var i = 0; i < pixels.Length; i += 4) {
      var blue = (double)pixels[i];
      var green = (double)pixels[i + 1];
      var red = (double)pixels[i + 2];
      Smoke(ref red, ref green, ref blue);
      pixels[i] = (byte)Math.Clamp(blue, 0, 255);
      pixels[i + 1] = (byte)Math.Clamp(green, 0, 255);
      pixels[i + 2] = (byte)Math.Clamp(red, 0, 255);
      pixels[i + 3] = 255;
    }
  }

  /// <summary>
  /// The fog, on channels from 0 to 255: desaturated, tinted toward grey and darkened in
  /// light areas, in that order.
  /// </summary>
  public static void Smoke(ref double r, ref double g, ref double b) {
    // BT.601 luma weights.
    var luma = r * 0.299 + g * 0.587 + b * 0.114;
    // Example: pure red has a luma of 76.2 and keeps a red of 76.2 + 178.8 × 0.25 = 120.9.
    r = luma + (r - luma) * Saturation;
    g = luma + (g - luma) * Saturation;
    b = luma + (b - luma) * Saturation;

    //Mix toward the tint grey.
    r += (TintGrey - r) * TintAmount;
    g += (TintGrey - g) * TintAmount;
    b += (TintGrey - b) * TintAmount;

    //Up to 45 percent darker in light areas, dark ones untouched.
    var darken = 1 - SmoothStep(0.25, 0.85, (r * 0.299 + g * 0.587 + b * 0.114) / 255) * 0.45;
    r *= darken;
    g *= darken;
    b *= darken;
  }

  /// <summary>
  /// Signed distance to a rounded rectangle (negative inside) and its outward unit normal.
  /// </summary>
  private static (double Distance, double OutwardX, double OutwardY) RoundedRect(
      double pointX,
      double pointY,
      Shape shape) {
    var halfX = shape.Width / 2;
    var halfY = shape.Height / 2;
    // The radius is capped at half the shorter side, so a radius of half the height gives a pill.
    var radius = Math.Min(shape.Radius, Math.Min(halfX, halfY));
    var offsetX = pointX - (shape.X + halfX);
    var offsetY = pointY - (shape.Y + halfY);
    var overX = Math.Abs(offsetX) - halfX + radius;
    var overY = Math.Abs(offsetY) - halfY + radius;
    var cornerX = Math.Max(overX, 0);
    var cornerY = Math.Max(overY, 0);
    var corner = Math.Sqrt(cornerX * cornerX + cornerY * cornerY);
    // Outside, this is how far the point lies past the rounded corner; inside, it is the gap to
    // the nearest edge, as a negative value.
    var distance = corner + Math.Min(Math.Max(overX, overY), 0) - radius;
    double outwardX, outwardY;
    if (corner > 0) {
      outwardX = cornerX / corner;
      outwardY = cornerY / corner;
    }
    else if (overX > overY) {
      outwardX = 1;
      outwardY = 0;
    }
    else {
      outwardX = 0;
      outwardY = 1;
    }

    //The normal was worked out in the first quadrant, turn it back to the point's side.
    return (distance, outwardX * Math.Sign(offsetX == 0 ? 1 : offsetX), outwardY * Math.Sign(offsetY == 0 ? 1 : offsetY));
  }

  /// <summary>
  /// Three rounds of a separable box blur over the color channels, close to a Gaussian;
  /// the result ends in <paramref name="pixels"/>. Channels are summed as ints.
  /// </summary>
  public static void Blur(byte[] pixels, byte[] scratch, int width, int height, int radius) {
    for (var pass = 0; pass < 3; pass++) {
      // Horizontal into scratch, then vertical back; swapping step and stride walks columns as
      // lines. Alpha is left untouched.
      BoxBlur(pixels, scratch, width, height, 4, width * 4, radius);
      BoxBlur(scratch, pixels, height, width, width * 4, 4, radius);
    }
  }

  private static void BoxBlur(
      byte[] source,
      byte[] target,
      int length,
      int lines,
      int step,
      int stride,
      int radius) {
    // Edges repeat their outermost pixel. The running sum adds the pixel entering the window and
    // drops the one leaving it, and integer division floors each average.
    var diameter = radius * 2 + 1;
    for (var line = 0; line < lines; line++) {
      var start = line * stride;
      for (var channel = 0; channel < 3; channel++) {
        var total = 0;
        for (var i = -radius; i <= radius; i++) {
          total += source[start + Math.Clamp(i, 0, length - 1) * step + channel];
        }
        for (var p = 0; p < length; p++) {
          target[start + p * step + channel] = (byte)(total / diameter);
          total += source[start + Math.Min(p + radius + 1, length - 1) * step + channel]
              - source[start + Math.Max(p - radius, 0) * step + channel];
        }
      }
    }
  }

  /// <summary>
  /// Position along the outline of a rectangle with half sizes <paramref name="bx"/> and
  /// <paramref name="by"/>, for an offset from its center, as a fraction of the way
  /// round: zero at the top left corner, going clockwise.
  /// </summary>
  private static double Perimeter(double qx, double qy, double bx, double by) {
    var x = Math.Clamp(qx, -bx, bx);
    var y = Math.Clamp(qy, -by, by);
    // The side is the one the direction from the center crosses. Example: a square with half sizes
    // of 1, at the middle of its right side, gives 3 / 8 = 0.375.
    var part = Math.Abs(qy) * bx >= Math.Abs(qx) * by
        ? qy < 0 ? bx + x : 3 * bx + 2 * by - x
        : qx > 0 ? 2 * bx + by + y : 4 * bx + 3 * by - y;
    return part / (4 * (bx + by));
  }

  private static double Fract(double x) => x - Math.Floor(x);

  private static double SmoothStep(double edge0, double edge1, double x) {
    // Rises from 0 at edge0 to 1 at edge1, flat at both ends; edge0 and edge1 must differ.
    var t = Math.Clamp((x - edge0) / (edge1 - edge0), 0, 1);
    return t * t * (3 - 2 * t);
  }

  /// <summary>
  /// Light comes from the upper left, in screen coordinates where y grows downward.
  /// </summary>
  private static readonly (double X, double Y) Light = Normalize(-0.55, -1);

  private static (double X, double Y) Normalize(double x, double y) {
    var length = Math.Sqrt(x * x + y * y);
    return (x / length, y / length);
  }

  /// <summary>
  /// Depth is 0 for the root surface and 1 for nested glass.
  /// </summary>
  private readonly record struct Shape(double X, double Y, double Width, double Height, double Radius, int Depth);
}
