using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dravitix;

/// <summary>
/// 진단 내보내기. 기기의 정체를 빼낼 수 있으면 공개 로그가 될 수 없다 —
/// 버그를 보고하는 일이 프라이버시를 잃는 일이어서는 안 된다.
/// </summary>
public static partial class DiagnosticLog {
    public static string Mask(string text, string? home = null, string? user = null) {
        home ??= System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        user ??= System.Environment.UserName;
        // 경로는 이메일·토큰보다 먼저 바꾼다.
        var s = home.Length > 0
            ? text.Replace(home, "~", System.StringComparison.OrdinalIgnoreCase) : text;
        s = Email().Replace(s, "<이메일>");
        // Keeping groups 1 and 2 leaves the key and its separator, so "token=abc" becomes
        // "token=<지움>"; a "Bearer" scheme word after the key goes with the value.
        s = Secret().Replace(s, "$1$2<지움>");
        s = Mac().Replace(s, "<장치주소>");
        s = Ip().Replace(s, "<IP>");
        // Names shorter than three characters are left alone, since replacing every "al" or "jo"
        // would garble ordinary words.
        if (user.Length >= 3)
            s = s.Replace(user, "<사용자>", System.StringComparison.OrdinalIgnoreCase);
        return s;
    }

    /// <summary>진단 표 + 엔진 로그의 마지막 500줄.</summary>
    public static string Save(string diagnostics) {
        var dir = Engine.AppUserFolder;
        Directory.CreateDirectory(dir);
        var log = "";
        // A missing or locked engine log is skipped and the report is written without it.
        try { log = string.Join("\n", File.ReadLines(Engine.LogPath).TakeLast(500)); }
        catch (IOException) { }
        var path = Path.Combine(dir, L.F($"진단 {System.DateTime.Now:yyyy-MM-dd HH.mm.ss}.txt"));
        // Masking runs on the joined text, so the engine log is masked too, not only the
        // diagnostics.
        File.WriteAllText(path, Mask(diagnostics + "\n\n--- engine log ---\n" + log));
        return path;
    }

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();
    [GeneratedRegex(@"(?i)(token|authorization|bearer|password|secret)([=: ]+)(?:bearer\s+)?[^\s""',]+")]
    private static partial Regex Secret();
    [GeneratedRegex(@"\b(?:[0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}\b")]
    private static partial Regex Mac();
    [GeneratedRegex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b")]
    private static partial Regex Ip();
}
