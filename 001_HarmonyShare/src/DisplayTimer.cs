using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Harmony.Share;

/// <summary>
/// Timer that ticks on its dispatcher once per compositor frame, so it follows the
/// monitor refresh rate.
/// </summary>
public sealed class DisplayTimer {

  /// <summary>
  /// Highest refresh rate in hertz among the displays, 60 when undetectable or out of range.
  /// </summary>
  public static int RefreshRate() {
    // Zero until a screen reports a usable rate, so when no screen can be read the result falls
    // back to 60.
    var result = 0;
    foreach (var screen in System.Windows.Forms.Screen.AllScreens) {
      // EnumDisplaySettings reads Size to tell which layout of the structure it was given, so it
      // is set before the call.
      var mode = new DisplayMode { Size = (short)Marshal.SizeOf<DisplayMode>() };
      // Mode -1 asks for the settings in use now; a frequency of 0 or 1 stands for the hardware
      // default rather than a rate.
      if (EnumDisplaySettings(screen.DeviceName, -1, ref mode) && mode.Frequency > 1) {
        result = Math.Max(result, mode.Frequency);
      }
    }
    // Two screens at 144 and 60 give 144; a reading of 600, or no reading, gives 60.
    return result is >= 30 and <= 500 ? result : 60;
  }

  //One shared high-priority thread paced by the compositor, started with the first timer.
  private static Thread? thread;
  private static readonly object Gate = new();
  private static readonly List<DisplayTimer> Running = [];

  [DllImport("dwmapi.dll", EntryPoint = "DwmFlush")]
  private static extern int DwmFlush();

  [DllImport("user32.dll", EntryPoint = "EnumDisplaySettings", CharSet = CharSet.Unicode)]
  private static extern bool EnumDisplaySettings(
      string deviceName,
      int modeNum,
      ref DisplayMode mode);

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct DisplayMode {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
    public short SpecVersion;
    public short DriverVersion;
    public short Size;
    public short DriverExtra;
    public int Fields;
    public int PositionX;
    public int PositionY;
    public int DisplayOrientation;
    public int DisplayFixedOutput;
    public short Color;
    public short Duplex;
    public short YResolution;
    public short TTOption;
    public short Collate;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
    public short LogPixels;
    public int BitsPerPel;
    public int PelsWidth;
    public int PelsHeight;
    public int DisplayFlags;
    public int Frequency;
    public int IcmMethod;
    public int IcmIntent;
    public int MediaType;
    public int DitherType;
    public int Reserved1;
    public int Reserved2;
    public int PanningWidth;
    public int PanningHeight;
  }

  /// <summary>
  /// Ticks run on the dispatcher of the thread that builds the timer.
  /// </summary>
  private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
  private readonly DispatcherPriority priority;
  /// <summary>
  /// 1 while a tick is queued on the dispatcher and has not yet run.
  /// </summary>
  private int pending;

  public DisplayTimer(DispatcherPriority priority = DispatcherPriority.Background) {
    this.priority = priority;
  }

  public bool IsEnabled { get; private set; }

  public event Action? Tick;

  public void Start() {
    lock (Gate) {
      if (IsEnabled) {
        return;
      }
      IsEnabled = true;
      Running.Add(this);
      if (thread == null) {
        thread = new(Run) {
          IsBackground = true,
          Name = "Glass display timer",
          Priority = ThreadPriority.AboveNormal
        };
        thread.Start();
      }
      // Wakes the shared thread if it is waiting for a timer to run.
      Monitor.PulseAll(Gate);
    }
  }

  public void Stop() {
    lock (Gate) {
      // The thread keeps running and waits in Run once no timers are left; a tick already queued
      // is dropped by the IsEnabled check.
      IsEnabled = false;
      Running.Remove(this);
    }
  }

  private static void Run() {
    var beginning = System.Diagnostics.Stopwatch.GetTimestamp();
    while (true) {
      DisplayTimer[] timers;
      lock (Gate) {
        while (Running.Count == 0) {
          Monitor.Wait(Gate);
        }
        // Copied under the lock, so Start and Stop on other threads cannot change the list while
        // it is walked.
        timers = [.. Running];
      }

      //DwmFlush blocks until the compositor's next frame. When it returns within 2 ms of
      //the last tick, sleep a moment so the loop cannot spin; without DWM it fails at
      //once, and a sleep of 8 ms keeps a fallback rate.
      var flushed = DwmFlush() >= 0;
      var now = System.Diagnostics.Stopwatch.GetTimestamp();
      if (!flushed || System.Diagnostics.Stopwatch.GetElapsedTime(beginning, now).TotalMilliseconds < 2) {
        Thread.Sleep(flushed ? 1 : 8);
      }
      // Taken after any sleep, so the next 2 ms check counts from here to the next flush.
      beginning = System.Diagnostics.Stopwatch.GetTimestamp();

      foreach (var timer in timers) {
        //One update at a time per timer, a new one only after the previous resolves.
        if (Interlocked.Exchange(ref timer.pending, 1) != 1) {
          timer.dispatcher.BeginInvoke(timer.priority, () => {
            // Cleared before the IsEnabled check and before Tick runs, so a stopped timer or a
            // throwing handler never leaves it stuck at 1.
            Volatile.Write(ref timer.pending, 0);
            if (timer.IsEnabled) {
              timer.Tick?.Invoke();
            }
          });
        }
      }
    }
  }

}
