/*
 * Launches a helper executable that hooks one game window, passes it the output size, frame rate,
 * bitrate and a loopback port, and supervises it. TryCreate checks that the runtime files exist
 * and picks the port. StartAsync reads the helper's stdout line by line, reports success only
 * after a first FRAME line and a short quiet period, then hands monitoring to a heartbeat
 * watchdog. An unexpected exit or a stale heartbeat calls onUnexpectedEnd at most once per start.
 * StopAsync suppresses that report and kills the helper's process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Harmony.Share;

// Supervises libobs' own game-hook WGC path. The helper captures and encodes.
sealed class ObsGameCaptureProcess
{
    readonly NativeCaptureRequest request;
    readonly Action onUnexpectedEnd;
    readonly string runtimeRoot;
    Process? process;
    CancellationTokenSource? healthCancellation;
    /// <summary>
    /// Stopwatch timestamp of the last HEALTH line, or of the start. It is written from the stdout
    /// reader and read by the watchdog thread, so every access goes through Interlocked.
    /// </summary>
    long lastHeartbeat;
    /// <summary>
    /// Holds 0 or 1, swapped atomically so the callback fires only once per StartAsync, even if the
    /// Exited handler and the watchdog both detect an end.
    /// </summary>
    int failureReported;
    /// <summary>
    /// stopping marks an exit as requested, and started limits reporting to helpers that passed
    /// startup; a failure during startup is returned as false instead.
    /// </summary>
    bool stopping;
    bool started;

    ObsGameCaptureProcess(NativeCaptureRequest request, Action onUnexpectedEnd, string runtimeRoot,
        int port)
    {
        this.request = request;
        this.onUnexpectedEnd = onUnexpectedEnd;
        this.runtimeRoot = runtimeRoot;
        Port = port;
    }

    public int Port { get; }
    public bool HdrDisplay { get; private set; }

    public static ObsGameCaptureProcess? TryCreate(NativeCaptureRequest request,
        Action onUnexpectedEnd)
    {
        // A zero handle means there is no window to hook, so the caller gets null rather than a
        // process.
        if (request.WindowHandle == 0) return null;
        var runtimeRoot = Path.Combine(AppContext.BaseDirectory, "obs-game");
        string[] required =
        [
            @"bin\64bit\harmony-game-capture.exe", @"bin\64bit\obs.dll", @"bin\64bit\libobs-d3d11.dll",
            @"bin\64bit\obs-nvenc-test.exe", @"obs-plugins\64bit\win-capture.dll",
            @"obs-plugins\64bit\obs-nvenc.dll", @"data\obs-plugins\win-capture\graphics-hook64.dll",
        ];
        foreach (var file in required)
        {
            if (File.Exists(Path.Combine(runtimeRoot, file))) continue;
            NativeGStreamerPublisher.LogDiagnostic($"OBS game capture unavailable: missing {file}.");
            return null;
        }

        // Binding to port 0 lets the OS choose a free loopback port; the socket is disposed on
        // return, so the port is only known to be free at this moment, not held.
        using var reservation = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)reservation.Client.LocalEndPoint!).Port;
        return new ObsGameCaptureProcess(request, onUnexpectedEnd, runtimeRoot, port);
    }

    public async Task<bool> StartAsync()
    {
        stopping = false;
        started = false;
        failureReported = 0;
        Interlocked.Exchange(ref lastHeartbeat, Stopwatch.GetTimestamp());
        var executable = Path.Combine(runtimeRoot, "bin", "64bit", "harmony-game-capture.exe");
        var directory = Path.GetDirectoryName(executable)!;

        // A game always owns its window aspect ratio. Fit the largest
        // even-sized client area into the advertised cap without distortion.
        var scale = request.TargetHeight > 0 && request.SourceHeight > 0
            ? Math.Min(1d, (double)request.TargetHeight / request.SourceHeight) : 1d;
        // Scale is capped at 1, so there is no upscaling; for example, 1366x768 with a 720 target
        // gives scale 0.9375, and 1280.6/2 rounds to 640, so width is 1280 (even) and height is
        // 720, with floors of 160x90.
        var width = Math.Max(160, (int)Math.Round(request.SourceWidth * scale / 2) * 2);
        var height = Math.Max(90, (int)Math.Round(request.SourceHeight * scale / 2) * 2);
        // Any other rate, including 0, falls back to 30 fps.
        var fps = request.FrameRate is 15 or 30 or 60 or 120 ? request.FrameRate : 30;
        var kbps = Bitrate(request, fps);

        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = directory,
        };
        // The helper's own directory goes first on PATH so the DLLs beside it are found ahead of
        // other copies.
        startInfo.Environment["PATH"] = directory + ";" + Environment.GetEnvironmentVariable("PATH");
        // Arguments are positional, so this order must match what the helper expects.
        foreach (var argument in new[]
        {
            request.WindowHandle.ToString(), Port.ToString(), width.ToString(), height.ToString(),
            fps.ToString(), kbps.ToString(), runtimeRoot,
        }) startInfo.ArgumentList.Add(argument);

        NativeGStreamerPublisher.LogDiagnostic(
            $"OBS game capture starting: hwnd={request.WindowHandle} {width}x{height} {fps}fps {kbps}Kbps port={Port}.");
        var launched = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // Continuations run asynchronously so the awaiting code in StartAsync doesn't run inline
        // on the stdout reader thread.
        var frame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var fatal = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The stdout protocol has four lines: COLOR sets HdrDisplay from its content, FRAME
        // completes the first-frame wait, HEALTH refreshes the heartbeat, and ERROR completes the
        // fatal wait with the whole line.
        launched.OutputDataReceived += (_, args) =>
        {
            var line = args.Data;
            if (line is null) return;
            NativeGStreamerPublisher.LogDiagnostic("obs-game> " + line);
            if (line.StartsWith("COLOR ", StringComparison.Ordinal))
                HdrDisplay = line.Contains("rgb10a2Space=2100pq", StringComparison.Ordinal);
            if (line == "FRAME") frame.TrySetResult();
            else if (line.StartsWith("HEALTH ", StringComparison.Ordinal))
                Interlocked.Exchange(ref lastHeartbeat, Stopwatch.GetTimestamp());
            else if (line.StartsWith("ERROR ", StringComparison.Ordinal)) fatal.TrySetResult(line);
        };
        launched.ErrorDataReceived += (_, args) =>
        {
            if (!string.IsNullOrWhiteSpace(args.Data))
                NativeGStreamerPublisher.LogDiagnostic("obs-game> " + args.Data);
        };
        // During startup this only unblocks the waits below; after success, an exit not caused by
        // StopAsync is a failure.
        launched.Exited += (_, _) =>
        {
            exited.TrySetResult();
            if (started && !stopping) ReportUnexpectedEnd();
        };

        try
        {
            if (!launched.Start()) return false;
            ChildProcessJob.Add(launched, "harmony-game-capture");
            // Stored before any wait so StopAsync, called on a failed start, can kill the process.
            process = launched;
            launched.BeginOutputReadLine();
            launched.BeginErrorReadLine();

            var first = await Task.WhenAny(frame.Task, fatal.Task, exited.Task,
                Task.Delay(TimeSpan.FromSeconds(15)));
            // An early exit or the 15-second timeout both log the "no frame in time" message.
            if (first != frame.Task)
            {
                NativeGStreamerPublisher.LogDiagnostic(first == fatal.Task
                    ? "OBS game hook failed: " + fatal.Task.Result
                    : "OBS game hook did not produce a frame in time.");
                await StopAsync();
                return false;
            }

            // Wait briefly before signalling success; the hook may still fail
            // or exit right after its first frame.
            var finalFailure = await Task.WhenAny(fatal.Task, exited.Task, Task.Delay(500));
            if (finalFailure == fatal.Task || finalFailure == exited.Task)
            {
                NativeGStreamerPublisher.LogDiagnostic("OBS game hook failed immediately after its first frame.");
                await StopAsync();
                return false;
            }

            // Set only after the grace period, so exits before this point don't trigger
            // onUnexpectedEnd.
            started = true;
            StartHealthWatchdog(launched);
            return true;
        }
        catch (Exception exc)
        {
            NativeGStreamerPublisher.LogDiagnostic("OBS game hook could not start: " + exc.Message);
            await StopAsync();
            return false;
        }
    }

    public async Task StopAsync()
    {
        // Set before Kill so the resulting Exited event isn't reported and the watchdog loop ends
        // on its next tick.
        stopping = true;
        started = false;
        // Taking the source atomically means only one caller cancels it; the watchdog's finally
        // may already have disposed it, hence the catch.
        var cancellation = Interlocked.Exchange(ref healthCancellation, null);
        try { cancellation?.Cancel(); } catch (ObjectDisposedException) { }
        var current = process;
        process = null;
        if (current is null) return;
        try
        {
            if (!current.HasExited)
            {
                current.Kill(true);
                // A timeout throws here and is swallowed by the catch below, so Dispose still
                // runs.
                await current.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));
            }
        }
        catch { /* shutdown may close the child between the check and kill */ }
        current.Dispose();
    }

    // Kbps for the request's quality, shared with the GStreamer publisher.
    internal static int Bitrate(NativeCaptureRequest request, int fps)
    {
        // For example, "clarity" at 60 fps with offset +10 gives 18000×1×110/100 = 19800;
        // "clarity" at 120 fps with +50 gives 54000, clamped to 32000; unknown qualities start at
        // 8000.
        var baseKbps = request.Quality.ToLowerInvariant() switch
        {
            "clarity" => 18_000,
            "smooth" or "adaptive" => 12_000,
            _ => 8_000,
        };
        // At 120 fps the bitrate is doubled, then the requested offset is applied.
        var captureRate = fps >= 120 ? 2d : 1d;
        return Math.Clamp((int)Math.Round(baseKbps * captureRate * (100 + Math.Clamp(request.BitrateOffset, -50, 50)) / 100d),
            4000, 32000);
    }

    void ReportUnexpectedEnd()
    {
        // Exchange returns the old value, so only the first caller sees 0 and invokes the
        // callback.
        if (Interlocked.Exchange(ref failureReported, 1) == 0) onUnexpectedEnd();
    }

    void StartHealthWatchdog(Process launched)
    {
        var cancellation = new CancellationTokenSource();
        healthCancellation = cancellation;
        // Every 2 seconds the loop checks the heartbeat and reports once it is more than 7 seconds
        // old. It stops quietly if a stop was requested, the process was replaced by a later
        // start, or the process exited, which the Exited handler already covers.
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            try
            {
                while (await timer.WaitForNextTickAsync(cancellation.Token))
                {
                    if (stopping || process != launched || launched.HasExited) break;
                    if (Stopwatch.GetElapsedTime(Interlocked.Read(ref lastHeartbeat)).TotalSeconds <= 7)
                        continue;
                    NativeGStreamerPublisher.LogDiagnostic(
                        "OBS game helper stopped reporting frame health; falling back to Windows capture.");
                    ReportUnexpectedEnd();
                    break;
                }
            }
            catch (OperationCanceledException) { }
            catch (InvalidOperationException) { }
            finally
            {
                // Clears the field only if it still holds this source, so a newer watchdog's
                // source from a later start isn't wiped.
                Interlocked.CompareExchange(ref healthCancellation, null, cancellation);
                cancellation.Dispose();
            }
        });
    }
}
