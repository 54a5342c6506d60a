/*
 * Publishes a capture to LiveKit by running gst-launch-1.0 from the bundled GStreamer folder. The
 * pipeline captures a monitor or window, or takes an already-encoded game stream from a local UDP
 * RTP port, and adds H.264 and optional Opus audio. StartAsync picks an encoder (cached per
 * process), builds the pipeline tokens, and starts the child tied to ChildProcessJob. It then
 * watches the child's output lines to decide whether the start succeeded. The process field is
 * swapped atomically, so whichever of StopAsync or the Exited handler takes it first decides
 * whether onExited fires. LogDiagnostic is the app-wide log, capped in size and shared through a
 * lock.
 */
using System.Diagnostics;

namespace Harmony.Share;

// Publishes a screen, window or game capture to LiveKit through the bundled GStreamer runtime (gst-launch).
internal sealed class NativeGStreamerPublisher
{
    private static readonly string Bin = Path.Combine(AppContext.BaseDirectory, "gstreamer", "1.0", "msvc_x86_64", "bin");
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Harmony", "Share", "diagnostics.log");
    private static readonly object LogLock = new();
    // Plugin file and its H.264 encoder, in order of preference.
    private static readonly (string Plugin, string Element)[] Encoders =
    [
        ("gstnvcodec", "nvh264enc"), ("gstqsv", "qsvh264enc"), ("gstamfcodec", "amfh264enc"),
        ("gstmediafoundation", "mfh264enc"), ("gstx264", "x264enc"),
    ];
    /// <summary>
    /// This is PickEncoder's result, shared by all publishers. Only a found encoder is stored, so a
    /// failed search is repeated on the next start.
    /// </summary>
    private static string? encoder;

    private readonly NativeCaptureRequest request;
    private readonly Action onExited;
    private Process? process;
    /// <summary>
    /// This remembers the last requested pause state, so repeating the same SetPausedAsync value
    /// does nothing.
    /// </summary>
    private bool paused;

    private NativeGStreamerPublisher(NativeCaptureRequest request, Action onExited)
    {
        this.request = request;
        this.onExited = onExited;
    }

    /// <summary>
    /// True only for plain window capture, meaning a window handle with no game port and no legacy
    /// flag; BuildPipeline then uses the Direct3D 11 elements.
    /// </summary>
    public bool UsesD3D11WindowCapture => request.WindowHandle != 0 && request.GameRtpPort == 0 && !request.UseLegacyWindowCapture;

    public static NativeGStreamerPublisher? TryCreate(NativeCaptureRequest request, Action onExited)
    {
        // Only gst-launch's presence is checked here; the encoder and plugins are checked later in
        // StartAsync.
        if (File.Exists(Path.Combine(Bin, "gst-launch-1.0.exe"))) return new NativeGStreamerPublisher(request, onExited);
        LogDiagnostic("GStreamer runtime missing: " + Bin);
        return null;
    }

