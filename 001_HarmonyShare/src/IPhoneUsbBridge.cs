/*
 * Watches the USB bus for attached iPhones and launches a bundled companion executable to mirror
 * them. PollAsync is meant to be called repeatedly: it enumerates present device IDs off the
 * calling thread, then starts the helper when a present phone has not already been handed to one
 * and no helper is running. Opened IDs are forgotten only after phones have been absent for over
 * ten seconds. Close marks the bridge disposed so later polls do nothing, and asks the helper to
 * exit.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Harmony.Share;

internal sealed class IPhoneUsbBridge(Func<HashSet<string>>? enumerate = null)
{
    Process? helper;
    bool busy;
    bool disposed;
    bool missingNoticeShown;
    DateTime missingSince;
    DateTime retryAfter;
    /// <summary>
    /// Injectable for testing; a null result means enumeration failed and the poll is skipped
    /// rather than treated as no phones.
    /// </summary>
    readonly Func<HashSet<string>> enumerate = enumerate ?? FindPhones;
    readonly HashSet<string> opened = new(StringComparer.OrdinalIgnoreCase);

    internal async Task PollAsync(Action<string, string> notify)
    {
        // busy stops overlapping polls while enumeration is awaited; retryAfter holds polls off
        // for 30 seconds after a failure.
        if (busy || disposed || DateTime.UtcNow < retryAfter) return;
        busy = true;
        try
        {
            HashSet<string>? found = await Task.Run(enumerate);
            // Close may have run while enumeration was on the thread pool.
            if (disposed) return;
            if (found is null) return;
            if (found.Count == 0)
            {
                // Example: if the phones vanish at t=0, opened is cleared only by a poll after
                // t=10s, so replugging sooner launches nothing.
                if (missingSince == default) missingSince = DateTime.UtcNow;
                if (DateTime.UtcNow - missingSince > TimeSpan.FromSeconds(10))
                {
                    opened.Clear();
                    missingNoticeShown = false;
                }
                return;
            }
            missingSince = default;
            if (helper is { HasExited: false }) return;
            if (found.All(opened.Contains)) return;
            var path = Path.Combine(AppContext.BaseDirectory, "iphone", "iPhoneMirror.exe");
            if (!File.Exists(path))
            {
                if (!missingNoticeShown)
                    notify("iPhone detected", "This build does not include the iPhone companion. Install a Harmony build with iPhone support; Android mirroring is unaffected.");
                missingNoticeShown = true;
                return;
            }
            helper?.Dispose();
            helper = null;
            var info = new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path)!,
            };
            info.ArgumentList.Add("--harmony-usb");
            info.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            helper = Process.Start(info) ?? throw new InvalidOperationException("The iPhone companion did not start.");
            // IDs are recorded only after a successful start, so a failed start leaves them
            // eligible once retryAfter passes.
            opened.UnionWith(found);
            notify("iPhone connected", "Opening the local phone mirror. First connection may require unlocking, Trust This Computer, and driver setup.");
        }
        catch (Exception helperError)
        {
            NativeGStreamerPublisher.LogDiagnostic($"iPhone discovery: {helperError.GetType().Name}: {helperError.Message}");
            // The flag is shared with the missing-executable notice, so only one such notice shows
            // until the ten-second reset.
            if (!missingNoticeShown) notify("iPhone connection", "Could not open the iPhone companion. Reconnect the phone to retry.");
            missingNoticeShown = true;
            retryAfter = DateTime.UtcNow.AddSeconds(30);
        }
        finally { busy = false; }
    }

    internal void Close()
    {
        disposed = true;
        if (helper is { } process)
        {
            // CloseMainWindow only requests shutdown; errors are swallowed because the process may
            // exit concurrently.
            try { if (!process.HasExited) process.CloseMainWindow(); } catch { }
            process.Dispose();
            helper = null;
        }
    }

    /// <summary>
    /// Matches Apple product IDs starting 12 but skips interface nodes, so
    /// USB\VID_05AC&amp;PID_12A8\serial counts while its &amp;MI_00 child does not.
    /// </summary>
    internal static bool IsPhoneInstance(string id) =>
        id.StartsWith(@"USB\VID_05AC&PID_12", StringComparison.OrdinalIgnoreCase) &&
        !id.Contains("&MI_", StringComparison.OrdinalIgnoreCase);

    // CM_GET_DEVICE_ID_LIST_PRESENT | CM_GET_DEVICE_ID_LIST_FILTER_ENUMERATOR. Apple's
    // usbmuxd endpoints advertise VID 05AC PID 12xx; other Apple accessories and hubs do not.
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern uint CM_Get_Device_ID_List_SizeW(out uint length, string? filter, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern uint CM_Get_Device_ID_ListW(string? filter, [Out] char[] buffer, uint length, uint flags);

    static HashSet<string>? FindPhones()
    {
        if (CM_Get_Device_ID_List_SizeW(out var size, "USB", 0x101) != 0 || size > 1024 * 1024) return null;
        // At least two characters so an empty double-NUL-terminated list still fits.
        var buffer = new char[Math.Max(2, size)];
        if (CM_Get_Device_ID_ListW("USB", buffer, (uint)buffer.Length, 0x101) != 0) return null;
        return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Where(IsPhoneInstance).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
