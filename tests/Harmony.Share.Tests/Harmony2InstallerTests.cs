/*
 * Each test publishes a zip built in memory to the stub server, with files under files/ and a
 * patch.json giving each file's SHA-256. It then runs InstallOrOpenAsync and checks the last
 * reported state and message, the installed version and the files. The install folder is the
 * static Harmony2Installer.InstallRoot, shared by all tests, so DisposeAsync deletes it before
 * stopping the server.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Harmony.Share.Tests;

// Installing Harmony 2 from the stand-in server; its harmony2.exe here is a stand-in shell script that marks its start.
public sealed class Harmony2InstallerTests : IAsyncLifetime
{
    /// <summary>
    /// The script touches a file named launched beside itself, which the first test waits for to
    /// confirm the program was started.
    /// </summary>
    private const string StandIn = "#!/bin/sh\ntouch \"$(dirname \"$0\")/launched\"\n";
    private readonly HarmonyServerFixture server = new();
    private readonly List<(string State, string Message)> reports = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (Directory.Exists(Harmony2Installer.InstallRoot)) Directory.Delete(Harmony2Installer.InstallRoot, true);
        await server.DisposeAsync();
    }

    private void PublishPackage(string version, params (string Path, string Content)[] files)
    {
        using var zip = new MemoryStream();
        // Disposing the archive at the end of this block writes the zip's central directory before
        // zip.ToArray reads the bytes; leaveOpen keeps the memory stream usable.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (var (path, content) in files)
            {
                var entry = archive.CreateEntry("files/" + path);
                // Puts Unix mode 755 (octal, 493 in decimal) in the upper 16 bits of the entry
                // attributes so the extracted script can run.
                entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write(content);
            }
            using var info = new StreamWriter(archive.CreateEntry("patch.json").Open());
            // StreamWriter writes UTF-8 without a byte order mark, so hashing the UTF-8 bytes of
            // each content matches the bytes the entry holds.
            info.Write(JsonSerializer.Serialize(new
            {
                fromVersion = "", toVersion = version, full = true,
                files = files.Select(file => new { path = file.Path, sha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(file.Content))) })
            }));
        }
        server.Publish(Harmony2Installer.Channel, version, file: $"harmony2-{version}.zip", content: zip.ToArray());
    }

    private Task Install(bool update = false) =>
        new Harmony2Installer(server.Uri).InstallOrOpenAsync(update, (state, message, _) => reports.Add((state, message)));

    [Fact]
    public async Task InstallsTheSignedPackageAndOpensIt()
    {
        // Before anything is published the channel has no release.json, so the stub answers 404
        // and no version is expected.
        Assert.Null(await new Harmony2Installer(server.Uri).LatestVersionAsync());
        PublishPackage("2.0.0", ("harmony2.exe", StandIn), ("release.json", "{\"version\":\"2.0.0\"}"), ("lib/engine.dat", "engine"));

        Assert.Equal("2.0.0", await new Harmony2Installer(server.Uri).LatestVersionAsync());
        await Install();

        Assert.Equal(("done", "Harmony 2 2.0.0 is installed and open. It keeps itself up to date."), reports[^1]);
        Assert.Equal("2.0.0", Harmony2Installer.InstalledVersion);
        Assert.Equal("engine", File.ReadAllText(Path.Combine(Harmony2Installer.InstallRoot, "lib", "engine.dat")));
        // The install does not await the launch, so the test polls for up to 5 seconds for the
        // marker file.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(Harmony2Installer.InstallRoot, "launched")), 5000));
    }

    /// <summary>
    /// One path climbs out of the install folder and the other lies under data/; both are expected
    /// to be refused as unsafe, leaving nothing installed.
    /// </summary>
    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("data/harmony.db")]
    public async Task RefusesAPackagePathOutsideTheProgramFiles(string path)
    {
        PublishPackage("2.0.0", ("harmony2.exe", StandIn), ("release.json", "{\"version\":\"2.0.0\"}"), (path, "user data"));

        await Install();

        Assert.Equal(("error", $"Harmony 2 could not be installed: Unsafe path {path}."), reports[^1]);
        Assert.False(Harmony2Installer.IsInstalled);
    }

    [Fact]
    public async Task RefusesAFileThatDoesNotMatchPatchJson()
    {
        PublishPackage("2.0.0", ("harmony2.exe", StandIn), ("release.json", "{\"version\":\"2.0.0\"}"));
        // Replaces files/release.json after publishing, so it no longer matches patch.json. The
        // stub hashes the package when the manifest is requested, so the package checksum still
        // matches and only the per-file check can fail.
        var package = Path.Combine(server.Releases, Harmony2Installer.Channel, "harmony2-2.0.0.zip");
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Update))
        {
            archive.GetEntry("files/release.json")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("files/release.json").Open());
            writer.Write("{\"version\":\"6.6.6\"}");
        }

        await Install();

        Assert.Equal(("error", "Harmony 2 could not be installed: release.json does not match the package checksum."), reports[^1]);
        Assert.False(Harmony2Installer.IsInstalled);
    }
}
