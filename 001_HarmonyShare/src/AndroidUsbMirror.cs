/*
 * Finds Android devices by running adb devices, starts one scrcpy process for each newly listed
 * serial and drops the entries of serials that are no longer listed. PrepareCaptureAsync picks a
 * phone with a running scrcpy, starting one if needed, and waits for its window so the capture
 * gets the window handle, process id, title and size. The phones dictionary is the state that
 * PollAsync, PrepareCaptureAsync and CloseSilently share. A null value marks a serial whose scrcpy
 * could not start, and it is not retried until that serial leaves the list.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Harmony.Share;

// Android phones on USB: found with the bundled adb, mirrored in the bundled scrcpy window, whose
// window is what an Android capture shares. Used from the UI thread only.
internal sealed class AndroidUsbMirror
{
    /// <summary>
    /// adb.exe and scrcpy.exe are both looked up here and run with this folder as their working
    /// directory; if either file is missing, discovery or opening gives null.
    /// </summary>
    private readonly string folder = Path.Combine(AppContext.BaseDirectory, "scrcpy");
    // Phones seen while connected, with their scrcpy process; a phone is opened once until it is unplugged.
    private readonly Dictionary<string, Process?> phones = [];
    /// <summary>
    /// PollAsync awaits adb, so a second poll that arrives meanwhile returns at once instead of
    /// starting the same phones twice.
    /// </summary>
    private bool busy;

    internal async Task PollAsync(Action<string, string> notify)
    {
        if (busy) return;
        busy = true;
        try
        {
            // When discovery fails nothing is removed, so the known phones are not reopened on the
            // next successful poll.
            if (await ListAsync() is not { } serials) return;
            // The removals are collected first because the dictionary cannot change while its keys
            // are being enumerated.
            foreach (var gone in phones.Keys.Except(serials).ToList())
            {
                phones[gone]?.Dispose();
                phones.Remove(gone);
            }
            foreach (var serial in serials.Where(serial => !phones.ContainsKey(serial)))
            {
                // A failed start is stored as null and sends no notice.
                phones[serial] = Open(serial);
                if (phones[serial] is not null) notify("Android phone connected", "Opening the phone mirror. Share it from Harmony as an Android phone.");
            }
        }
        finally { busy = false; }
    }

    internal async Task<AndroidUsbCapture?> PrepareCaptureAsync()
    {
        if (await ListAsync() is not { Count: > 0 } serials) return null;
        // Example: with serials A and B, where A's scrcpy has exited and B's is still running, B
        // is chosen; if none is running, the first listed serial is used.
        var serial = serials.FirstOrDefault(serial => phones.GetValueOrDefault(serial) is { HasExited: false }) ?? serials[0];
        var mirror = phones.GetValueOrDefault(serial);
        if (mirror is null || mirror.HasExited)
        {
            mirror?.Dispose();
            // Opening again replaces the entry, and a null result also stays in the dictionary.
            if ((mirror = phones[serial] = Open(serial)) is null) return null;
        }
        // scrcpy shows its window once the phone's video arrives.
        for (var attempt = 0; attempt < 40 && phones.GetValueOrDefault(serial) == mirror && !mirror.HasExited; attempt++)
        {
            // Process caches MainWindowHandle and the title, so each attempt refreshes before
            // reading them. The loop gives scrcpy up to 40 × 250 ms, about 10 seconds, and stops
            // early if the process exits or its entry is replaced.
            mirror.Refresh();
            if (mirror.MainWindowHandle is var window and not 0 && GetWindowRect(window, out var rect))
                return new AndroidUsbCapture(window, (uint)mirror.Id, serial, mirror.MainWindowTitle, rect.Right - rect.Left, rect.Bottom - rect.Top);
            await Task.Delay(250);
        }
        NativeGStreamerPublisher.LogDiagnostic("scrcpy did not show its window for " + serial);
        return null;
    }

    /// <summary>
    /// A line counts only when its second token is exactly device. For example,
    /// R58M123ABC\tdevice\r gives R58M123ABC, while header lines, unauthorized and offline entries
    /// and blank lines are dropped.
    /// </summary>
    internal static IReadOnlyList<string> ParseDevices(string adbDevicesOutput) =>
        adbDevicesOutput.Split('\n')
            .Select(line => line.Split(['\t', ' ', '\r'], StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length >= 2 && parts[1] == "device")
            .Select(parts => parts[0])
            .ToList();

    internal void CloseSilently()
    {
        // Null entries from failed starts are skipped, and errors from killing a process that has
        // already ended are ignored.
        foreach (var mirror in phones.Values.OfType<Process>())
        {
            try { if (!mirror.HasExited) mirror.Kill(); } catch { }
            mirror.Dispose();
        }
        phones.Clear();
    }

    private async Task<IReadOnlyList<string>?> ListAsync()
    {
        var adb = Path.Combine(folder, "adb.exe");
        if (!File.Exists(adb)) return null;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(adb, "devices")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, WorkingDirectory = folder,
            })!;
            ChildProcessJob.Add(process, "adb");
            // If adb does not finish its output within 10 seconds, WaitAsync throws
            // TimeoutException, which the catch turns into null.
            return ParseDevices(await process.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        }
        catch (Exception error)
        {
            NativeGStreamerPublisher.LogDiagnostic("Android USB discovery: " + error.Message);
            return null;
        }
    }

    private Process? Open(string serial)
    {
        var scrcpy = Path.Combine(folder, "scrcpy.exe");
        if (!File.Exists(scrcpy)) return null;
        try
        {
            var process = Process.Start(new ProcessStartInfo(scrcpy, ["--serial", serial])
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder,
            })!;
            ChildProcessJob.Add(process, "scrcpy");
            // The caller keeps this process in phones, which owns it and later disposes it.
            return process;
        }
        catch (Exception error)
        {
            NativeGStreamerPublisher.LogDiagnostic("scrcpy could not open: " + error.Message);
            return null;
        }
    }

    /// <summary>
    /// The field order matches the Win32 RECT that GetWindowRect fills.
    /// </summary>
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out Rect rect);
}
