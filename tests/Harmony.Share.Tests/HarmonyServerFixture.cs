/*
 * Starts the stub server over a fresh temporary releases folder. Publish writes the release.json
 * and package file that the stub reads on each request, and DisposeAsync stops the server before
 * deleting the folder.
 */
using HarmonyServer;
using Microsoft.AspNetCore.Builder;

namespace Harmony.Share.Tests;

// The Harmony server stand-in of stubs/, on a free loopback port, serving a temporary release folder.
public sealed class HarmonyServerFixture : IAsyncDisposable
{
    private readonly WebApplication server;

    public HarmonyServerFixture()
    {
        Releases = Directory.CreateTempSubdirectory("harmony-releases-").FullName;
        // Port 0 lets the system pick a free port; the bound address is read from Urls only after
        // the server has started.
        server = StubServer.Build(["--urls", "http://127.0.0.1:0", "--releases", Releases]);
        // The constructor cannot await, so it blocks until the server is listening.
        server.StartAsync().GetAwaiter().GetResult();
        Uri = new Uri(server.Urls.First() + "/");
    }

    public string Releases { get; }
    public Uri Uri { get; }

    // Publishes a release of the channel: release.json and its package file.
    public void Publish(string channel, string version, string minimumVersion = "", object[]? patches = null, string file = "package.exe", byte[]? content = null)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Releases, channel)).FullName;
        File.WriteAllBytes(Path.Combine(folder, file), content ?? System.Text.Encoding.UTF8.GetBytes("package " + version));
        File.WriteAllText(Path.Combine(folder, "release.json"), System.Text.Json.JsonSerializer.Serialize(new
        {
            version, file, minimumVersion, required = false, releaseNotes = "Notes " + version, releaseDate = "2026-12-01", patches = patches ?? []
        }));
    }

    public async ValueTask DisposeAsync()
    {
        await server.DisposeAsync();
        Directory.Delete(Releases, true);
    }
}
