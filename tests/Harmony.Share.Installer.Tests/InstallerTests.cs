/*
 * Each test runs the built installer as a child process, through mono on Unix, with HOME and
 * LOCALAPPDATA set to a folder that the constructor creates and Dispose deletes. It then checks
 * the exit code, the files and the installer.log written below that folder.
 */
using System.Diagnostics;
using Xunit;

namespace Harmony.Share.Installer.Tests;

// Runs the built setup program as Windows would, under Mono here, with its profile and registry in a temporary HOME.
public sealed class InstallerTests : IDisposable
{
    private readonly string home = Path.Combine(Path.GetTempPath(), "harmony-installer-" + Guid.NewGuid().ToString("N"));

    public InstallerTests() => Directory.CreateDirectory(home);

    public void Dispose() => Directory.Delete(home, true);

    private int Run(params string[] arguments)
    {
        var installer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Harmony.Share.Installer.exe");
        var unix = Environment.OSVersion.Platform == PlatformID.Unix;
        // Every argument is wrapped in double quotes and joined by spaces; on Unix the installer
        // path comes first as mono's own argument.
        var start = new ProcessStartInfo(unix ? "mono" : installer, string.Join(" ", (unix ? new[] { installer } : []).Concat(arguments).Select(value => '"' + value + '"')))
        {
            UseShellExecute = false,
        };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["LOCALAPPDATA"] = home;
        using var process = Process.Start(start)!;
        // A hung installer fails the test after 60 seconds instead of blocking the run.
        Assert.True(process.WaitForExit(60_000), "The installer did not finish.");
        return process.ExitCode;
    }

    /// <summary>
    /// Gives an empty string when no log exists and throws if more than one log is found.
    /// </summary>
    private string InstallerLog() =>
        Directory.GetFiles(home, "installer.log", SearchOption.AllDirectories).Select(File.ReadAllText).SingleOrDefault() ?? "";

    [Fact]
    public void VerifyRefusesTheBuiltPayloadWithoutTheBundledRuntimes()
    {
        Assert.Equal(2, Run("/verify", "/silent"));
        Assert.Contains("The embedded Harmony Share payload is incomplete.", InstallerLog());
    }

    [Fact]
    public void UninstallWorkerRemovesTheFolderItIsGiven()
    {
        var installation = Path.Combine(home, "Programs", "Harmony Share");
        Directory.CreateDirectory(Path.Combine(installation, "Assets"));
        File.WriteAllText(Path.Combine(installation, "Assets", "settings.json"), "{}");

        Assert.Equal(0, Run("/uninstall-worker=" + installation, "/silent"));
        Assert.False(Directory.Exists(installation));
    }
}
