/*
 * Decides whether a window belongs to a game. A process on the exclusion list is never a game.
 * Otherwise, the window counts if it has no caption and its rectangle reaches every edge of its
 * monitor. It also counts if its process has loaded both a Direct3D 11/12 or Vulkan module and a
 * module whose name contains a known engine marker.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Harmony.Share;

internal readonly record struct GameWindowClass(bool IsGame);

// A game is a captionless window covering its monitor, or a process running a known engine on a 3D runtime.
internal static class GameWindowClassifier
{
    /// <summary>
    /// Names are compared case-insensitively against the processName passed to Classify.
    /// </summary>
    private static readonly HashSet<string> NotGames = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "chrome", "msedge", "msedgewebview2", "firefox", "opera", "brave", "vivaldi", "Harmony.Share", "harmony2",
    };
    private static readonly string[] Runtimes = ["d3d11.dll", "d3d12.dll", "vulkan-1.dll"];
    /// <summary>
    /// These are matched as substrings of module names, so for example "Game-Win64-Shipping.exe"
    /// matches "-Win64-Shipping".
    /// </summary>
    private static readonly string[] Engines = ["UnityPlayer.dll", "-Win64-Shipping", "-WinGDK-Shipping"];

    /// <summary>
    /// The exclusion check runs first and short-circuits, so listed processes never have their
    /// modules enumerated. The cheap window-geometry test also runs before the module scan.
    /// </summary>
    public static GameWindowClass Classify(nint handle, uint processId, string processName) =>
        new(!NotGames.Contains(processName) && (CoversMonitor(handle) || RunsEngine(processId)));

    private static bool CoversMonitor(nint handle)
    {
        const long caption = 0x00C00000;
        // Index -16 reads the window style. A window with all caption bits set does not count, and
        // neither does one whose rectangle cannot be read.
        if ((GetWindowLongPtr(handle, -16) & caption) == caption || !GetWindowRect(handle, out var rect)) return false;
        var screen = System.Windows.Forms.Screen.FromHandle(handle).Bounds;
        // The window must reach or pass every edge of the monitor that Screen.FromHandle picks, so
        // a borderless window larger than the screen also qualifies.
        return rect.Left <= screen.Left && rect.Top <= screen.Top && rect.Right >= screen.Right && rect.Bottom >= screen.Bottom;
    }

    private static bool RunsEngine(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            var modules = process.Modules.Cast<ProcessModule>().Select(module => module.ModuleName).ToList();
            // Both checks must succeed: a 3D runtime alone, which many ordinary apps load, is not
            // enough, and neither is an engine module alone.
            return modules.Any(name => Runtimes.Contains(name, StringComparer.OrdinalIgnoreCase))
                && modules.Any(name => Engines.Any(engine => name.Contains(engine, StringComparison.OrdinalIgnoreCase)));
        }
        catch { return false; } // protected or exited processes are not inspected
    }

    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out Rect rect);
}
