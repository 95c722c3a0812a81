namespace Dravitix;

/// <summary>컨트롤러 하나의 상태를 게임패드 단추·스틱으로 풀어낸 것 — 키 설정이 같은 칸에 묶을 수 있다</summary>
public static class GamepadMap
{
    /// <summary>스틱을 버튼으로 칠 때 기준</summary>
    const int StickPress = 0x4000;

    /// <summary>카메라 스틱의 데드존</summary>
    const double DeadZone = 0.15;

    /// <summary>스틱을 끝까지 밀었을 때 초당 회전</summary>
    public const double LookSpeed = 14;

    /// <summary>키 설정이 부르는 칸 이름별 눌림 상태 — 트리거와 왼쪽 스틱도 단추로 본다</summary>
    public static Dictionary<string, bool> Buttons(
        ushort buttons, byte leftTrigger, byte rightTrigger, short lx, short ly) => new()
    {
        ["PadA"] = (buttons & 0x1000) != 0,
        ["PadB"] = (buttons & 0x2000) != 0,
        ["PadX"] = (buttons & 0x4000) != 0,
        ["PadY"] = (buttons & 0x8000) != 0,
        ["PadL1"] = (buttons & 0x0100) != 0,
        ["PadR1"] = (buttons & 0x0200) != 0,
        ["PadL2"] = leftTrigger > 128,
        ["PadR2"] = rightTrigger > 128,
        ["PadUp"] = (buttons & 0x0001) != 0 || ly > StickPress,
        ["PadDown"] = (buttons & 0x0002) != 0 || ly < -StickPress,
        ["PadLeft"] = (buttons & 0x0004) != 0 || lx < -StickPress,
        ["PadRight"] = (buttons & 0x0008) != 0 || lx > StickPress,
    };

    /// <summary>카메라 스틱 → 초당 회전.
    ///  데드존 안이면 null.</summary>
    public static (double DX, double DY)? Look(short rx, short ry)
    {
        // Dividing by 32767 puts values in about -1..1; -32768 gives slightly below -1.
        double dx = rx / 32767.0, dy = ry / 32767.0;
        // Only when both axes are inside the dead zone does the method return null; one axis past
        // it moves both. Example: rx 8000 gives 0.244, above 0.15.
        if (Math.Abs(dx) <= DeadZone && Math.Abs(dy) <= DeadZone) return null;
        // Y is negated because stick up is positive. Full up (ry 32767) gives DY -14.
        return (dx * LookSpeed, -dy * LookSpeed);
    }
}
