/*
 * Keeps one MediaPlayer per action name, created on the first Play and reused after that, with
 * each play rewinding it. Configure sets the shared enabled flag and volume that later Play calls
 * read, and Close releases every player.
 */
using System.Windows.Media;

namespace Harmony.Desktop;

// The page's notification sounds: Assets\sounds\<action>.wav, else notification.wav, played on the UI thread.
internal static class NotificationSounds
{
    private static readonly Dictionary<string, MediaPlayer> Players = [];
    private static bool enabled;
    private static double volume = 0.5;

    public static void Configure(bool enabled, double volume)
    {
        NotificationSounds.enabled = enabled;
        NotificationSounds.volume = Math.Clamp(volume, 0, 1);
    }

    public static void Play(string action)
    {
        // Only 1 to 40 lowercase letters and hyphens are accepted, so the name cannot carry dots
        // or path separators into the file path.
        if (!enabled || action.Length is 0 or > 40 || !action.All(c => c is >= 'a' and <= 'z' or '-')) return;
        var sounds = Path.Combine(AppContext.BaseDirectory, "Assets", "sounds");
        var path = Path.Combine(sounds, action + ".wav");
        if (!File.Exists(path)) path = Path.Combine(sounds, "notification.wav");
        if (!File.Exists(path)) return;
        // The player is cached under the action name even when it opened the fallback file, so a
        // sound added later for that action is not used until Close clears the cache.
        if (!Players.TryGetValue(action, out var player))
        {
            Players[action] = player = new MediaPlayer();
            player.Open(new Uri(path));
        }
        player.Volume = volume;
        // Rewinding before Play restarts the sound from the beginning when it plays again.
        player.Position = TimeSpan.Zero;
        player.Play();
    }

    public static void Close()
    {
        foreach (var player in Players.Values) player.Close();
        Players.Clear();
    }
}
