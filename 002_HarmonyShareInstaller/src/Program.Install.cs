namespace Harmony.Share.Installer;

internal static partial class Program
{
    // Renames the current installation to the rollback folder once no client from it holds the folder.
    private static void MoveAside(string installRoot, string rollback, string? existingRoot)
    {
        for (var attempt = 1; ; attempt++)
        {
            StopInstalledClient(existingRoot, installRoot);
            try
            {
                Directory.Move(installRoot, rollback);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < 5)
            {
                Log($"The installation folder is still in use ({ex.Message}); trying again.");
                Thread.Sleep(1000);
            }
        }
    }
}