    public async Task<NativeCaptureStartResult> StartAsync()
    {
        // The game helper already encodes H.264; everything else is encoded here.
        var encoderName = request.GameRtpPort != 0 ? "obs-game-capture" : await Task.Run(PickEncoder);
        // An empty name is PickEncoder's "none found" result; the game path never reaches this
        // check.
        if (encoderName == "") return new NativeCaptureStartResult(false, "The GStreamer runtime has no working H.264 encoder.");
        var arguments = BuildPipeline(request, encoderName);
        // The LiveKit token is part of the command line, so it is redacted before the command is
        // logged.
        LogDiagnostic("gst-launch " + Redact(string.Join(' ', arguments)));
        var launched = new Process { StartInfo = StartInfo("gst-launch-1.0.exe", arguments), EnableRaisingEvents = true };
        // Continuations run asynchronously, so completing these sources from the process's output
        // threads never runs the rest of StartAsync inline on those threads.
        var playing = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var started = false;
        // Stdout and stderr both feed this handler. The first "Setting pipeline to PLAYING" line
        // completes playing, and the first ERROR or erroneous-pipeline line completes failed.
        // TrySet* quietly ignores any later lines.
        DataReceivedEventHandler read = (_, line) =>
        {
            if (string.IsNullOrWhiteSpace(line.Data)) return;
            var text = Redact(line.Data);
            LogDiagnostic("gst> " + text);
            if (text.StartsWith("Setting pipeline to PLAYING", StringComparison.Ordinal)) playing.TrySetResult();
            else if (text.StartsWith("ERROR", StringComparison.Ordinal) || text.StartsWith("WARNING: erroneous pipeline", StringComparison.Ordinal))
                failed.TrySetResult(text);
        };
        launched.OutputDataReceived += read;
        launched.ErrorDataReceived += read;
        // An exit before success completes failed. After a successful start, the CompareExchange
        // lets only an exit that still finds this process in the field call onExited. A deliberate
        // StopAsync clears the field first, so it stays silent.
        launched.Exited += (_, _) =>
        {
            failed.TrySetResult("GStreamer ended before the stream started.");
            if (started && Interlocked.CompareExchange(ref process, null, launched) == launched)
            {
                LogDiagnostic("GStreamer pipeline ended on its own.");
                onExited();
            }
        };
        try
        {
            launched.Start();
            // The field is set only after Start succeeds, so StopAsync never sees a process that
            // never started.
            process = launched;
            ChildProcessJob.Add(launched, "gst-launch");
            launched.BeginOutputReadLine();
            launched.BeginErrorReadLine();
        }
        catch (Exception error)
        {
            // A failed start leaves nothing else holding the process, so it is disposed here.
            launched.Dispose();
            return new NativeCaptureStartResult(false, "GStreamer could not start: " + error.Message);
        }

        // A pipeline that fails right after PLAYING (signalling, encoder) is a failed start too.
        var timeout = Task.Delay(TimeSpan.FromSeconds(20));
        // For example, PLAYING at 2 s followed by ERROR at 2.5 s returns the error text, while no
        // error by 3 s counts as started. If neither line appears within 20 s, the start times
        // out.
        var outcome = await Task.WhenAny(playing.Task, failed.Task, timeout);
        if (outcome == playing.Task) outcome = await Task.WhenAny(failed.Task, Task.Delay(1000));
        if (outcome == failed.Task || outcome == timeout)
        {
            // The process is cleared and killed before started is set, so the Exited handler does
            // not report this as an unexpected end.
            await StopAsync();
            return new NativeCaptureStartResult(false, outcome == timeout ? "GStreamer did not start the pipeline in time." : failed.Task.Result);
        }
        // This is set only now, so an exit during the waits above counts as a failed start and
        // never reaches onExited.
        started = true;
        return new NativeCaptureStartResult(true, Encoder: encoderName);
    }

