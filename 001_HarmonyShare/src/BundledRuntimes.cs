/*
 * Reports the bundled WebView2 runtime folder beside the executable, or null when
 * msedgewebview2.exe is not in it.
 */
namespace Harmony.Share;

internal static class BundledRuntimes
{
    private static readonly string WebView2 = Path.Combine(AppContext.BaseDirectory, "webview2-runtime");

    public static string? WebView2Folder => File.Exists(Path.Combine(WebView2, "msedgewebview2.exe")) ? WebView2 : null;
}
