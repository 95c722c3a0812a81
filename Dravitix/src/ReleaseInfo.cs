namespace Dravitix;

/// <summary>The feed that announces releases, and the pointer from it to the archives.</summary>
public sealed record ReleaseInfo(
    string Version,
    int? Build = null,
    string? Notes = null,
    ReleaseAsset? Mac = null,
    ReleaseAsset? Windows = null);