    public async Task StopAsync()
    {
        // The exchange hands the process to exactly one caller, and every later call returns at
        // once.
        if (Interlocked.Exchange(ref process, null) is not { } current) return;
        try
        {
            if (!current.HasExited)
            {
                // Kill(true) ends the whole process tree. The wait is capped at 3 seconds, a
                // timeout lands in the catch, and the object is disposed either way.
                current.Kill(true);
                await current.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));
            }
        }
        catch { /* it may end between the check and the kill */ }
        current.Dispose();
    }

    // Pausing ends gst-launch quietly; resuming starts the same request again.
    public async Task SetPausedAsync(bool paused)
    {
        if (this.paused == paused) return;
        this.paused = paused;
        // Resuming reruns StartAsync with the same request. A failed restart is reported through
        // onExited, just like an unexpected end.
        if (paused) await StopAsync();
        else if (!(await StartAsync()).Started) onExited();
    }

    /// <summary>
    /// This stops without awaiting, and because the field is cleared first, onExited is not called.
    /// </summary>
    public void CloseSilently() => _ = StopAsync();

    internal static string[] BuildPipeline(NativeCaptureRequest request, string encoder)
    {
        // A frame rate of zero or below falls back to 30.
        var fps = request.FrameRate > 0 ? request.FrameRate : 30;
        var kbps = ObsGameCaptureProcess.Bitrate(request, fps);
        string video;
        if (request.GameRtpPort != 0)
        {
            // The game helper already sends H.264 as RTP to this loopback port, so here it is only
            // depayloaded, not encoded again.
            video = $"udpsrc address=127.0.0.1 port={request.GameRtpPort} caps=application/x-rtp,media=video,clock-rate=90000,encoding-name=H264 ! rtph264depay";
        }
        else
        {
            // Legacy window capture uses the Direct3D 12 elements, and monitors and other windows
            // use Direct3D 11. The prefix builds the element names (for example
            // d3d11screencapturesrc, d3d11convert, d3d11download) and the D3D11Memory caps.
            var api = request.WindowHandle != 0 && request.UseLegacyWindowCapture ? "d3d12" : "d3d11";
            var memory = $"video/x-raw(memory:{api.ToUpperInvariant()}Memory)";
            // A negative monitor index is clamped to 0.
            var source = request.WindowHandle != 0
                ? $"capture-api=wgc window-handle={request.WindowHandle}"
                : $"monitor-index={Math.Max(0, request.MonitorIndex)}";
            var size = "";
            // Scaling only goes down, to the target height with the aspect ratio kept. For
            // example, 2560×1440 with target 1080 gives scale 0.75 and 1920×1080, while a target
            // above the source height leaves the size as it is.
            if (request.TargetHeight > 0 && request.SourceWidth > 0 && request.SourceHeight > 0)
            {
                var scale = Math.Min(1d, (double)request.TargetHeight / request.SourceHeight);
                size = $",width={Even(request.SourceWidth * scale)},height={Even(request.SourceHeight * scale)}";
            }
            var tune = encoder == "x264enc" ? " tune=zerolatency speed-preset=veryfast" : "";
            // Conversion to NV12 (and any scaling) happens on the GPU before the frames are
            // downloaded to system memory for the encoder.
            video = $"{api}screencapturesrc {source} ! {memory},framerate={fps}/1 ! {api}convert ! {memory},format=NV12{size} ! {api}download ! {encoder} bitrate={kbps}{tune}";
        }
        // The sink is named lk so every branch can link into it with "lk.". Setting
        // config-interval=-1 on h264parse repeats the stream's parameter sets with each keyframe.
        var pipeline = $"livekitwebrtcsink name=lk signaller::ws-url={request.LiveKitUrl} signaller::auth-token={request.LiveKitToken} {video} ! h264parse config-interval=-1 ! lk.";
        List<string> audio = [];
        // Audio from a target process replaces whole-system sound, while the microphone is added
        // independently. Each source is converted and resampled into one mixer, whose single Opus
        // output feeds the sink.
        if (request.AudioProcessId != 0) audio.Add($"wasapi2src loopback=true loopback-mode=include-process-tree loopback-target-pid={request.AudioProcessId}");
        else if (request.Sound) audio.Add("wasapi2src loopback=true");
        if (request.Microphone) audio.Add("wasapi2src");
        if (audio.Count > 0)
            pipeline += " audiomixer name=mix ! audioconvert ! audioresample ! opusenc ! lk." + string.Concat(audio.Select(source => $" {source} ! audioconvert ! audioresample ! mix."));
        // Splitting on spaces gives gst-launch each token as its own argument, so no value,
        // including the URL and the token, may contain a space.
        return pipeline.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// This rounds to the nearest even number, at least 2. For example, 1365.3 → 682.65 → 683 →
    /// 1366, and 0.8 → 0 → 2.
    /// </summary>
    private static int Even(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);

    // The first encoder whose plugin is bundled and which gst-inspect finds usable on this machine's hardware.
    private static string PickEncoder()
    {
        if (encoder is not null) return encoder;
        var plugins = Path.Combine(Bin, "..", "lib", "gstreamer-1.0");
        foreach (var (plugin, element) in Encoders)
        {
            // An encoder whose plugin DLL is not bundled is skipped without running gst-inspect.
            if (!File.Exists(Path.Combine(plugins, plugin + ".dll"))) continue;
            try
            {
                using var inspect = Process.Start(StartInfo("gst-inspect-1.0.exe", ["--exists", element]))!;
                // --exists exits non-zero when the element is not registered. Each check can wait
                // up to 30 seconds, which is why StartAsync runs PickEncoder on the thread pool.
                if (!inspect.WaitForExit(30_000) || inspect.ExitCode != 0) continue;
            }
            catch (Exception error)
            {
                LogDiagnostic($"gst-inspect {element}: {error.Message}");
                continue;
            }
            LogDiagnostic("GStreamer H.264 encoder: " + element);
            return encoder = element;
        }
        return "";
    }

    private static ProcessStartInfo StartInfo(string program, IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(Path.Combine(Bin, program), arguments)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Bin,
        };
        // Bin comes first on PATH, so the bundled DLLs are found before any other GStreamer
        // install.
        info.Environment["PATH"] = Bin + ";" + Environment.GetEnvironmentVariable("PATH");
        return info;
    }

    /// <summary>
    /// An empty token returns the text unchanged; string.Replace throws when the text to find is
    /// empty.
    /// </summary>
    private string Redact(string text) =>
        request.LiveKitToken.Length == 0 ? text : text.Replace(request.LiveKitToken, "[redacted]");

    public static void LogDiagnostic(string message)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                // Past 1 MiB the file is rewritten to its last 512 KiB. ReadDiagnosticTail takes
                // the same lock, which works because the lock is re-entrant on the same thread.
                if (new FileInfo(LogPath) is { Exists: true, Length: > 1024 * 1024 })
                    File.WriteAllText(LogPath, ReadDiagnosticTail(512 * 1024));
                // Each line carries a local timestamp with milliseconds.
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch { /* diagnostics never break the app */ }
    }

    public static string ReadDiagnosticTail(int bytes)
    {
        try
        {
            lock (LogLock)
            {
                using var file = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // The seek goes back at most the file's length, so a short file is read whole. A
                // zero or negative byte count reads nothing, and a missing file ends in the catch,
                // which returns "".
                file.Seek(-Math.Min(Math.Max(0, bytes), file.Length), SeekOrigin.End);
                using var reader = new StreamReader(file);
                return reader.ReadToEnd();
            }
        }
        catch
        {
            return "";
        }
    }
}
