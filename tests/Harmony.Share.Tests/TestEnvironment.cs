using System.Runtime.CompilerServices;

namespace Harmony.Share.Tests;

internal static class TestEnvironment
{
    // Local application data (settings, logs, downloaded updates) goes to a temporary folder, not the user's.
    [ModuleInitializer]
    internal static void UseTemporaryLocalData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("harmony-share-data-").FullName);
}
