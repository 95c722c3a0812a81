namespace Dravitix;

/// <summary>
/// A downloadable release asset: its URL, its SHA-256 digest and, when known, its size in bytes.
/// </summary>
public sealed record ReleaseAsset(string Url, string Sha256, long? Size = null);
