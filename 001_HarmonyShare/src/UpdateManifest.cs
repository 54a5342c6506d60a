/*
 * Holds one update's release details as an immutable record; Patches is null unless supplied.
 */
namespace Harmony.Share;

public sealed record UpdateManifest(string Version, string ReleaseDate, string Url, string Sha256, string Signature,
    string MinimumVersion, bool Required, string Channel, string ReleaseNotes, IReadOnlyList<UpdatePatch>? Patches = null);
