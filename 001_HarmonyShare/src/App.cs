/*
 * Runs Harmony Share as one instance per user session, using a named mutex to decide whether this
 * process is the first. A later start sends its file and folder arguments over a per-user named
 * pipe, joined by newlines, and then exits. The first start resolves the Harmony server address,
 * sets ServerUri before the window is built, and opens the share window with any paths it was
 * given. It also keeps a thread-pool loop that passes forwarded paths to that window on its
 * dispatcher.
 */
using System.IO.Pipes;
using System.Windows;

namespace Harmony.Share;

public partial class App : Application
{
    /// <summary>
    /// The user name keeps each signed-in user's instances apart, and both the client end in Main
    /// and the server end in Listen must build exactly this name.
    /// </summary>
    private static readonly string PipeName = "HarmonyShare-" + Environment.UserName;

    public static Uri ServerUri { get; private set; } = null!;

    [STAThread]
    public static void Main(string[] args)
    {
        // Only arguments that name an existing file or folder count as paths, and they are made
        // absolute so the receiving process resolves them the same way. Flags such as --background
        // and a server URL fall out here unless something with that name exists on disk.
        var paths = args.Where(arg => File.Exists(arg) || Directory.Exists(arg)).Select(Path.GetFullPath).ToArray();
        // The mutex stays owned for the whole of Main through the using declaration, so any later
        // start in the same session gets first = false.
        using var instance = new Mutex(true, @"Local\HarmonyShare", out var first);
        if (!first)
        {
            try
            {
                // This is an out-only client that waits up to 5 seconds for the first instance's
                // listener. A failure is only logged, and this process returns either way.
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
                pipe.Connect(5000);
                using var writer = new StreamWriter(pipe);
                // Closing the writer at the end of the using scope ends the stream, which is what
                // lets the listener's ReadToEndAsync finish.
                writer.Write(string.Join('\n', paths));
            }
            catch (Exception error) { NativeGStreamerPublisher.LogDiagnostic("Could not reach the running Harmony Share: " + error.Message); }
            return;
        }
        var urlFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Harmony", "Share", "server-url.txt");
        // The first argument wins when it parses as an absolute http or https URL, and only then
        // is the saved server-url.txt tried. If neither gives an address, the app shows the
        // message and ends before any window exists.
        if ((ServerAddress(args.FirstOrDefault()) ?? ServerAddress(File.Exists(urlFile) ? File.ReadAllText(urlFile) : null)) is not { } server)
        {
            MessageBox.Show("Harmony Share does not know its Harmony server. Install it again from your server.", "Harmony Share", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        ServerUri = server;
        // With OnExplicitShutdown, closing windows does not end the app, so Run returns only when
        // Shutdown is called.
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var window = new ShareWindow(background: args.Contains("--background"));
        if (paths.Length > 0) window.ReceivePaths(paths);
        // Listen runs on the thread pool for the life of the process and is deliberately not
        // awaited.
        _ = Task.Run(() => Listen(window));
        app.Run();
    }

    /// <summary>
    /// Anything other than an absolute http or https URL gives null, and surrounding whitespace is
    /// trimmed first. All trailing slashes are stripped and exactly one is added back, so the
    /// stored address always ends in a single "/".
    /// </summary>
    private static Uri? ServerAddress(string? text) =>
        Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
            ? new Uri(uri.AbsoluteUri.TrimEnd('/') + "/") : null;

    // A later start hands its file and folder arguments over this pipe.
    private static async Task Listen(ShareWindow window)
    {
        // Each pass creates a fresh server that accepts one client and reads its text until the
        // client closes. Any error is logged and followed by a one-second pause, so a pipe that
        // keeps failing does not spin the loop.
        while (true)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                // Empty entries are dropped, so a later start with no usable paths still connects
                // but delivers nothing. ReceivePaths is marshalled to the window's dispatcher
                // because this code runs off the UI thread.
                var paths = (await new StreamReader(pipe).ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                _ = window.Dispatcher.InvokeAsync(() => window.ReceivePaths(paths));
            }
            catch (Exception error)
            {
                NativeGStreamerPublisher.LogDiagnostic("Instance pipe: " + error.Message);
                await Task.Delay(1000);
            }
        }
    }
}
