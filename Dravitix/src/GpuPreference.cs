using Microsoft.Win32;

namespace Dravitix;

/// <summary>에뮬레이터 그래픽 가속의 그래픽 카드 — 윈도우 그래픽 설정(DirectX/UserGpuPreferences)으로 지정.</summary>
public static class GpuPreference
{
    /// <summary>
    /// Per-user key, so no elevation is needed; CreateSubKey opens it or creates it if absent.
    /// </summary>
    public const string KeyPath = @"Software\Microsoft\DirectX\UserGpuPreferences";

    /// <summary>고성능 2 / 기본(시스템 따라감) 0</summary>
    public static string Value(bool dedicated) => $"GpuPreference={(dedicated ? 2 : 0)};";

    /// <summary>
    /// Both the launcher and the QEMU process it starts get the same preference.
    /// </summary>
    public static string[] Executables(string sdkRoot) =>
    [
        Path.Combine(sdkRoot, "emulator", "emulator.exe"),
        Path.Combine(sdkRoot, "emulator", "qemu", "windows-x86_64", "qemu-system-x86_64.exe"),
    ];

    public static void Apply(string sdkRoot, bool dedicated)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        foreach (var exe in Executables(sdkRoot))
        {
            // Overwrites whatever the user had set for these executables.
            if (dedicated) key.SetValue(exe, Value(true));
            // 기본으로 되돌릴 때는 우리가 넣은 값만 지운다.
            else if (key.GetValue(exe) as string == Value(true)) key.DeleteValue(exe, false);
        }
    }
}
