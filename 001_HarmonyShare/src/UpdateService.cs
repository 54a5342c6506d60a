/*
 * Checks a server for a signed update manifest on one channel, picks either the full package or a
 * signed delta patch, downloads it with resume support into a per-version folder under local
 * application data, and then launches an installer or patch helper before shutting down the WPF
 * application. CheckAsync must succeed first, because DownloadAsync and InstallAsync read the
 * Available manifest and the selectedPackage it sets. downloadCancellation is shared between
 * DownloadAsync and CancelDownload. The isBusy callback is asked before installing, and again
 * after the patch helper reports it is ready.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace Harmony.Share;

public sealed partial class UpdateService(Uri serverUri, Func<bool> isBusy)
{
    /// <summary>
    /// Relative URLs from the manifest and the check request are resolved against serverUri.
    /// </summary>
    private readonly HttpClient http = new() { BaseAddress = serverUri, Timeout = TimeSpan.FromMinutes(20) };
    /// <summary>
    /// Replaced at the start of each network download, so CancelDownload only affects the most
    /// recent one; it stays null until a download reaches the network.
    /// </summary>
    private CancellationTokenSource? downloadCancellation;
    /// <summary>
    /// Set by CheckAsync to the full package or a matching signed patch; InstallAsync refuses a
    /// .hspatch file unless this marks a patch.
    /// </summary>
    private UpdatePackage? selectedPackage;
    public UpdateManifest? Available { get; private set; }
    public string? LastCheckError { get; private set; }
    /// <summary>
    /// Three components, e.g. "1.4.2"; "0.0.0" when the assembly carries no version.
    /// </summary>
    public string InstalledVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    public UpdateCheckOutcome LastOutcome { get; private set; }
    public bool AvailableIsChannelSwitch { get; private set; }

    /// <summary>
    /// Clears every result before contacting the server, so a failed check never leaves an earlier
    /// Available or package behind. Returns null both when up to date and on failure; LastOutcome
    /// tells them apart.
    /// </summary>
    public async Task<UpdateManifest?> CheckAsync(string channel, bool userInitiated = false, bool allowChannelDowngrade = false)
    {
        LastCheckError = null;
        LastOutcome = UpdateCheckOutcome.Failed;
        Available = null;
        AvailableIsChannelSwitch = false;
        selectedPackage = null;
        channel = ShareSettings.NormalizeUpdateChannel(channel);
        try
        {
            var manifest = await http.GetFromJsonAsync<UpdateManifest>("api/share-updates/" + Uri.EscapeDataString(channel) + "/manifest.json?installed=" + Uri.EscapeDataString(InstalledVersion));
            // A local version that fails to parse is treated the same as a broken manifest and
            // ends as Failed.
            if (manifest is null || !Version.TryParse(manifest.Version, out var remote) || !Version.TryParse(InstalledVersion, out var local))
                throw new InvalidDataException("The update manifest is incomplete.");
            // The signed message includes the channel, so a validly signed manifest for another
            // channel is still rejected.
            if (!VerifyManifest(manifest, channel))
                throw new CryptographicException("The update manifest signature is invalid.");
            // A channel change is only possible when moving to stable with downgrade allowed.
            // Example: installed 2.1.0 from beta, stable manifest 2.0.3: normally UpToDate, but
            // with allowChannelDowngrade it is offered.
            var channelChange = allowChannelDowngrade && channel == ShareSettings.StableChannel;
            if (remote <= local && !channelChange)
            {
                LastOutcome = UpdateCheckOutcome.UpToDate;
                return null;
            }
            // Applied after signature verification, so it raises Required locally without
            // affecting the signed fields.
            if (Version.TryParse(manifest.MinimumVersion, out var minimum) && local < minimum) manifest = manifest with { Required = true };
            selectedPackage = new UpdatePackage(manifest.Url, manifest.Sha256, false);
            // Only a patch whose from and to versions exactly equal the installed and remote
            // versions and whose signature verifies is used; the first such match wins, and a
            // channel change always takes the full package.
            var patch = channelChange ? null : manifest.Patches?.FirstOrDefault(candidate =>
                Version.TryParse(candidate.FromVersion, out var from) &&
                Version.TryParse(candidate.ToVersion, out var to) &&
                from == local && to == remote && VerifyPatch(candidate, channel));
            if (patch is not null)
                selectedPackage = new UpdatePackage(patch.Url, patch.Sha256, true);
            Available = manifest;
            AvailableIsChannelSwitch = channelChange;
            LastOutcome = UpdateCheckOutcome.Available;
            return manifest;
        }
        catch (Exception ex) { LastCheckError = ex.Message; LastOutcome = UpdateCheckOutcome.Failed; return null; }
    }

    /// <summary>
    /// Does nothing if no download has started.
    /// </summary>
    public void CancelDownload() => downloadCancellation?.Cancel();

    /// <summary>
    /// Reuses an already complete file, promotes a verified partial file, or otherwise resumes the
    /// partial file with an HTTP Range request. The result is renamed from .partial only after its
    /// SHA-256 matches the selected package.
    /// </summary>
    public async Task<string> DownloadAsync(IProgress<double>? progress = null)
    {
        var update = Available ?? throw new InvalidOperationException("No verified update is available.");
        var package = selectedPackage ?? new UpdatePackage(update.Url, update.Sha256, false);
        // Stable builds use the bare version as folder name; other channels are prefixed, e.g.
        // "beta-2.1.0".
        var version = update.Channel == ShareSettings.StableChannel ? update.Version : update.Channel + "-" + update.Version;
        var folder = Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Harmony", "Share", "Updates", version]);
        Directory.CreateDirectory(folder);
        // Runs against the parent Updates folder and never deletes the folder just created.
        PruneOldUpdates(Path.GetDirectoryName(folder)!, folder);
        // The local file name is the last path segment of the package URL resolved against the
        // server.
        var name = Path.GetFileName(new Uri(serverUri, package.Url).LocalPath);
        var destination = Path.Combine(folder, name);
        var partial = destination + ".partial";
        if (await HasExpectedHashAsync(destination, package.Sha256, CancellationToken.None)) return destination;
        // A destination file with the wrong hash is discarded rather than trusted.
        if (File.Exists(destination)) File.Delete(destination);
        // A partial file that already hashes correctly is complete, so it is promoted without any
        // network request.
        if (await HasExpectedHashAsync(partial, package.Sha256, CancellationToken.None))
        {
            File.Move(partial, destination, true);
            return destination;
        }
        var existing = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        downloadCancellation = new CancellationTokenSource();
        using var request = new HttpRequestMessage(HttpMethod.Get, package.Url);
        // Resumes from the current partial length; a 5,242,880-byte partial requests
        // "bytes=5242880-".
        if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, downloadCancellation.Token);
        // 416 means the partial does not fit the server's file; after deleting it the retry has no
        // partial, so this branch cannot repeat.
        if (existing > 0 && response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            File.Delete(partial);
            return await DownloadAsync(progress);
        }
        // A success status other than 206 means the server ignored Range and sent the whole file,
        // so writing restarts from zero instead of appending.
        if (existing > 0 && response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
        {
            File.Delete(partial);
            existing = 0;
        }
        response.EnsureSuccessStatusCode();
        // Example: 5 MB already on disk plus a 15 MB Content-Length gives a 20 MB total, so
        // progress starts at 0.25.
        var total = existing + (response.Content.Headers.ContentLength ?? 0);
        await using (var input = await response.Content.ReadAsStreamAsync(downloadCancellation.Token))
        await using (var output = new FileStream(partial, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true))
        {
            var buffer = new byte[1024 * 1024];
            long received = existing;
            for (var read = await input.ReadAsync(buffer, downloadCancellation.Token); read > 0; read = await input.ReadAsync(buffer, downloadCancellation.Token))
            {
                await output.WriteAsync(buffer.AsMemory(0, read), downloadCancellation.Token);
                received += read;
                if (total > 0) progress?.Report((double)received / total);
            }
            await output.FlushAsync(downloadCancellation.Token);
        }
        // Checked before the rename, so the destination name is only reached by a file whose hash
        // matched.
        if (!await HasExpectedHashAsync(partial, package.Sha256, downloadCancellation.Token))
            throw new CryptographicException("The downloaded update checksum does not match the signed manifest.");
        File.Move(partial, destination, true);
        return destination;
    }

    /// <summary>
    /// Deletes older sibling update folders, but keeps the given folder, the most recently written
    /// other folder, anything written within the last day, and any folder holding .partial or
    /// .ready files. Errors are swallowed so pruning never fails a download.
    /// </summary>
    private static void PruneOldUpdates(string updatesRoot, string keep)
    {
        try
        {
            foreach (var directory in new DirectoryInfo(updatesRoot).GetDirectories()
                .Where(directory => !string.Equals(directory.FullName.TrimEnd(Path.DirectorySeparatorChar), keep.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(directory => directory.LastWriteTimeUtc).Skip(1))
            {
                try
                {
                    if (directory.LastWriteTimeUtc > DateTime.UtcNow.AddDays(-1)) continue;
                    if (directory.EnumerateFiles().Any(file => file.Name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase) || file.Name.EndsWith(".ready", StringComparison.OrdinalIgnoreCase))) continue;
                    directory.Delete(true);
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Compares lowercase hex SHA-256 of the file with the expected value in constant time; returns
    /// false for a missing file, an unequal length or an IOException while reading.
    /// </summary>
    private static async Task<bool> HasExpectedHashAsync(string path, string expected, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return false;
        try
        {
            await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken)).ToLowerInvariant();
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(expected.ToLowerInvariant()));
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// A .hspatch file is applied by a PowerShell helper that must signal readiness within 15
    /// seconds by creating a marker file; other packages go through PackageStart. Only after a
    /// successful start does the application shut down, leaving the helper or installer to replace
    /// it.
    /// </summary>
    public async Task InstallAsync(string packagePath)
    {
        if (isBusy()) throw new InvalidOperationException("Finish the active share or transfer before updating.");
        var extension = Path.GetExtension(packagePath).ToLowerInvariant();
        string? readyPath = null;
        ProcessStartInfo start;
        if (extension == ".hspatch")
        {
            var update = Available ?? throw new InvalidOperationException("The patch manifest is unavailable.");
            if (selectedPackage is not { IsPatch: true }) throw new InvalidOperationException("This patch was not selected from a verified manifest.");
            var helper = Path.Combine(AppContext.BaseDirectory, "Assets", "apply-update.ps1");
            if (!File.Exists(helper)) throw new FileNotFoundException("Harmony's patch helper is missing. Download the full installer instead.", helper);
            // A new GUID name gives each attempt its own copy of the helper next to the package.
            var patchHelper = Path.Combine(Path.GetDirectoryName(packagePath)!, $"apply-update-{Guid.NewGuid():N}.ps1");
            File.Copy(helper, patchHelper);
            // While this marker exists, PruneOldUpdates leaves the folder in place.
            readyPath = patchHelper + ".ready";
            start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(packagePath)!
            };
            // ArgumentList passes each entry as one argument, so paths containing spaces are not
            // split.
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", patchHelper,
                "-PatchPath", packagePath, "-InstallRoot", AppContext.BaseDirectory, "-ExpectedFromVersion", InstalledVersion,
                "-TargetVersion", update.Version, "-ExpectedSha256", selectedPackage.Sha256, "-ClientProcessId", Environment.ProcessId.ToString(),
                "-ExecutablePath", Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Harmony.Share.exe"), "-ServerUrl", serverUri.ToString(),
                "-ReadyPath", readyPath })
                start.ArgumentList.Add(argument);
        }
        else start = PackageStart(packagePath, extension);
        var process = Process.Start(start)
            ?? throw new InvalidOperationException("The update installer could not be started. Harmony is still running.");
        if (readyPath is not null)
        {
            // Standard error is drained concurrently so the helper cannot block on a full pipe
            // while being polled.
            var errors = process.StandardError.ReadToEndAsync();
            // Polls every 100 ms until the marker appears, the helper exits or 15 seconds pass.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!File.Exists(readyPath) && !process.HasExited && DateTime.UtcNow < deadline) await Task.Delay(100);
            // A helper that has exited counts as failed even if the marker exists; its stderr is
            // saved beside the marker on a best-effort basis.
            if (!File.Exists(readyPath) || process.HasExited)
            {
                if (!process.HasExited) process.Kill();
                await process.WaitForExitAsync();
                var startupError = (await errors).Trim();
                try { File.WriteAllText(readyPath + ".startup.log", startupError); } catch { }
                process.Dispose();
                throw new InvalidOperationException("The update helper could not start. Harmony has stayed open. Try the full installer, or check the update log.");
            }
            File.Delete(readyPath);
            // Checked again because a share or transfer may have started during the wait; the
            // helper is killed and Harmony keeps running.
            if (isBusy())
            {
                process.Kill();
                await process.WaitForExitAsync();
                process.Dispose();
                throw new InvalidOperationException("A share or transfer started while preparing the update. Finish it before installing.");
            }
            // Observes any exception from the stderr read so it does not surface as unobserved.
            _ = errors.ContinueWith(task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
            process.EnableRaisingEvents = true;
            // The process object is kept until the helper exits, then disposed.
            process.Exited += (_, _) => process.Dispose();
        }
        else process.Dispose();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// MSIX packages are installed through PowerShell's Add-AppxPackage with single quotes in the
    /// path doubled; any other package is run directly with "/update /silent".
    /// </summary>
    private static ProcessStartInfo PackageStart(string packagePath, string extension)
    {
        var psi = extension is ".msix"
            ? new ProcessStartInfo("powershell.exe", "-NoProfile -Command Add-AppxPackage -Path '" + packagePath.Replace("'", "''") + "'") { UseShellExecute = true }
            : new ProcessStartInfo(packagePath, "/update /silent") { UseShellExecute = true };
        psi.WorkingDirectory = Path.GetDirectoryName(packagePath)!;
        return psi;
    }

    /// <summary>
    /// The signed text joins version, URL, lowercase hash, minimum version, "true"/"false" and
    /// channel with newlines; any change in order or formatting breaks verification.
    /// </summary>
    internal static bool VerifyManifest(UpdateManifest manifest, string channel) => manifest.Channel == channel &&
        VerifySignature($"{manifest.Version}\n{manifest.Url}\n{manifest.Sha256.ToLowerInvariant()}\n{manifest.MinimumVersion}\n{(manifest.Required ? "true" : "false")}\n{channel}", manifest.Signature);

    private static bool VerifyPatch(UpdatePatch patch, string channel)
    {
        // A patch URL must end in .hspatch and begin, case-sensitively, with this channel's update
        // path, or it is rejected before the signature is checked.
        if (!patch.Url.EndsWith(".hspatch", StringComparison.OrdinalIgnoreCase) || !patch.Url.StartsWith("/api/share-updates/" + channel + "/", StringComparison.Ordinal)) return false;
        var message = $"{patch.FromVersion}\n{patch.ToVersion}\n{patch.Url}\n{patch.Sha256.ToLowerInvariant()}\n{channel}";
        return VerifySignature(message, patch.Signature);
    }

    /// <summary>
    /// Uses the RSA public key in Assets with SHA-256 and PSS padding; a missing key file,
    /// malformed PEM or Base64, or a bad signature all return false.
    /// </summary>
    private static bool VerifySignature(string message, string signature)
    {
        try
        {
            var publicKey = Path.Combine(AppContext.BaseDirectory, "Assets", "update-public-key.pem");
            if (!File.Exists(publicKey)) return false;
            using var rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(publicKey));
            return rsa.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
    }

    private sealed record UpdatePackage(string Url, string Sha256, bool IsPatch);
}
