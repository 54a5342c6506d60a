/*
 * Installs, updates, verifies and removes a per-user desktop client from a zip payload and a
 * Visual C++ redistributable, both embedded as manifest resources. Main picks a mode from the
 * command-line switches and, for installs, takes the target folder and server address from the
 * previous registration, from dialogs or from embedded defaults. It then hands them to Install,
 * which holds a named mutex around InstallPackage. InstallPackage extracts into a sibling staging
 * folder, stops running copies, swaps folders by rename, and records the location, version and
 * server under the current user's Uninstall key, which the ReadExisting helpers read back later.
 * Uninstall copies the running executable to the temp folder and lets that copy remove the
 * installation. Progress and failures go to a size-capped log file.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

namespace Harmony.Share.Installer;

internal static partial class Program
{
    private const string ProductName = "Harmony Share";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\HarmonyShare";
    /// <summary>
    /// The Local\ prefix scopes this mutex to the current logon session, so only setups in the same
    /// session block each other.
    /// </summary>
    private const string InstallerMutexName = @"Local\HarmonyShareInstaller";
    /// <summary>
    /// Per-user default folder under the local application data Programs directory, used whenever
    /// no InstallLocation is registered.
    /// </summary>
    private static readonly string DefaultInstallRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", ProductName);
    /// <summary>
    /// Second store for the server address beside the HarmonyServerUrl registry value;
    /// ReadExistingServerUrl falls back to it when the registry value is empty.
    /// </summary>
    private static readonly string ServerUrlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Harmony", "Share", "server-url.txt");
    private static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Harmony", "installer.log");
    private static readonly string StartMenuShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Harmony Share.lnk");
    private static readonly string DesktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Harmony Share.lnk");

    /// <summary>
    /// Returns 0 on success or when work was handed to another process, 1 when the user cancels a
    /// dialog, and 2 when any step throws. STA is needed by the WinForms dialogs and by the COM
    /// shell object used for shortcuts.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        LeaveInstallation();
        var update = HasArgument(args, "/update");
        // /update implies /silent, so an update never shows the setup or maintenance dialogs; only
        // the error path tells the two apart.
        var silent = HasArgument(args, "/silent") || update;
        try
        {
            // Modes are tried in this order: payload check, uninstall worker, uninstall start,
            // then install. The first match returns.
            if (HasArgument(args, "/verify")) return VerifyPayload();
            // ArgumentValue takes the text after the equals sign, so
            // /uninstall-worker="C:\Apps\Harmony Share" yields C:\Apps\Harmony Share.
            var uninstallRoot = ArgumentValue(args, "/uninstall-worker");
            if (!string.IsNullOrWhiteSpace(uninstallRoot)) return RunUninstallWorker(uninstallRoot, silent);
            if (HasArgument(args, "/uninstall")) return BeginUninstall(silent);

            var existingRoot = ReadExistingInstallRoot();
            var installRoot = existingRoot ?? DefaultInstallRoot;
            // The server comes from the previous registration or its text file; otherwise it is
            // the embedded default with surrounding whitespace trimmed.
            var serverUrl = ReadExistingServerUrl() ?? ReadResourceText("Harmony.Share.Installer.server-url.txt").Trim();

            var selectedRoot = installRoot;
            var selectedServer = serverUrl;
            var freshInstall = false;
            // Silent runs skip all dialogs and install into the registered folder, or the default
            // one, with the stored or embedded server.
            if (!silent)
            {
                if (!string.IsNullOrWhiteSpace(existingRoot))
                {
                    // The installed version comes from DisplayVersion and the setup version from
                    // this assembly; each is shown as Unknown when absent.
                    using var maintenance = new MaintenanceDialog(existingRoot, ReadExistingVersion() ?? "Unknown",
                        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "Unknown");
                    // Cancel or closing the window returns 1 without touching anything.
                    if (maintenance.ShowDialog() != DialogResult.OK) return 1;
                    if (maintenance.Choice == MaintenanceChoice.Uninstall) return BeginUninstall(false);
                    // Update keeps the registered folder and server. update is always false here,
                    // because /update forces silent and silent runs never reach this branch, so no
                    // progress window is shown.
                    if (maintenance.Choice == MaintenanceChoice.Update)
                    {
                        Install(existingRoot, serverUrl, silent: false, freshInstall: false, update: update);
                        return 0;
                    }
                    // Reinstall falls through to the setup dialog and makes InstallPackage clear
                    // the old registration before writing the new one.
                    freshInstall = true;
                }
                using var dialog = new SetupDialog(installRoot, serverUrl, !string.IsNullOrWhiteSpace(existingRoot));
                if (dialog.ShowDialog() != DialogResult.OK) return 1;
                selectedRoot = dialog.InstallRoot;
                selectedServer = dialog.ServerUrl;
            }
            // Dialog values were already normalised by its Install button. InstallPackage
            // validates again, which also covers silent runs.
            Install(selectedRoot, selectedServer, silent, freshInstall, update);
            return 0;
        }
        catch (Exception ex)
        {
            Log($"Setup failed: {ex}");
            // Interactive failures get a message box. A silent update restarts whatever version is
            // still registered before reporting. A plain silent run only logs.
            if (!silent)
            {
                MessageBox.Show(ex.Message, "Harmony Share setup failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (update)
            {
                RelaunchInstalled();
                ShowUpdateFailure(ex);
            }
            return 2;
        }
    }

    /// <summary>
    /// Checks that the embedded resources are usable without installing anything. The zip is
    /// extracted to a unique temp folder, five key files must exist, and the redistributable stream
    /// must be at least 1,000,000 bytes long. Any shortfall throws, so Main returns 2; success
    /// returns 0. The temp folder is removed whether or not the check passes.
    /// </summary>
    private static int VerifyPayload()
    {
        var temporary = Path.Combine(Path.GetTempPath(), "Harmony.Share.Verify-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        try
        {
            using (var payload = OpenResource("Harmony.Share.Installer.payload.zip"))
            {
                ZipFile.ExtractToDirectory(payload, temporary, true);
            }
            var gstreamerLauncher = Path.Combine(temporary, "gstreamer", "1.0", "msvc_x86_64", "bin", "gst-launch-1.0.exe");
            if (!File.Exists(Path.Combine(temporary, "Harmony.Share.exe")) || !File.Exists(Path.Combine(temporary, "Assets", "update-public-key.pem")) || !File.Exists(Path.Combine(temporary, "Assets", "apply-update.ps1")) || !File.Exists(Path.Combine(temporary, "webview2-runtime", "msedgewebview2.exe")) || !File.Exists(gstreamerLauncher))
            {
                throw new InvalidDataException("The embedded Harmony Share payload is incomplete.");
            }
            using var redistributable = OpenResource("Harmony.Share.Installer.vc-redist-x64.exe");
            if (redistributable.Length < 1_000_000) throw new InvalidDataException("The embedded Visual C++ prerequisite is incomplete.");
            return 0;
        }
        finally
        {
            TryDeleteDirectory(temporary);
        }
    }

    // Leave the process's initial directory before reading, updating or deleting
    // Harmony files. Windows reports a running current directory as "in use".
    private static void LeaveInstallation()
    {
        try
        {
            Directory.SetCurrentDirectory(SafeWorkingDirectory());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log("Could not leave the working directory: " + ex.Message);
        }
    }

    /// <summary>
    /// Used both for this process and as the working directory of launched clients, so nothing
    /// started here keeps the installation folder as its current directory. Falls back to the
    /// system folder when the temp path does not exist.
    /// </summary>
    private static string SafeWorkingDirectory()
    {
        var temporary = Path.GetTempPath();
        return Directory.Exists(temporary) ? temporary : Environment.SystemDirectory;
    }

    /// <summary>
    /// Tries the named mutex without waiting and returns the owned mutex, or null when another
    /// setup holds it. An AbandonedMutexException means a previous holder exited without releasing,
    /// and this thread now owns the mutex, so it is returned too. The caller must release and
    /// dispose it.
    /// </summary>
    private static Mutex? TryTakeInstallerLock()
    {
        var mutex = new Mutex(false, InstallerMutexName);
        try { if (mutex.WaitOne(0)) return mutex; }
        catch (AbandonedMutexException) { return mutex; }
        mutex.Dispose();
        return null;
    }

    /// <summary>
    /// The message box gets a TopMost owner so it is placed above other windows. After a silent
    /// update there is no setup window to own it.
    /// </summary>
    private static void ShowUpdateFailure(Exception error)
    {
        using var owner = new Form { TopMost = true };
        MessageBox.Show(owner, $"Harmony Share could not be updated. The version you had is still installed and has been reopened.\n\n{error.Message}\n\nDetails are in {LogPath}", "Harmony Share update failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Refuses to run beside another setup. If the mutex is taken, it logs, tells interactive users
    /// and returns normally, so Main still reports 0. The progress window exists only for /update
    /// runs and is disposed before the mutex is released.
    /// </summary>
    private static void Install(string requestedRoot, string requestedServer, bool silent, bool freshInstall, bool update)
    {
        var machineLock = TryTakeInstallerLock();
        if (machineLock is null)
        {
            Log("Another Harmony Share installer is already running; this one has stopped.");
            if (!silent) MessageBox.Show("Harmony Share setup is already running.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            using var progress = update ? UpdateProgress.Show(InstallerVersion()) : null;
            InstallPackage(requestedRoot, requestedServer, silent, freshInstall, progress);
        }
        finally { machineLock.ReleaseMutex(); machineLock.Dispose(); }
    }
    private static string InstallerVersion() => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Order matters. The payload is extracted and checked before anything running is stopped, and
    /// the old folder is renamed away only after that. Registration is written once the new folder
    /// is in place, and the rollback copy is deleted only after registration succeeds.
    /// </summary>
    private static void InstallPackage(string requestedRoot, string requestedServer, bool silent, bool freshInstall, UpdateProgress? progress)
    {
        var installRoot = ValidateInstallRoot(requestedRoot);
        var serverUri = ValidateServerUrl(requestedServer);
        var existingRoot = ReadExistingInstallRoot();
        // A different folder nested inside or around the registered one is refused. For example, a
        // new root inside the old one would be deleted along with the old folder at the end.
        if (!string.IsNullOrWhiteSpace(existingRoot) && !PathEquals(existingRoot, installRoot) && PathsOverlap(existingRoot, installRoot))
        {
            throw new InvalidOperationException("Choose an installation folder outside the existing Harmony Share folder.");
        }
        var version = InstallerVersion();
        Log($"Installing {version} into {installRoot} (silent={silent}, previous={existingRoot ?? "none"}).");

        // Staging and rollback folders sit next to the target in the same parent, so both
        // Directory.Move calls stay on one volume. The GUID suffixes keep them unique across runs.
        var parent = Path.GetDirectoryName(installRoot)!;
        Directory.CreateDirectory(parent);
        var staging = Path.Combine(parent, "." + ProductName + ".staging-" + Guid.NewGuid().ToString("N"));
        var rollback = Path.Combine(parent, "." + ProductName + ".previous-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            using (var payload = OpenResource("Harmony.Share.Installer.payload.zip"))
            {
                ZipFile.ExtractToDirectory(payload, staging, true);
            }
            // Only the main executable is checked here; VerifyPayload checks the fuller set.
            if (!File.Exists(Path.Combine(staging, "Harmony.Share.exe")))
            {
                throw new InvalidDataException("The Harmony Share package is incomplete.");
            }

            progress?.Report("Closing Harmony Share...");
            // Both the registered and the requested folders are searched, so moving to a new
            // folder also stops a client running from the old location.
            StopInstalledClient(existingRoot, installRoot);
            progress?.Report("Installing...");
            if (Directory.Exists(installRoot))
            {
                // A folder rename is atomic on NTFS. Never remove the current folder
                // until the complete replacement is in its final location.
                MoveAside(installRoot, rollback, existingRoot);
            }
            // If the staging rename fails, the previous folder is renamed back, but only when
            // nothing has taken the target name meanwhile. The exception still propagates.
            try
            {
                Directory.Move(staging, installRoot);
            }
            catch
            {
                if (Directory.Exists(rollback) && !Directory.Exists(installRoot)) Directory.Move(rollback, installRoot);
                throw;
            }
            // The running setup executable is kept inside the installation as Uninstall.exe, which
            // the registered uninstall strings run.
            File.Copy(Environment.ProcessPath!, Path.Combine(installRoot, "Uninstall.exe"), true);

            // Only Reinstall sets freshInstall. The old Run value, Uninstall key and shortcuts are
            // removed first so WriteInstallation starts clean.
            if (freshInstall) RemoveRegistration();
            WriteInstallation(installRoot, serverUri.ToString(), version);
            TryDeleteDirectory(rollback);
            if (!string.IsNullOrWhiteSpace(existingRoot) && !PathEquals(existingRoot, installRoot))
            {
                // Installing to a new folder is an install-then-uninstall migration;
                // remove the old folder.
                TryDeleteDirectory(existingRoot);
            }
            // Runs after the new files and registration are in place, so an exception here still
            // reaches Main as a failure while the new version stays installed.
            EnsureVisualCppRuntime();
            progress?.Report("Starting Harmony Share...");
            var startInfo = new ProcessStartInfo(Path.Combine(installRoot, "Harmony.Share.exe"))
            {
                UseShellExecute = true,
                WorkingDirectory = SafeWorkingDirectory(),
            };
            // The normalised server address, always ending in a slash, is passed as the only
            // argument.
            startInfo.ArgumentList.Add(serverUri.ToString());
            Process.Start(startInfo);
            Log($"Installed {version} and started it.");
            if (!silent)
            {
                MessageBox.Show("Harmony Share is installed and will keep itself updated from your Harmony server.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        finally
        {
            // After a successful move the staging folder no longer exists, so this only cleans up
            // after an earlier failure.
            TryDeleteDirectory(staging);
        }
    }

    /// <summary>
    /// Records the installation everywhere the rest of the code reads it: the server text file, two
    /// shortcuts, the per-user Run value that starts the client at logon with --background, and the
    /// Uninstall key. InstallLocation, DisplayVersion and HarmonyServerUrl in that key are read
    /// back by the ReadExisting helpers. Each call overwrites the values.
    /// </summary>
    private static void WriteInstallation(string installRoot, string serverUrl, string version)
    {
        var executable = Path.Combine(installRoot, "Harmony.Share.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(ServerUrlPath)!);
        File.WriteAllText(ServerUrlPath, serverUrl);
        CreateShortcut(StartMenuShortcut, executable, '"' + serverUrl + '"');
        CreateShortcut(DesktopShortcut, executable, '"' + serverUrl + '"');

        using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            run.SetValue(ProductName, $"\"{executable}\" \"{serverUrl}\" --background");
        }
        using var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey);
        uninstall.SetValue("DisplayName", ProductName);
        uninstall.SetValue("DisplayVersion", version);
        uninstall.SetValue("Publisher", "Harmony");
        uninstall.SetValue("DisplayIcon", executable);
        uninstall.SetValue("InstallLocation", installRoot);
        uninstall.SetValue("HarmonyServerUrl", serverUrl);
        // Both strings run the copied Uninstall.exe. The quiet one adds /silent, so BeginUninstall
        // skips its confirmation.
        uninstall.SetValue("UninstallString", '"' + Path.Combine(installRoot, "Uninstall.exe") + "\" /uninstall");
        uninstall.SetValue("QuietUninstallString", '"' + Path.Combine(installRoot, "Uninstall.exe") + "\" /uninstall /silent");
        uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
        uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Runs the removal from a copy of this executable in the temp folder, started with
    /// /uninstall-worker=folder and /silent or /interactive, then returns 0 at once. /interactive
    /// matches no check in Main, so it only means the worker is not silent. When nothing is
    /// registered, the default folder is targeted.
    /// </summary>
    private static int BeginUninstall(bool silent)
    {
        var installRoot = ReadExistingInstallRoot() ?? DefaultInstallRoot;
        if (!silent && MessageBox.Show("Remove Harmony Share from this Windows account?", ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return 1;
        }
        var copiedUninstaller = Path.Combine(Path.GetTempPath(), "Harmony.Share.Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(Environment.ProcessPath!, copiedUninstaller, true);
        Process.Start(new ProcessStartInfo(copiedUninstaller) { UseShellExecute = true, ArgumentList = { "/uninstall-worker=" + installRoot, silent ? "/silent" : "/interactive" } });
        return 0;
    }

    /// <summary>
    /// The pause gives the process that started this copy time to exit, since that process may be
    /// Uninstall.exe inside the folder about to be deleted. Folder deletion errors are swallowed by
    /// TryDeleteDirectory, while a registry error reaches Main.
    /// </summary>
    private static int RunUninstallWorker(string root, bool silent)
    {
        Thread.Sleep(900);
        StopInstalledClient(root);
        RemoveRegistration();
        TryDeleteDirectory(root);
        if (!silent) MessageBox.Show("Harmony Share was removed. Your account and server data were not changed.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    /// <summary>
    /// Missing values, keys and shortcut files are not treated as errors, so this can run against a
    /// partial or absent registration.
    /// </summary>
    private static void RemoveRegistration()
    {
        using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            run.DeleteValue(ProductName, false);
        }
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        TryDeleteFile(StartMenuShortcut);
        TryDeleteFile(DesktopShortcut);
    }

    /// <summary>
    /// Skips the redistributable when the 64-bit registry view reports Installed = 1; if that key
    /// cannot be read, it installs anyway. The embedded installer is copied to a unique temp file
    /// and run elevated through the runas verb with /install /quiet /norestart, and this call waits
    /// for it. Exit codes 0, 1638 and 3010 are accepted; any other code throws. The temp copy is
    /// deleted afterwards.
    /// </summary>
    private static void EnsureVisualCppRuntime()
    {
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var x64 = machine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
            if (Convert.ToInt32(x64?.GetValue("Installed") ?? 0) == 1) return;
        }
        catch
        {
        }

        var installer = Path.Combine(Path.GetTempPath(), "Harmony.Share.VCRuntime-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            using (var source = OpenResource("Harmony.Share.Installer.vc-redist-x64.exe"))
            using (var destination = File.Create(installer)) source.CopyTo(destination);

            var startInfo = new ProcessStartInfo(installer)
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            startInfo.ArgumentList.Add("/install");
            startInfo.ArgumentList.Add("/quiet");
            startInfo.ArgumentList.Add("/norestart");

            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("The Visual C++ prerequisite installer could not start.");
            process.WaitForExit();
            if (process.ExitCode is 0 or 1638 or 3010) return;
            throw new InvalidOperationException($"The Visual C++ prerequisite returned {process.ExitCode}.");
        }
        finally
        {
            TryDeleteFile(installer);
        }
    }

    // Only processes rooted in the selected installation are stopped.
    private static void StopInstalledClient(params string?[] roots)
    {
        // Roots are normalised to full paths ending in one separator and de-duplicated, so C:\App
        // matches C:\App\x.exe but not C:\App2\x.exe. Null or blank roots, as when there is no
        // previous installation, are dropped.
        var normalisedRoots = roots
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => Path.GetFullPath(value!).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalisedRoots.Length == 0) return;

        // Harmony.Share processes are visited first, then every other process. Only those whose
        // main module file lies under a root are touched.
        var candidates = Process.GetProcessesByName("Harmony.Share").Concat(
            Process.GetProcesses().Where(process => process.ProcessName != "Harmony.Share"));
        foreach (var process in candidates)
        {
            try
            {
                var executable = process.MainModule?.FileName;
                if (executable is null || !normalisedRoots.Any(root => Path.GetFullPath(executable).StartsWith(root, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // The client gets a close request and 8 seconds before its process tree is killed.
                // Any other process from the folder is killed with its tree at once. Either way,
                // it then gets up to 3 seconds to exit.
                if (process.ProcessName == "Harmony.Share")
                {
                    // Let the client close before a forced stop.
                    process.CloseMainWindow();
                    if (!process.WaitForExit(8_000)) process.Kill(entireProcessTree: true);
                }
                else process.Kill(entireProcessTree: true);
                process.WaitForExit(3_000);
                Log($"Stopped {Path.GetFileName(executable)} ({process.Id}) running from the installation.");
            }
            catch
            {
                // The process may have already exited, or the OS may refuse to
                // expose it because it belongs to a different account/session.
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Starts the registered executable with the stored server after a failed silent update. It
    /// does nothing if no folder is registered, the file is gone, or a Harmony.Share process is
    /// already running. It never throws; problems are logged.
    /// </summary>
    private static void RelaunchInstalled()
    {
        try
        {
            var root = ReadExistingInstallRoot();
            var executable = string.IsNullOrWhiteSpace(root) ? null : Path.Combine(root, "Harmony.Share.exe");
            if (executable is null || !File.Exists(executable) || Process.GetProcessesByName("Harmony.Share").Length > 0) return;
            var server = ReadExistingServerUrl();
            var startInfo = new ProcessStartInfo(executable) { UseShellExecute = true, WorkingDirectory = SafeWorkingDirectory() };
            if (!string.IsNullOrWhiteSpace(server)) startInfo.ArgumentList.Add(server!);
            Process.Start(startInfo);
            Log("Started the installed version again after the failed update.");
        }
        catch (Exception ex)
        {
            Log("Could not start the installed version again: " + ex.Message);
        }
    }

    /// <summary>
    /// Appends a timestamped line. Once the file exceeds 512 × 1024 = 524,288 bytes, it is renamed
    /// to installer.log.previous, replacing any older one, and a new file starts.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 512 * 1024)
            {
                File.Move(LogPath, LogPath + ".previous", overwrite: true);
            }
            File.AppendAllText(LogPath, $"{DateTime.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never block installation or leave a visible crash dialog.
        }
    }

    /// <summary>
    /// Trims spaces and surrounding quotes, expands environment variables, and makes the path
    /// absolute without a trailing separator. For example, "%LOCALAPPDATA%\Programs\Harmony Share\"
    /// becomes the full folder path, while C:\ becomes C:, which equals its own path root and is
    /// rejected.
    /// </summary>
    private static string ValidateInstallRoot(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("Choose an installation folder.");
        var expanded = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
        var fullPath = Path.GetFullPath(expanded).TrimEnd(Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(Path.GetDirectoryName(fullPath)) || Path.GetPathRoot(fullPath)?.TrimEnd(Path.DirectorySeparatorChar).Equals(fullPath, StringComparison.OrdinalIgnoreCase) == true)
        {
            throw new InvalidDataException("Choose a folder instead of the root of a drive.");
        }
        return fullPath;
    }

    private static Uri ValidateServerUrl(string value)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new InvalidDataException("Enter a valid Harmony server address beginning with http:// or https://.");
        }
        return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    /// <summary>
    /// InstallLocation from the per-user Uninstall key, or null when the key, the value or access
    /// to it is missing. Main treats a non-blank result as an existing installation.
    /// </summary>
    private static string? ReadExistingInstallRoot()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            return key?.GetValue("InstallLocation") as string;
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadExistingVersion()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            return key?.GetValue("DisplayVersion") as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// Prefers the HarmonyServerUrl registry value and falls back to the trimmed text file. Returns
    /// null when neither exists or a read fails.
    /// </summary>
    private static string? ReadExistingServerUrl()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            var value = key?.GetValue("HarmonyServerUrl") as string;
            if (!string.IsNullOrWhiteSpace(value)) return value;
            return File.Exists(ServerUrlPath) ? File.ReadAllText(ServerUrlPath).Trim() : null;
        }
        catch
        {
            return null;
        }
    }


    /// <summary>
    /// Compares full paths without trailing separators and ignores case, so C:\App\ and c:\app are
    /// equal.
    /// </summary>
    private static bool PathEquals(string left, string right) =>
        Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when either folder is the other or lies inside it. The appended separator stops C:\App
    /// from matching C:\App2.
    /// </summary>
    private static bool PathsOverlap(string left, string right)
    {
        var leftFull = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var rightFull = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return leftFull.StartsWith(rightFull, StringComparison.OrdinalIgnoreCase) || rightFull.StartsWith(leftFull, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes a .lnk through the late-bound WScript.Shell COM object and throws when that ProgID is
    /// not registered. The shortcut starts in the target's own folder and uses the target's icon.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath, string arguments)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows shortcut support is unavailable.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.Arguments = arguments;
        shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath)!;
        shortcut.IconLocation = targetPath;
        shortcut.Description = ProductName;
        shortcut.Save();
    }

    /// <summary>
    /// Throws instead of returning null when a resource is absent, so the error names it. Callers
    /// dispose the stream.
    /// </summary>
    private static Stream OpenResource(string name) =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new InvalidDataException("Missing installer resource: " + name);

    /// <summary>
    /// Reads a whole embedded text resource; trimming is left to the caller.
    /// </summary>
    private static string ReadResourceText(string name)
    {
        using var stream = OpenResource(name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Switches must match a whole argument, ignoring case.
    /// </summary>
    private static bool HasArgument(IEnumerable<string> args, string name) => args.Any(value => value.Equals(name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns the first value given as name=value with surrounding quotes removed, or null when no
    /// argument has that prefix.
    /// </summary>
    private static string? ArgumentValue(IEnumerable<string> args, string name) => args.Select(value => value.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase) ? value[(name.Length + 1)..].Trim('"') : null).FirstOrDefault(value => value is not null);
    /// <summary>
    /// Both helpers skip missing targets and swallow every error, so cleanup never aborts the
    /// caller.
    /// </summary>
    private static void TryDeleteFile(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    private static void TryDeleteDirectory(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { } }

    /// <summary>
    /// One value per action button in MaintenanceDialog; Main handles each differently.
    /// </summary>
    private enum MaintenanceChoice { Update, Reinstall, Uninstall }

    /// <summary>
    /// Shown when a registration exists and setup runs interactively. Each action button stores its
    /// choice, sets OK and closes. Cancel or the window's close button leaves a non-OK result, and
    /// Enter triggers Update.
    /// </summary>
    private sealed class MaintenanceDialog : Form
    {
        public MaintenanceChoice Choice { get; private set; } = MaintenanceChoice.Update;

        public MaintenanceDialog(string installRoot, string installedVersion, string packageVersion)
        {
            Text = "Harmony Share Setup";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(590, 320);
            Font = new Font("Segoe UI", 9F);

            var heading = new Label { Text = "Harmony Share is already installed", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Location = new Point(22, 19) };
            var versions = new Label { Text = $"Installed version {installedVersion} · Setup version {packageVersion}", AutoSize = true, ForeColor = Color.DimGray, Location = new Point(22, 47) };
            var pathLabel = new Label { Text = "Detected installation", AutoSize = true, Location = new Point(22, 81) };
            var path = new TextBox { Text = installRoot, ReadOnly = true, BackColor = SystemColors.ControlLightLight };
            path.SetBounds(22, 103, 546, 27);

            var update = new Button { Text = "Update", Location = new Point(22, 158), Size = new Size(166, 42) };
            var updateDetail = new Label { Text = "Keep the current location and server.", AutoSize = false, ForeColor = Color.DimGray, Location = new Point(24, 205), Size = new Size(164, 38) };
            var reinstall = new Button { Text = "Reinstall…", Location = new Point(205, 158), Size = new Size(166, 42) };
            var reinstallDetail = new Label { Text = "Choose settings, then replace all app files.", AutoSize = false, ForeColor = Color.DimGray, Location = new Point(207, 205), Size = new Size(164, 38) };
            var uninstall = new Button { Text = "Uninstall", Location = new Point(388, 158), Size = new Size(180, 42) };
            var uninstallDetail = new Label { Text = "Remove Harmony Share from this account.", AutoSize = false, ForeColor = Color.DimGray, Location = new Point(390, 205), Size = new Size(178, 38) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(484, 267), Size = new Size(84, 32) };

            update.Click += (_, _) => Complete(MaintenanceChoice.Update);
            reinstall.Click += (_, _) => Complete(MaintenanceChoice.Reinstall);
            uninstall.Click += (_, _) => Complete(MaintenanceChoice.Uninstall);
            AcceptButton = update;
            CancelButton = cancel;
            Controls.AddRange([heading, versions, pathLabel, path, update, updateDetail, reinstall, reinstallDetail, uninstall, uninstallDetail, cancel]);
        }

        private void Complete(MaintenanceChoice choice)
        {
            Choice = choice;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// Collects the installation folder and server address. InstallRoot and ServerUrl return the
    /// text boxes' current contents, so read them only after ShowDialog returns OK.
    /// </summary>
    private sealed class SetupDialog : Form
    {
        private readonly TextBox pathBox = new();
        private readonly TextBox serverBox = new();

        public string InstallRoot => pathBox.Text;
        public string ServerUrl => serverBox.Text;

        public SetupDialog(string installRoot, string serverUrl, bool reinstall = false)
        {
            Text = reinstall ? "Reinstall Harmony Share" : "Install Harmony Share";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = true;
            ClientSize = new Size(570, 292);
            Font = new Font("Segoe UI", 9F);

            var title = new Label { Text = reinstall ? "Reinstall Harmony Share" : "Install Harmony Share", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Location = new Point(22, 19) };
            var subtitle = new Label { Text = "Choose where the desktop client is installed and which Harmony server it connects to.", AutoSize = true, ForeColor = Color.DimGray, Location = new Point(22, 45) };
            var pathLabel = new Label { Text = "Installation folder", AutoSize = true, Location = new Point(22, 80) };
            pathBox.SetBounds(22, 102, 438, 27);
            pathBox.Text = installRoot;
            var browse = new Button { Text = "Browse…", Location = new Point(468, 100), Size = new Size(80, 29) };
            browse.Click += (_, _) =>
            {
                // Opens the folder picker at the typed folder if it exists, otherwise at its
                // parent.
                using var picker = new FolderBrowserDialog {
                    Description = "Choose the Harmony Share installation folder",
                    SelectedPath = Directory.Exists(pathBox.Text) ? pathBox.Text : Path.GetDirectoryName(pathBox.Text) ?? ""
                };
                if (picker.ShowDialog(this) == DialogResult.OK) pathBox.Text = picker.SelectedPath;
            };

            var serverLabel = new Label { Text = "Harmony server", AutoSize = true, Location = new Point(22, 148) };
            serverBox.SetBounds(22, 170, 526, 27);
            serverBox.Text = serverUrl;
            var serverHelp = new Label { Text = "The default server is ready to use. Change it only when connecting to another Harmony deployment.", AutoSize = true, ForeColor = Color.DimGray, Location = new Point(22, 202) };

            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(372, 242), Size = new Size(84, 32) };
            var install = new Button { Text = reinstall ? "Reinstall" : "Install", DialogResult = DialogResult.OK, Location = new Point(464, 242), Size = new Size(84, 32) };
            // Install carries DialogResult OK, so the form closes after this handler unless
            // validation fails; setting None keeps it open behind the warning. On success the
            // boxes are replaced by the normalised values.
            install.Click += (_, _) =>
            {
                try
                {
                    pathBox.Text = ValidateInstallRoot(pathBox.Text);
                    serverBox.Text = ValidateServerUrl(serverBox.Text).ToString();
                }
                catch (Exception ex)
                {
                    DialogResult = DialogResult.None;
                    MessageBox.Show(this, ex.Message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            AcceptButton = install;
            CancelButton = cancel;
            Controls.AddRange([title, subtitle, pathLabel, pathBox, browse, serverLabel, serverBox, serverHelp, cancel, install]);
        }
    }
}
