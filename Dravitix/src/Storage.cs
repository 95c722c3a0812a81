using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Dravitix;

/// <summary>
/// How big the engine's data partition is allowed to be, and how that size is
/// declared in the config file.
/// </summary>
public static class Storage
{
    private const string ConfigKey = "disk.dataPartition.size=";

    /// <summary>Partition sizes offered, in gigabytes.</summary>
    public static readonly int[] Choices = { 16, 32, 64, 128 };

    /// <summary>The default is capped here even on a big disk.</summary>
    public const int DefaultCap = 64;

    /// <summary>
    /// Free space the host must keep after the emulator declares how much it may write.
    /// The declared size is the worst case; nothing is written up front.
    /// </summary>
    public const double HostMarginGB = 5;

    /// <summary>How much free host space a guest needs to declare this much.</summary>
    public static double RequiredHostGB(int sizeGB) => sizeGB * 1.2 + HostMarginGB;

    /// <summary>Sizes the guest may declare on a machine with this much free.</summary>
    public static int[] Allowed(double freeGB) =>
        Choices.Where(c => RequiredHostGB(c) <= freeGB).ToArray();

    /// <summary>The size an empty partition starts at: the largest choice that fits, capped at 64.</summary>
    public static int DefaultSize(double freeGB)
    {
        // With 100 GB free, 16, 32 and 64 fit (128 would need 158.6), and 64 is returned.
        var fits = Allowed(freeGB).Where(c => c <= DefaultCap).ToArray();
        // When nothing fits, the smallest choice is still returned, even though the host lacks
        // room for it.
        return fits.Length == 0 ? Choices[0] : fits.Max();
    }

    /// <summary>The partition size a config file declares, in GB; null when it declares none.</summary>
    public static int? SizeInConfig(string text)
    {
        // Only the first line with the key counts; lines with a leading space do not match.
        var line = text.Split('\n').Select(l => l.TrimEnd('\r'))
            .FirstOrDefault(l => l.StartsWith(ConfigKey));
        if (line is null) return null;

        var value = line[ConfigKey.Length..].Trim().ToUpperInvariant();
        // The last character is the unit and the rest the number, so "64G" gives 64 and "1.5T"
        // gives 1.5 with unit T.
        if (value.Length < 2 || !double.TryParse(value[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
            return null;
        // M and G are rounded but T is truncated, so 2048M gives 2 and 1.5T gives 1536.
        return value[^1] switch
        {
            'G' => (int)Math.Round(n),
            'M' => (int)Math.Round(n / 1024),
            'T' => (int)(n * 1024),
            _ => null
        };
    }

    /// <summary>
    /// The config text with exactly one size line declared, empty lines dropped and the
    /// order otherwise untouched.
    /// </summary>
    public static string Setting(string config, int sizeGB)
    {
        // Every existing size line is removed and one new line is appended at the end, so repeated
        // calls never add duplicates.
        var lines = config.Split('\n').Select(l => l.TrimEnd('\r'))
            .Where(l => l.Length > 0 && !l.StartsWith(ConfigKey))
            .Append($"{ConfigKey}{sizeGB}G");
        return string.Join("\n", lines) + "\n";
    }

    public static string Title(int sizeGB) => $"{sizeGB} GB";

    /// <summary>Free space on the volume holding the given directory, in gigabytes. 0 when unknown.</summary>
    public static double FreeGB(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // The divisor is 2^30, so this is binary gigabytes.
            return root is null ? 0 : new DriveInfo(root).AvailableFreeSpace / 1_073_741_824.0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Zero free space makes Allowed return nothing, so DefaultSize falls back to 16.
            return 0;
        }
    }
}
