/*
 * Hotkey holds a key name with modifier flags, a display title and an allowed-combination check.
 * HotkeyTable starts from Defaults and keeps only overrides in Custom, where a null value means
 * the action has no key. Key checks Custom before falling back to the default. Find scans Defaults
 * in order and compares by record value equality. Set keeps each combination bound to at most one
 * action.
 */
namespace Dravitix;

/// <summary>조합키 하나.</summary>
public sealed record Hotkey(string Key, bool Ctrl = false, bool Shift = false, bool Alt = false)
{
    /// <summary>표시용 — Ctrl+[ 처럼</summary>
    public string Title =>
        (Ctrl ? "Ctrl+" : "") + (Shift ? "Shift+" : "") + (Alt ? "Alt+" : "") + KeyTitle(Key);

    /// <summary>
    /// Oem key names become their printed character, and digit-row names such as "D5" become "5";
    /// any other name, such as "F11" or "K", is shown unchanged.
    /// </summary>
    static string KeyTitle(string key) => key switch
    {
        "OemOpenBrackets" => "[",
        "OemCloseBrackets" => "]",
        "OemPlus" => "=",
        "OemMinus" => "-",
        "OemComma" => ",",
        "OemPeriod" => ".",
        _ when key.Length == 2 && key[0] == 'D' && char.IsDigit(key[1]) => key[1..],
        _ => key,
    };

    /// <summary>Ctrl·Alt·F1~F12 중 하나여야 한다 — Shift만이나 평키는 막는다</summary>
    public bool IsAllowed => Ctrl || Alt || Key.Length >= 2 && Key[0] == 'F' && char.IsDigit(Key[1]);
}

/// <summary>설정 안의 키 매핑표</summary>
public sealed class HotkeyTable
{
    /// <summary>기본값. id · 표시 이름 · 기본 키</summary>
    public static readonly IReadOnlyList<(string Id, string Name, Hotkey Key)> Defaults =
    [
        ("back", L.T("뒤로"), new("OemOpenBrackets", Ctrl: true)),
        ("home", L.T("홈"), new("H", Ctrl: true, Shift: true)),
        ("recents", L.T("최근 앱"), new("O", Ctrl: true, Shift: true)),
        ("rotate", L.T("화면 회전"), new("R", Ctrl: true)),
        ("shake", L.T("흔들기"), new("Y", Ctrl: true, Shift: true)),
        ("volumeUp", L.T("소리 크게"), new("OemPlus", Ctrl: true)),
        ("volumeDown", L.T("소리 작게"), new("OemMinus", Ctrl: true)),
        ("mute", L.T("음소거"), new("M", Ctrl: true, Shift: true)),
        ("screenshot", L.T("스크린샷"), new("S", Ctrl: true)),
        ("record", L.T("화면 녹화"), new("R", Ctrl: true, Shift: true)),
        ("fullscreen", L.T("전체 화면"), new("F11")),
        ("install", L.T("APK 설치"), new("I", Ctrl: true)),
        ("keySettings", L.T("키 설정"), new("K", Ctrl: true)),
        ("showKeys", L.T("게임 중 키 표시"), new("K", Ctrl: true, Shift: true)),
        ("mouseLock", L.T("마우스 잠금"), new("L", Ctrl: true)),
        ("settings", L.T("설정"), new("OemComma", Ctrl: true)),
        ("manager", L.T("멀티 매니저"), new("N", Ctrl: true, Shift: true)),
    ];

    /// <summary>바꾼 것만 남긴다 — id→키 (빈 칸은 null)</summary>
    public Dictionary<string, Hotkey?> Custom { get; private set; } = [];

    /// <summary>저장된 바꾼 키로 만든다 — null이면 모두 기본</summary>
    public HotkeyTable(Dictionary<string, Hotkey?>? custom) => Custom = custom is null ? [] : new(custom);

    /// <summary>지금 키 — 안 바꿨으면 기본</summary>
    public Hotkey? Key(string id) =>
        Custom.TryGetValue(id, out var custom) ? custom : Defaults.FirstOrDefault(d => d.Id == id).Key;

    /// <summary>이 조합키가 속한 동작 — 없으면 null</summary>
    public string? Find(Hotkey pressed) =>
        Defaults.Select(d => d.Id).FirstOrDefault(id => Key(id) == pressed);

    /// <summary>같은 키를 가졌던 다른 동작은 지운다 — 그 칸은 비워진다</summary>
    public void Set(string id, Hotkey hotkey)
    {
        // This runs before the assignment, so Key(other) still sees the old bindings. Any other
        // action holding this combination, even by default, gets a null override; for example,
        // setting back to Ctrl+R blanks rotate.
        foreach (var (other, _, _) in Defaults)
            if (other != id && Key(other) == hotkey) Custom[other] = null;
        Custom[id] = hotkey;
    }

    /// <summary>
    /// Storing null rather than removing the entry makes Key return null instead of the default.
    /// </summary>
    public void Clear(string id) => Custom[id] = null;

    /// <summary>
    /// With no overrides left, every Key lookup returns its default again.
    /// </summary>
    public void Reset() => Custom = [];
}
