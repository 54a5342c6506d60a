/*
 * IPhoneUsbBridgeTests drive the bridge with a set of device instance IDs that a test can replace
 * between polls. A shell script stands in for iPhoneMirror.exe and appends its arguments to a
 * temporary file, one line per start, so counting lines counts starts. notices holds the titles of
 * the bridge's notifications, and AndroidUsbMirrorTests checks only the adb output parser.
 */
using Xunit;

namespace Harmony.Share.Tests;

// One class: its tests share the companion's place in the output folder and run one after another.
public sealed class IPhoneUsbBridgeTests : IDisposable
{
    private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "iphone");
    private readonly string starts = Path.Combine(Path.GetTempPath(), $"iphone-starts-{Guid.NewGuid():N}");
    private readonly List<string> notices = [];
    private HashSet<string> phones = ["USB\\VID_05AC&PID_12A8\\00008030"];

    /// <summary>
    /// Clears any companion folder and start log left by an earlier test before this one runs.
    /// </summary>
    public IPhoneUsbBridgeTests() => Dispose();

    public void Dispose()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        File.Delete(starts);
    }

    /// <summary>
    /// The lambda reads the field on each call, so assigning phones changes what the next poll
    /// sees.
    /// </summary>
    private IPhoneUsbBridge Bridge() => new(() => phones);

    private Task Poll(IPhoneUsbBridge bridge) => bridge.PollAsync((title, _) => notices.Add(title));

    // A stand-in companion that records each start and ends at once.
    private void Companion()
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, "iPhoneMirror.exe");
        File.WriteAllText(path, $"#!/bin/sh\necho \"$@\" >> '{starts}'\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    // Polls, then counts the companion's starts once they had time to show and to end.
    private async Task<int> Starts(IPhoneUsbBridge bridge, int expected)
    {
        await Poll(bridge);
        // Waits up to 50 × 100 ms for the expected count, then 300 ms more so that an extra start
        // would also be counted.
        for (var wait = 0; wait < 50 && Count() < expected; wait++) await Task.Delay(100);
        await Task.Delay(300);
        return Count();
    }

    private int Count() => File.Exists(starts) ? File.ReadAllLines(starts).Length : 0;

    [Fact]
    public async Task MissingCompanionIsNoticedOnce()
    {
        var bridge = Bridge();
        await Poll(bridge);
        await Poll(bridge);
        // Two polls without a companion give only one notice.
        Assert.Equal(["iPhone detected"], notices);
    }

    [Fact]
    public async Task CompanionStartsOnceForTheSamePhones()
    {
        Companion();
        var bridge = Bridge();

        Assert.Equal(1, await Starts(bridge, 1));
        Assert.StartsWith("--harmony-usb ", File.ReadAllText(starts));
        // Polling again with the same phones starts nothing; adding a second phone adds exactly
        // one start and one notice.
        Assert.Equal(1, await Starts(bridge, 1));
        phones = [.. phones, "USB\\VID_05AC&PID_12A8\\00008110"];
        Assert.Equal(2, await Starts(bridge, 2));
        Assert.Equal(2, await Starts(bridge, 2));
        Assert.Equal(["iPhone connected", "iPhone connected"], notices);
    }

    [Fact]
    public async Task PhoneLostForTenSecondsIsForgotten()
    {
        Companion();
        var bridge = Bridge();
        var phone = phones;
        Assert.Equal(1, await Starts(bridge, 1));

        // An absence of about one second keeps the phone known, so its return starts nothing;
        // after 10.5 seconds away it is started again.
        phones = [];
        await Poll(bridge);
        await Task.Delay(1000);
        await Poll(bridge);
        phones = phone;
        Assert.Equal(1, await Starts(bridge, 1));

        phones = [];
        await Poll(bridge);
        await Task.Delay(10_500);
        await Poll(bridge);
        phones = phone;
        Assert.Equal(2, await Starts(bridge, 2));
    }

    // The first companion has ended when the next one fails to start; the retry 30 s later starts it.
    [Fact]
    public async Task CompanionThatCannotStartIsReportedAndRetriedLater()
    {
        Companion();
        var path = Path.Combine(Folder, "iPhoneMirror.exe");
        var bridge = Bridge();
        Assert.Equal(1, await Starts(bridge, 1));
        phones = [.. phones, "USB\\VID_05AC&PID_12A8\\00008110"];
        // Without the execute bit the start fails and gives a different notice. The bit is
        // restored at once, yet the count stays at 1 until the retry after 30 seconds.
        File.SetUnixFileMode(path, UnixFileMode.UserRead);
        await Poll(bridge);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);

        Assert.Equal(1, await Starts(bridge, 1));
        Assert.Equal(["iPhone connected", "iPhone connection"], notices);
        await Task.Delay(30_000);
        Assert.Equal(2, await Starts(bridge, 2));
    }

    /// <summary>
    /// Matching ignores case; an instance with an interface suffix, another product id or another
    /// vendor id is rejected.
    /// </summary>
    [Theory]
    [InlineData("USB\\VID_05AC&PID_12A8\\00008030", true)]
    [InlineData("usb\\vid_05ac&pid_12a8\\00008030", true)]
    [InlineData("USB\\VID_05AC&PID_12A8&MI_00\\6&1A2B", false)]
    [InlineData("USB\\VID_05AC&PID_8600\\000000000000", false)]
    [InlineData("USB\\VID_18D1&PID_12A8\\0123", false)]
    public void OnlyApplePhonesCount(string instance, bool phone) =>
        Assert.Equal(phone, IPhoneUsbBridge.IsPhoneInstance(instance));
}

public sealed class AndroidUsbMirrorTests
{
    [Fact]
    public void OnlyAuthorisedOnlineDevicesAreListed()
    {
        // Covers daemon start lines, the header, unauthorized and offline devices, blank lines and
        // CRLF line endings.
        var output = "* daemon not running; starting now at tcp:5037\r\n* daemon started successfully\r\n" +
            "List of devices attached\r\nR58M123ABC\tdevice\r\nemulator-5554\tunauthorized\r\n" +
            "0123456789ABCDEF\toffline\r\n\r\nZY22ABCD\tdevice\r\n\r\n";
        Assert.Equal(["R58M123ABC", "ZY22ABCD"], AndroidUsbMirror.ParseDevices(output));
    }
}
