namespace Dravitix;

/// <summary>One Android SDK component from a repository listing.</summary>
/// <param name="Path">The SDK path on disk, e.g. <c>emulator</c> or <c>platforms;android-33</c>.</param>
/// <param name="Revision">Its revision.</param>
/// <param name="Url">Address of the archive.</param>
/// <param name="Sha1">Expected SHA-1 of the archive.</param>
/// <param name="Size">Archive size in bytes.</param>
public sealed record SdkPackage(string Path, Version Revision, string Url, string Sha1, long Size);
