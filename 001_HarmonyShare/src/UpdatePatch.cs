namespace Harmony.Share;

/// <summary>
/// One differential update patch the server may offer between two release versions, with the location
/// of the patch (<see cref="Url"/>), its SHA-256 hash (<see cref="Sha256"/>) and a <see cref="Signature"/>.
/// </summary>
public sealed record UpdatePatch(string FromVersion, string ToVersion, string Url, string Sha256, string Signature) { }
