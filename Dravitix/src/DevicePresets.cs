/*
 * Maps each device preset to a display title and to a profile validated against host limits, and
 * finds which preset, if any, equals a given profile. Matching rebuilds every preset's profile
 * with the caller's limits before comparing.
 */
using System.Collections.Generic;

namespace Dravitix;

/// <summary>
/// The three sizes of device the Settings screen chooses between.
/// </summary>
public static class DevicePresets
{
    public static readonly IReadOnlyList<DevicePreset> All = System.Enum.GetValues<DevicePreset>();

    /// <summary>
    /// Anything but Low or High, undefined values included, gets the standard title, as Profile
    /// falls back to the standard profile.
    /// </summary>
    public static string Title(this DevicePreset preset) =>
        preset switch { DevicePreset.Low => L.T("저사양"), DevicePreset.High => L.T("고사양"), _ => L.T("기본 (권장)") };

    public static DeviceProfile Profile(this DevicePreset preset, HostLimits limits)
    {
        return preset switch
        {
            DevicePreset.Low => new DeviceProfile(2, 3072, 960, 540, 240, 30).Validated(limits),
            DevicePreset.High => new DeviceProfile(8, 8192, 1920, 1080, 480, 60).Validated(limits),
            _ => DeviceProfile.Standard(limits)
        };
    }

    public static DevicePreset? Matching(DeviceProfile profile, HostLimits limits)
    {
        foreach (var preset in All)
            if (Profile(preset, limits) == profile) return preset;
        return null;
    }
}
