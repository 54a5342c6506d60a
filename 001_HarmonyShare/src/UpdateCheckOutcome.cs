namespace Harmony.Share;

/// <summary>Outcome of a bundle-update check.</summary>
public enum UpdateCheckOutcome {
    /// <summary>The check failed.</summary>
    Failed,
    /// <summary>No newer release; the installed bundle is already current.</summary>
    UpToDate,
    /// <summary>A newer release is available.</summary>
    Available
}
