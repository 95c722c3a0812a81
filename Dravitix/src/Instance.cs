namespace Dravitix;

/// <summary>이 실행이 몇 번째 에뮬인가 — 기본 "dravitix"</summary>
public static class Instance
{
    /// <summary>
    /// This id gets no file suffix and keeps the plain window title.
    /// </summary>
    public const string DefaultId = "dravitix";

    /// <summary>--manager로 띄운 실행</summary>
    public static bool IsManager { get; private set; }

    /// <summary>지금 실행의 id</summary>
    public static string CurrentId { get; private set; } = DefaultId;

    /// <summary>실행 인자로 id와 매니저 여부를 정한다</summary>
    public static void Configure(string[] args)
    {
        // A missing or invalid --instance value falls back to the default rather than failing.
        CurrentId = ParseId(args) ?? DefaultId;
        // Independent of --instance, so a manager run can also carry an id.
        IsManager = args.Contains("--manager");
    }

    /// <summary>--instance 값 — 없거나 틀리면 null</summary>
    public static string? ParseId(string[] args)
    {
        // Only the first --instance is used; a trailing flag with no value yields null.
        int i = Array.IndexOf(args, "--instance");
        return i >= 0 && i + 1 < args.Length && IsValidId(args[i + 1]) ? args[i + 1] : null;
    }

    /// <summary>AVD 이름에도 들어가므로 파일 경로로 안전한 글자만 — '-'로 시작하면 옵션으로 오해된다</summary>
    public static bool IsValidId(string id) =>
        id.Length is > 0 and <= 40 && id[0] is not '-' &&
        id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>창 제목 — 숨기면 두 실행의 창이 구별되지 않는다</summary>
    public static string Title(string name, string id) =>
        id == DefaultId ? "Aircade" : $"Aircade — {name}";

    /// <summary>파일 이름에 붙임 — 기본은 비워서 기존 파일 이름이 그대로다</summary>
    public static string FileSuffix(string id) => id == DefaultId ? "" : $"-{id}";

    /// <summary>파일 열기 인자에서 -- 옵션과 --instance의 값을 뺀다</summary>
    public static string[] FileArguments(string[] args)
    {
        // The value after --instance is dropped even when it is invalid, so it is never opened as
        // a file.
        int i = Array.IndexOf(args, "--instance");
        // Arguments with a single leading dash are kept.
        return args.Where((arg, n) => !arg.StartsWith("--") && (i < 0 || n != i + 1)).ToArray();
    }
}
