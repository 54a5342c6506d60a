/*
 * Installs, updates or opens a separate Harmony 2 build, downloaded from the share server's signed
 * "harmony2-dev" channel. InstallOrOpenAsync drives the flow. It fetches the release manifest and
 * has it verified, then compares versions. DownloadAsync fetches the package to a per-user folder
 * and checks its SHA-256. StopRunning closes running copies, but only for an update. Install
 * extracts and hash-checks every listed file in a sibling staging folder, then moves them into
 * InstallRoot, and the app is started. A single non-static flag keeps a second call from running
 * while one is already in progress.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Harmony.Share;

/// <summary>Installs the signed Harmony 2 alpha package beside a working Rust CLI lane.</summary>
public sealed partial class Harmony2Installer
{
    /// <summary>
    /// The channel appears both in the manifest URL and in the verification call, so a manifest is
    /// only accepted for the channel it was requested from.
    /// </summary>
    public const string Channel = "harmony2-dev";
    private const string Executable = "harmony2.exe";
    private const string ReleaseMarker = "release.json";

    /// <summary>
    /// The manifest and package requests share this client. The 20-minute timeout has to cover
    /// large downloads, so the update check adds its own 20-second limit.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Set for the whole of InstallOrOpenAsync, so a repeated click returns at once without
    /// reporting anything.
    /// </summary>
    private bool running;

    public Harmony2Installer(Uri serverUri)
    {
        http = new HttpClient { BaseAddress = serverUri, Timeout = TimeSpan.FromMinutes(20) };
    }

    public static string InstallRoot
    {
        get
        {
            // Trimming the trailing separator first makes GetDirectoryName return the real parent.
            // For example, "C:\Apps\Share\" becomes "C:\Apps\Share", whose parent is "C:\Apps".
            var parent = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))!;
            var rust = Path.Combine(parent, "Harmony 2");
            // If "Harmony 2" already holds harmony2.exe without release.json, it is a different
            // build and must not be overwritten, so the sibling "Harmony 2 Alpha" is used instead.
            // In every other case, "Harmony 2" is the target.
            return File.Exists(Path.Combine(rust, Executable)) && !File.Exists(Path.Combine(rust, ReleaseMarker))
                   ? Path.Combine(parent, "Harmony 2 Alpha")
                   : rust;
        }
    }
    /// <summary>
    /// Both files are required, so the other build described above never counts as installed.
    /// </summary>
    public static bool IsInstalled => File.Exists(Path.Combine(InstallRoot, Executable))
                                      && File.Exists(Path.Combine(InstallRoot, ReleaseMarker));

    /// <summary>The installed release version, or null if not installed or unreadable.</summary>
    public static string? InstalledVersion
    {
        get
        {
            try
            {
                // A missing version property, or one that is not a string, gives null just as a
                // missing file does.
                if (!IsInstalled) return null;
                using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(InstallRoot, ReleaseMarker)));
                return json.RootElement.TryGetProperty("version", out var version)
                       && version.ValueKind == JsonValueKind.String
                    ? version.GetString() : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or JsonException) { return null; }
        }
    }

    /// <summary>True when <paramref name="latest" /> is a higher version than
    /// <paramref name="installed" />. Versions that cannot be parsed are never newer.</summary>
    public static bool IsNewer(string latest, string installed)
        => Version.TryParse(latest, out var release) && Version.TryParse(installed, out var local)
           && release > local;

    /// <summary>Asks the share server for its current release manifest. Bounded, never
    /// throws: a transient network failure simply means "no update notice today".</summary>
    public async Task<string?> LatestVersionAsync()
    {
        try
        {
            // This limits the background check to 20 seconds, well under the client's download
            // timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var manifest = await http
                .GetFromJsonAsync<UpdateManifest>($"api/share-updates/{Channel}/manifest.json", timeout.Token);
            // An unverified manifest is reported the same way as no manifest, so callers never see
            // an unverified version.
            return manifest is not null && Verify(manifest) ? manifest.Version : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or JsonException or NotSupportedException)
        {
            NativeGStreamerPublisher.LogDiagnostic($"Harmony 2 update check: {ex.Message}");
            return null;
        }
    }

    public async Task InstallOrOpenAsync(bool update, Action<string, string, double?> report)
    {
        if (running) return;
        running = true;
        // Captured before anything changes, so the log line after an update can show the old
        // version.
        var installed = InstalledVersion;
        var updating = false;
        try
        {
            // Without an explicit update request, an existing install is simply opened and the
            // server is not contacted.
            if (IsInstalled && !update)
            {
                Launch();
                report("done", "Harmony 2 is open. It keeps itself up to date.", null);
                return;
            }
            report("working", "Checking the Harmony 2 release…", null);
            // A null manifest and a failed signature both throw, which lands in the error report
            // below.
            var manifest = await http
                               .GetFromJsonAsync<UpdateManifest>($"api/share-updates/{Channel}/manifest.json")
                           ?? throw new InvalidDataException("The Harmony 2 release is not published yet.");
            if (!Verify(manifest)) throw new CryptographicException("The Harmony 2 release signature is invalid.");
            if (IsInstalled)
            {
                // Only a strictly higher parsed version triggers an update. For example, "2.1.0"
                // against "2.0.9" updates, while an equal version, or one that TryParse rejects,
                // such as "2.1-alpha", just launches.
                if (!IsNewer(manifest.Version, InstalledVersion!))
                {
                    Launch();
                    report("done", $"Harmony 2 {InstalledVersion} is already the latest. It is open.", null);
                    return;
                }
                updating = true;
            }
            // Download outside the install tree: the tree the updater replaces is closed first.
            var updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Harmony", "Harmony2", "Updates", manifest.Version);
            // The folder is keyed by version under LocalApplicationData\Harmony\Harmony2\Updates.
            // The package keeps the last path segment of the manifest URL as its name.
            Directory.CreateDirectory(updates);
            var package = Path.Combine(updates, Path.GetFileName(manifest.Url));
            // Downloading happens before any process is stopped, so a running copy stays usable
            // while the package arrives.
            await DownloadAsync(manifest, package,
                progress => report("working", $"Downloading Harmony 2 {manifest.Version} · {Math.Round(progress * 100)}%",
                    progress));
            // Only an update closes running copies. A fresh install has nothing in InstallRoot to
            // lock.
            if (updating)
            {
                report("working", "Closing Harmony 2 to update it…", null);
                await Task.Run(StopRunning);
            }
            report("working", updating ? $"Updating Harmony 2 to {manifest.Version}…" : "Installing Harmony 2…", null);
            await Task.Run(() => Install(package, manifest.Version));
            // Failing to delete the package is ignored. Any other exception here would turn a
            // finished install into an error report.
            try { File.Delete(package); } catch (IOException) { /* sharing; leftover is tiny */ }
            CreateStartMenuShortcut();
            NativeGStreamerPublisher.LogDiagnostic(updating
                ? $"Harmony 2 updated from {installed} to {manifest.Version} in {InstallRoot}."
                : $"Harmony 2 {manifest.Version} installed into {InstallRoot}.");
            Launch();
            report("done", updating
                ? $"Harmony 2 is updated to {manifest.Version} and open."
                : $"Harmony 2 {manifest.Version} is installed and open. It keeps itself up to date.", null);
        }
        catch (Exception ex)
        {
            NativeGStreamerPublisher.LogDiagnostic($"Harmony 2 {(updating ? "update" : "install")} failed: {ex}");
            report("error", (updating ? "Harmony 2 could not be updated: " : "Harmony 2 could not be installed: ")
                            + ex.Message, null);
        }
        finally { running = false; }
    }

    private async Task DownloadAsync(UpdateManifest manifest, string destination, Action<double> progress)
    {
        // A package from an earlier attempt is reused if its hash already matches, so the download
        // is skipped.
        if (File.Exists(destination)
            && await Sha256Async(destination) == manifest.Sha256.ToLowerInvariant()) return;
        // Writing to ".partial" means the final name only ever holds a file whose hash has been
        // checked.
        var partial = destination + ".partial";
        using (var response = await http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            // With no Content-Length, total stays 0 and no progress is reported, because a
            // fraction cannot be computed.
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write,
                FileShare.None, 1 << 20, true);
            var buffer = new byte[1 << 20];
            long received = 0;
            var lastReport = DateTime.MinValue;
            while (true)
            {
                var read = await input.ReadAsync(buffer);
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                // Progress is throttled to one report every 250 ms. For example, 50 MB received of
                // 200 MB reports 0.25, which the caller shows as 25%.
                if (total > 0 && DateTime.UtcNow - lastReport > TimeSpan.FromMilliseconds(250))
                {
                    lastReport = DateTime.UtcNow;
                    progress((double)received / total);
                }
            }
        }
        // Both sides are lowercase hex, so the comparison ignores the manifest's letter case.
        if (await Sha256Async(partial) != manifest.Sha256.ToLowerInvariant())
        {
            File.Delete(partial);
            throw new CryptographicException("The download does not match the signed checksum.");
        }
        // Overwrite is allowed, so a stale package with the wrong hash at the destination is
        // replaced.
        File.Move(partial, destination, true);
    }

    private static async Task<string> Sha256Async(string path)
    {
        // FileShare.Read lets other readers open the file while it is being hashed.
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        var hash = await SHA256.HashDataAsync(input);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>Stages the package beside the install and checks every hash there before
    /// any file is moved into the install directory.</summary>
    private static void Install(string package, string version)
    {
        // The archive must hold patch.json at its root and every payload file under "files/".
        using var archive = ZipFile.OpenRead(package);
        PackageInfo info;
        using (var reader = new StreamReader(archive.GetEntry("patch.json")?.Open() ?? throw new InvalidDataException(
                   "The package has no patch.json.")))
        {
            info = JsonSerializer.Deserialize<PackageInfo>(reader.ReadToEnd(),
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? throw new InvalidDataException("The package metadata is empty.");
        }
        // Only a full package for exactly the manifest's version is accepted. This ties the
        // unsigned package metadata to the signed manifest.
        if (!info.Full || info.ToVersion != version)
            throw new InvalidDataException("The package is not the signed full release.");
        // Both checks require the exe and release.json among the listed files, so the result
        // always satisfies IsInstalled.
        if (!info.Files.Any(file => string.Equals(file.Path, Executable, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The package has no harmony2.exe.");
        if (!info.Files.Any(file => string.Equals(file.Path, ReleaseMarker, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The package is not a Harmony 2 release build.");
        var install = InstallRoot;
        // Staging in the install's parent folder keeps the later moves on the same volume. The
        // random name avoids clashing with a staging folder left behind earlier.
        var staging = Path.Combine(Path.GetDirectoryName(install)!, $".harmony2-install-{Guid.NewGuid():N}");
        try
        {
            // Every file is extracted and hash-checked before any of them is moved, so one bad
            // file leaves the existing install untouched.
            foreach (var file in info.Files)
            {
                var relativePath = SafeRelative(file.Path);
                // Zip entry names use forward slashes, so the platform separator produced by
                // SafeRelative is converted back.
                var entry = archive.GetEntry("files/" + relativePath.Replace('\\', '/'))
                            ?? throw new InvalidDataException($"{file.Path} is missing from the package.");
                var target = Path.GetFullPath(Path.Combine(staging, relativePath));
                // The trailing separator in the prefix rejects targets that only share a name
                // prefix, such as a sibling folder named staging plus "x".
                if (!target.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Unsafe path {file.Path}.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
                using var check = File.OpenRead(target);
                if (Convert.ToHexString(SHA256.HashData(check)).ToLowerInvariant()
                    != file.Sha256.ToLowerInvariant())
                    throw new CryptographicException($"{file.Path} does not match the package checksum.");
            }
            Directory.CreateDirectory(install);
            // Only listed files are moved in. Files already in InstallRoot that the package does
            // not list stay where they are.
            foreach (var added in info.Files)
            {
                var relativePath = SafeRelative(added.Path);
                var destination = Path.Combine(install, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                MoveIn(Path.Combine(staging, relativePath), destination);
            }
        }
        finally
        {
            // This runs on success and on failure, so staged files are removed whether or not the
            // install completed.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
            catch (IOException) { /* leftover staging is swept on the next update */ }
        }
    }

    /// <summary>Moves a file into place; if the file is running, move the running copy
    /// aside first (losing the lock), then drop the new one in. A locked executable
    /// cannot be overwritten or deleted, but it can be renamed.</summary>
    private static void MoveIn(string source, string destination)
    {
        try
        {
            // The plain overwrite works unless the destination is locked, for example a running
            // executable.
            File.Move(source, destination, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If there is no destination to move aside, the failure has another cause and is
            // rethrown.
            if (!File.Exists(destination)) throw;
            var old = destination + ".h2old";
            try
            {
                if (File.Exists(old)) File.Delete(old);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
                // If the previous ".h2old" is itself still locked, a unique name is used instead
                // so the rename can still proceed.
                old = $"{destination}.{Guid.NewGuid():N}.h2old";
            }
            // The rename releases the old file's name. The second move needs no overwrite because
            // the destination is now gone.
            File.Move(destination, old);
            File.Move(source, destination);
        }
    }

    /// <summary>Closes running Harmony 2 instances so the updater can replace the tree.</summary>
    private static void StopRunning()
    {
        // The trailing separator stops "C:\Apps\Harmony 2\" from matching "C:\Apps\Harmony 2
        // Alpha\harmony2.exe".
        var installPrefix = Path.GetFullPath(InstallRoot).TrimEnd(Path.DirectorySeparatorChar)
                            + Path.DirectorySeparatorChar;
        foreach (var name in new[] { "harmony2", "harmony2-cli" })
        {
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
            {
                using (process)
                    try
                    {
                        // Processes whose image lies outside InstallRoot are skipped. Reading
                        // MainModule can throw for processes this user cannot inspect; those are
                        // logged instead of stopping the update.
                        if (process.MainModule?.FileName is not { } image
                            || !image.StartsWith(installPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                        process.Kill(entireProcessTree: true);
                        // Waits at most 10 seconds per process. Any locks still held are then
                        // handled by MoveIn's rename.
                        process.WaitForExit(10_000);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or
                                                   System.ComponentModel.Win32Exception or
                                                   NotSupportedException)
                    {
                        NativeGStreamerPublisher.LogDiagnostic(
                            $"Harmony 2 update: could not close process {process.Id}: {ex.Message}");
                    }
            }
        }
    }

    private static string SafeRelative(string path)
    {
        // For example, "bin/x.dll" becomes "bin\x.dll" on Windows. "a//b", "./a" and "../a" all
        // produce a "", "." or ".." segment and are rejected.
        var relativePath = path.Replace('/', Path.DirectorySeparatorChar);
        var parts = relativePath.Split(Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)
            || parts.Any(part => part is "" or "." or "..")
            // User data never belongs in a release package; refusing it keeps a corrupt
            // manifest from ever being able to overwrite someone's database or settings.
            || string.Equals(parts[0], "data", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Unsafe path {path}.");
        return relativePath;
    }

    // One per-user shortcut so an installed alpha is findable; harmless if it fails.
    private static void CreateStartMenuShortcut()
    {
        try
        {
            var executable = Path.Combine(InstallRoot, Executable);
            var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                "Harmony 2.lnk");
            // The WScript.Shell COM object is bound late through dynamic. If the ProgID is not
            // registered, no shortcut is made and nothing is logged.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;
            try
            {
                dynamic shortcut = shell.CreateShortcut(link);
                shortcut.TargetPath = executable;
                shortcut.WorkingDirectory = InstallRoot;
                shortcut.IconLocation = $"{executable},0";
                shortcut.Description = "Harmony 2 (Alpha)";
                shortcut.Save();
            }
            finally
            {
                // Releases the COM object even when saving fails, before the outer catch logs the
                // error.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell!);
            }
        }
        catch (Exception ex) { NativeGStreamerPublisher.LogDiagnostic($"Harmony 2 shortcut: {ex.Message}"); }
    }

    private static bool Verify(UpdateManifest manifest) => UpdateService.VerifyManifest(manifest, Channel);

    private static void Launch()
    {
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(InstallRoot, Executable))
        { UseShellExecute = true, WorkingDirectory = InstallRoot };
        // The shell starts the exe with InstallRoot as working directory. The Process handle is
        // disposed at once, without waiting on the app.
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }

    /// <summary>
    /// Deserialized from patch.json with case-insensitive property names. Files lists each payload
    /// path relative to "files/".
    /// </summary>
    private sealed record PackageInfo(string FromVersion, string ToVersion, bool Full, List<PackageFile> Files);

    /// <summary>
    /// Path uses '/' or the platform separator. Sha256 is hex in either case and is compared in
    /// lowercase.
    /// </summary>
    private sealed record PackageFile(string Path, string Sha256);
}
