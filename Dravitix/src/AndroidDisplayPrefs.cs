namespace Dravitix;

/// <summary>System 설정으로 맞추는 화면 표현 (노티·터치음)</summary>
public sealed record AndroidDisplayPrefs(bool TouchSound, bool HideNavigationBar, bool NotificationPopups)
{
    /// <summary>adb shell로 보낼 명령들</summary>
    public string ShellCommand => string.Join("; ", [
        "settings put system sound_effects_enabled " + (TouchSound ? "1" : "0"),
        "settings put global heads_up_notifications_enabled " + (NotificationPopups ? "1" : "0"),
        "cmd overlay enable-exclusive --category com.android.internal.systemui.navbar." +
            (HideNavigationBar ? "gestural" : "threebutton")]);
}
