/*
 * Checks the element list that NativeGStreamerPublisher.BuildPipeline builds, joined with spaces
 * so assertions can match fragments. The cases cover screen, window and game video, audio sources
 * and bitrate, each derived from one 2560×1440 request changed with with-expressions. It also
 * checks that both TryCreate factories give null when no runtime is bundled.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Harmony.Share.Tests;

public sealed class CaptureTests
{
    /// <summary>
    /// A 2560×1440 source scaled to height 720 keeps its aspect: 2560 × 720 / 1440 = 1280, the
    /// width the scaling test expects.
    /// </summary>
    private static readonly NativeCaptureRequest Screen = new("s1", "screen", 0, 2, "Display 3", "wss://lk.test/rtc", "token-1",
        Sound: false, "balanced", 2560, 1440, TargetHeight: 720, FrameRate: 60, BitrateOffset: 0, AudioProcessId: 0, Microphone: false);

    private static string Pipeline(NativeCaptureRequest request, string encoder = "nvh264enc") =>
        string.Join(' ', NativeGStreamerPublisher.BuildPipeline(request, encoder));

    [Fact]
    public void NoBundledRuntimeMeansNoCapture()
    {
        var window = Screen with { WindowHandle = 0x1234 };
        Assert.Null(NativeGStreamerPublisher.TryCreate(window, () => { }));
        Assert.Null(ObsGameCaptureProcess.TryCreate(window, () => { }));
    }

    [Fact]
    public void ScreenIsCapturedScaledEncodedAndSentToLiveKit()
    {
        var pipeline = Pipeline(Screen);

        Assert.Contains("d3d11screencapturesrc monitor-index=2 ! ", pipeline);
        Assert.Contains("framerate=60/1", pipeline);
        Assert.Contains(",width=1280,height=720 ", pipeline);
        Assert.Contains("! nvh264enc bitrate=", pipeline);
        // The sink must come first, and the video branch ends by linking into it as lk.
        Assert.Matches("^livekitwebrtcsink name=lk signaller::ws-url=wss://lk.test/rtc signaller::auth-token=token-1 ", pipeline);
        Assert.EndsWith("h264parse config-interval=-1 ! lk.", pipeline);
    }

    [Theory]
    [InlineData(false, "d3d11")]
    [InlineData(true, "d3d12")]
    public void WindowIsCapturedByHandle(bool legacy, string api)
    {
        var pipeline = Pipeline(Screen with { WindowHandle = 0x1234, UseLegacyWindowCapture = legacy });

        // The handle 0x1234 appears in decimal as 4660; the legacy flag picks the d3d12 source and
        // download elements, and the default picks d3d11.
        Assert.Contains($"{api}screencapturesrc capture-api=wgc window-handle=4660 ! ", pipeline);
        Assert.Contains($"{api}download ! nvh264enc", pipeline);
        Assert.DoesNotContain("monitor-index", pipeline);
    }

    [Fact]
    public void GameArrivesEncodedOverLoopbackRtp()
    {
        var pipeline = Pipeline(Screen with { WindowHandle = 0x1234, GameRtpPort = 50123 }, "obs-game-capture");

        Assert.Contains("udpsrc address=127.0.0.1 port=50123 caps=application/x-rtp,media=video,clock-rate=90000,encoding-name=H264 ! rtph264depay ! h264parse", pipeline);
        Assert.DoesNotContain("screencapturesrc", pipeline);
        Assert.DoesNotContain("bitrate=", pipeline);
    }

    [Theory]
    [InlineData(0u, false, false, "")]
    [InlineData(0u, true, false, "wasapi2src loopback=true")]
    [InlineData(4321u, true, false, "wasapi2src loopback=true loopback-mode=include-process-tree loopback-target-pid=4321")]
    [InlineData(0u, false, true, "wasapi2src")]
    [InlineData(0u, true, true, "wasapi2src loopback=true|wasapi2src")]
    public void AudioMixesTheChosenSources(uint processId, bool sound, bool microphone, string sources)
    {
        var pipeline = Pipeline(Screen with { AudioProcessId = processId, Sound = sound, Microphone = microphone });

        // Each wasapi2src element, up to the next !, is collected and joined with |, so both the
        // order and the number of sources are checked. No sound and no microphone gives an empty
        // string.
        Assert.Equal(sources, string.Join('|', Regex.Matches(pipeline, "wasapi2src[^!]*").Select(match => match.Value.Trim())));
        // The mix, Opus and sink branch exists exactly when some audio source does.
        Assert.Equal(sources != "", pipeline.Contains("audiomixer name=mix ! audioconvert ! audioresample ! opusenc ! lk."));
    }

    /// <summary>
    /// Each case pins the exact kbps that results from quality, offset and frame rate, matched as
    /// the bitrate= token before the next element.
    /// </summary>
    [Theory]
    [InlineData("clarity", 0, 30, 18000)]
    [InlineData("balanced", 25, 30, 10000)]
    [InlineData("Smooth", -90, 30, 6000)]
    [InlineData("clarity", 50, 120, 32000)]
    public void BitrateFollowsQualityAndOffset(string quality, int offset, int frameRate, int kbps) =>
        Assert.Contains($" bitrate={kbps} !", Pipeline(Screen with { Quality = quality, BitrateOffset = offset, FrameRate = frameRate }));
}
