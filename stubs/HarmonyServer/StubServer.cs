// Stand-in for the Harmony server (a host program, not in this repository): a small working replacement that serves
// what Harmony Share calls: signed update manifests, package and patch downloads, startup reports. Loopback only.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HarmonyServer;

public static class StubServer
{
    private static readonly string[] Channels = ["stable", "dev", "harmony2-dev"];
    private static readonly string ProjectDirectory = typeof(StubServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(attribute => attribute.Key == "ProjectDirectory").Value!;
    private static readonly Lock ReportLock = new();

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the server; `--urls` (loopback only, default http://127.0.0.1:5080/) and `--releases dir`.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var urls = (builder.Configuration["urls"] ?? "http://127.0.0.1:5080/").Split(';', StringSplitOptions.RemoveEmptyEntries);
        if (!urls.All(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback))
            throw new ArgumentException("The Harmony server stand-in listens on loopback only.");
        builder.WebHost.UseUrls(urls);
        var releases = Path.GetFullPath(builder.Configuration["releases"] ?? Path.Combine(ProjectDirectory, "releases"));
        var reports = Path.Combine(AppContext.BaseDirectory, "startup-reports.log");
        var app = builder.Build();

        app.MapGet("/api/share-updates/{channel}/manifest.json", (string channel) =>
        {
            var folder = Path.Combine(releases, channel);
            if (!Channels.Contains(channel) || !File.Exists(Path.Combine(folder, "release.json"))) return Results.NotFound();
            var release = JsonSerializer.Deserialize<Release>(File.ReadAllText(Path.Combine(folder, "release.json")), JsonSerializerOptions.Web)!;
            var url = FileUrl(channel, release.File);
            var sha256 = Sha256(Path.Combine(folder, release.File));
            var minimum = release.MinimumVersion ?? "";
            var patches = (release.Patches ?? []).Select(patch =>
            {
                var patchUrl = FileUrl(channel, patch.File);
                var patchSha256 = Sha256(Path.Combine(folder, patch.File));
                return new
                {
                    patch.FromVersion, ToVersion = release.Version, Url = patchUrl, Sha256 = patchSha256,
                    Signature = Sign($"{patch.FromVersion}\n{release.Version}\n{patchUrl}\n{patchSha256}\n{channel}")
                };
            }).ToList();
            return Results.Ok(new
            {
                release.Version, ReleaseDate = release.ReleaseDate ?? "", Url = url, Sha256 = sha256,
                Signature = Sign($"{release.Version}\n{url}\n{sha256}\n{minimum}\n{(release.Required ? "true" : "false")}\n{channel}"),
                MinimumVersion = minimum, release.Required, Channel = channel, ReleaseNotes = release.ReleaseNotes ?? "", Patches = patches
            });
        });
        app.MapGet("/api/share-updates/{channel}/files/{file}", (string channel, string file) =>
        {
            var path = Path.Combine(releases, channel, file);
            return Channels.Contains(channel) && file == Path.GetFileName(file) && File.Exists(path)
                ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
                : Results.NotFound();
        });
        app.MapPost("/api/share-client/startup-report", (JsonElement report) =>
        {
            lock (ReportLock) File.AppendAllText(reports, $"{DateTime.UtcNow:o} {report.GetRawText()}\n");
            app.Logger.LogInformation("Startup report: {Report}", report.GetRawText());
            return Results.NoContent();
        });
        return app;
    }

    private static string FileUrl(string channel, string file) => $"/api/share-updates/{channel}/files/{Uri.EscapeDataString(file)}";

    private static string Sha256(string path)
    {
        using var input = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(input));
    }

    private static string Sign(string message)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(Path.Combine(ProjectDirectory, "dev-update-private-key.pem")));
        return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    private sealed record Release(string Version, string File, string? MinimumVersion, bool Required, string? ReleaseNotes,
        string? ReleaseDate, List<ReleasePatch>? Patches);

    private sealed record ReleasePatch(string FromVersion, string File);
}
