/*
 * Adds members with the same shapes as on newer runtimes, each built from older APIs: the entry
 * assembly's path, an overwriting move, a zip extraction that refuses entries landing outside the
 * destination, an argument list written into Arguments with Windows quoting, and a process-tree
 * kill through taskkill. The members are independent; only Arguments changes the ProcessStartInfo
 * it wraps.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;

namespace Harmony.Share.Installer;

// The members of newer .NET that Program.cs and UpdateProgress.cs call, for .NET Framework 4.8.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class FrameworkCompatibility
{
    extension(Environment)
    {
        // Null when there is no entry assembly.
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(File)
    {
        public static void Move(string source, string destination, bool overwrite)
        {
            // Without overwrite, an existing destination makes File.Move throw.
            if (overwrite && File.Exists(destination)) File.Delete(destination);
            File.Move(source, destination);
        }
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(Stream source, string destination, bool overwriteFiles)
        {
            // leaveOpen keeps the stream owned by the caller.
            using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
            // The trailing separator stops a sibling such as C:\App2 from passing the prefix check
            // for C:\App.
            var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var entry in archive.Entries)
            {
                var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                // An entry such as "..\x" throws here; entries already written stay on disk.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Extracting the zip entry would leave the destination: " + entry.FullName);
                // An empty Name marks a directory entry.
                if (entry.Name.Length == 0) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwriteFiles);
            }
        }
    }

    extension(ProcessStartInfo info)
    {
        // Each read yields a new, empty collection, but every Add still appends to info.Arguments.
        public Collection<string> ArgumentList => new Arguments(info);
    }

    public static void Kill(this Process process, bool entireProcessTree)
    {
        if (entireProcessTree)
        {
            try
            {
                // /T ends the child processes as well and /F forces termination.
                using var taskkill = Process.Start(new ProcessStartInfo("taskkill", $"/PID {process.Id} /T /F") { UseShellExecute = false, CreateNoWindow = true });
                taskkill?.WaitForExit();
                // Returns only if the process has already exited; otherwise Kill runs on the
                // process alone.
                if (process.WaitForExit(0)) return;
            }
            catch (Win32Exception) { }
        }
        process.Kill();
    }

    /// <summary>
    /// An empty string gives false.
    /// </summary>
    public static bool EndsWith(this string value, char character) => value.Length > 0 && value[value.Length - 1] == character;

    // Appends each added argument to Arguments, quoted as the Windows command line reads it.
    private sealed class Arguments(ProcessStartInfo info) : Collection<string>
    {
        protected override void InsertItem(int index, string item)
        {
            base.InsertItem(index, item);
            info.Arguments = (string.IsNullOrEmpty(info.Arguments) ? "" : info.Arguments + " ") + Quote(item);
        }

        private static string Quote(string argument)
        {
            // A non-empty argument without spaces, tabs or quotes passes unchanged; an empty one
            // becomes a quoted empty string.
            if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0) return argument;
            var quoted = new System.Text.StringBuilder("\"");
            var slashes = 0;
            foreach (var character in argument)
            {
                if (character == '\\') { slashes++; continue; }
                // Backslashes before a quote are doubled and one more is added, so say "hi"
                // becomes "say \"hi\"".
                quoted.Append('\\', character == '"' ? slashes * 2 + 1 : slashes).Append(character);
                slashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote stays a quote: C:\my dir\
            // becomes "C:\my dir\\".
            return quoted.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
