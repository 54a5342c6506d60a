/*
 * Tests UpdateService, which reads a channel's signed manifest from a server, compares it with the
 * installed version, and downloads a package or a patch. Each test publishes a release on its own
 * fixture server, builds a client against that server's Uri, and calls CheckAsync before any
 * DownloadAsync on the same client. LastOutcome and LastCheckError report how the last check
 * ended. The last test covers UpdateNotices, which decides from ShareSettings when a found update
 * is announced.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Harmony.Share.Tests;

// The client update job against the Harmony server stand-in; the installed version is Harmony.Share's own, 1.0.0.
public sealed class UpdateServiceTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own server and releases
    /// folder, disposed in DisposeAsync.
    /// </summary>
    private readonly HarmonyServerFixture server = new();

    public Task InitializeAsync() => Task.CompletedTask;
    public Task DisposeAsync() => server.DisposeAsync().AsTask();

    /// <summary>
    /// The second argument is a callback the service can query; it returns the captured flag, which
    /// is false unless a caller passes true.
    /// </summary>
    private UpdateService Client(bool busy = false) => new(server.Uri, () => busy);

    [Fact]
    public async Task CheckFindsANewerSignedRelease()
    {
        // A minimum of 2.0.0 is above the installed 1.0.0, so the manifest must come back marked
        // Required.
        server.Publish("stable", "9.0.0", minimumVersion: "2.0.0");
        var updates = Client();

        var manifest = await updates.CheckAsync("stable");

        Assert.Equal(UpdateCheckOutcome.Available, updates.LastOutcome);
        Assert.Equal("9.0.0", manifest?.Version);
        Assert.True(manifest?.Required);
        Assert.False(updates.AvailableIsChannelSwitch);
    }

    [Fact]
    public async Task CheckIsUpToDateOnTheSameVersionUnlessTheChannelSwitchesBackToStable()
    {
        server.Publish("stable", "1.0.0");
        var updates = Client();

        Assert.Null(await updates.CheckAsync("stable"));
        Assert.Equal(UpdateCheckOutcome.UpToDate, updates.LastOutcome);

        // With allowChannelDowngrade, the same 1.0.0 is offered again and flagged as a channel
        // switch instead of being up to date.
        Assert.Equal("1.0.0", (await updates.CheckAsync("stable", allowChannelDowngrade: true))?.Version);
        Assert.True(updates.AvailableIsChannelSwitch);
    }

    [Fact]
    public async Task CheckRefusesATamperedManifest()
    {
        server.Publish("stable", "9.0.0");
        using var http = new HttpClient { BaseAddress = server.Uri };
        // The genuine signed manifest is fetched, and its version is changed after signing, so its
        // signature no longer matches.
        var manifest = (await http.GetFromJsonAsync<JsonObject>("api/share-updates/stable/manifest.json"))!;
        manifest["version"] = "9.9.9";
        var builder = WebApplication.CreateBuilder();
        // Port 0 binds a free port; the real address is read back from Urls once the app has
        // started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var tampered = builder.Build();
        tampered.MapGet("/api/share-updates/stable/manifest.json", () => Results.Content(manifest.ToJsonString(), "application/json"));
        await tampered.StartAsync();
        // The trailing slash keeps the relative api path under the base address.
        var updates = new UpdateService(new Uri(tampered.Urls.First() + "/"), () => false);

        Assert.Null(await updates.CheckAsync("stable"));
        Assert.Equal(UpdateCheckOutcome.Failed, updates.LastOutcome);
        Assert.Contains("signature", updates.LastCheckError);
    }

    [Fact]
    public async Task APatchFromTheInstalledVersionIsDownloadedInsteadOfThePackage()
    {
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(server.Releases, "stable")).FullName, "update.hspatch"), "patch");
        // This patch starts from 0.9.0, not the installed 1.0.0, so the whole package (.exe) is
        // downloaded.
        server.Publish("stable", "9.1.0", patches: [new { fromVersion = "0.9.0", file = "update.hspatch" }]);
        var updates = Client();
        await updates.CheckAsync("stable");
        Assert.EndsWith(".exe", await updates.DownloadAsync());

        server.Publish("stable", "9.1.1", patches: [new { fromVersion = "1.0.0", file = "update.hspatch" }]);
        await updates.CheckAsync("stable");
        var patch = await updates.DownloadAsync();

        Assert.EndsWith(".hspatch", patch);
        Assert.Equal("patch", File.ReadAllText(patch));
    }

    [Fact]
    public async Task DownloadResumesAPartialFileWithARange()
    {
        // 3 << 20 is 3 MiB of random bytes; the seeded partial file below holds the first 1.5 MiB.
        var content = RandomNumberGenerator.GetBytes(3 << 20);
        server.Publish("stable", "9.2.0", content: content);
        var updates = Client();
        await updates.CheckAsync("stable");
        // TestEnvironment points XDG_DATA_HOME at a temporary folder, and .NET derives
        // LocalApplicationData from it on Linux.
        var folder = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Harmony", "Share", "Updates", "9.2.0")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "package.exe.partial"), content[..(content.Length / 2)]);
        var progress = new List<double>();

        var path = await updates.DownloadAsync(new SynchronousProgress(progress.Add));

        Assert.Equal(content, File.ReadAllBytes(path));
        // A first report above 0.5 shows that the download continued past the seeded half.
        Assert.True(progress[0] > 0.5, $"The download started over: first progress {progress[0]:P0}.");
    }

    [Fact]
    public async Task DownloadRefusesAFileThatDoesNotMatchTheSignedHash()
    {
        server.Publish("stable", "9.3.0");
        var updates = Client();
        await updates.CheckAsync("stable");
        // The file is replaced after its hash was signed into the manifest.
        File.WriteAllText(Path.Combine(server.Releases, "stable", "package.exe"), "replaced after signing");

        await Assert.ThrowsAsync<CryptographicException>(() => updates.DownloadAsync());
    }

    [Fact]
    public void AnUpdateNoticeIsShownOncePerVersionAndNeverWhenNotificationsAreOff()
    {
        // The channel is trimmed and lowercased and the version trimmed, giving "dev:2.0.0".
        var key = UpdateNotices.Key(" DEV ", "2.0.0 ");
        var settings = new ShareSettings();

        Assert.Equal("dev:2.0.0", key);
        Assert.True(UpdateNotices.ShowFound(settings, key));
        Assert.False(UpdateNotices.ShowFound(settings with { LastUpdateNotice = key }, key));
        Assert.True(UpdateNotices.ShowFound(settings with { LastUpdateNotice = key }, UpdateNotices.Key("dev", "2.0.1")));
        Assert.False(UpdateNotices.ShowFound(settings with { UpdateNotifications = false }, key));
        Assert.False(UpdateNotices.ShowRequested(settings with { UpdateNotifications = false }));
    }

    /// <summary>
    /// Calls the callback inline, so every report is in the list once DownloadAsync returns.
    /// </summary>
    private sealed class SynchronousProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
