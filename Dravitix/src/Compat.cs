/*
 * Compatibility rules are loaded from a bundled JSON file and a downloaded cache file, keeping
 * whichever has the higher Version. Each rule's When conditions are checked against a
 * CompatContext, and Advice walks the matching rules in file order to build a settings
 * recommendation. RefreshAsync writes a newer remote rule set to the same cache path that Load
 * reads by default, so a download only takes effect on the next Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dravitix;

public sealed record CompatRule {
    public string Id { get; init; } = "";
    public CompatWhen When { get; init; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("do")]
    public CompatAction Do { get; init; } = new();
}

/// <summary>규칙 묶음. 구버전이어도 안전하다 — 모르는 필드는 건너뛴다.</summary>
public sealed record CompatRuleSet {
    /// <summary>
    /// Load and RefreshAsync compare this number to choose a rule set; it is 0 when the JSON omits
    /// it.
    /// </summary>
    public int Version { get; init; }
    public List<CompatRule> Rules { get; init; } = new();
}

public sealed record CompatContext(string Package, string Graphics,
    string AppVersion, int MemoryMB, int Cores, string Gpu, string Os = "windows");

/// <summary>Settings is null for a rule that only gives a message.</summary>
public sealed record CompatAdvice(string RuleId, string Message, EngineSettings? Settings);

/// <summary>호환성 규칙.</summary>
public static class CompatRules {
    /// <summary>
    /// With case-insensitive names, JSON keys such as "minAppVersion" still bind to MinAppVersion.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() {
        PropertyNameCaseInsensitive = true };

    public static readonly Uri? ServerUrl = null;   // 비워 두면 원격은 꺼진다 — 기본은 열지 않는다.

    /// <summary>서버에서 받아 둔 최신 규칙이 있으면 그것을, 없으면 배포판에 든 것을 쓴다.</summary>
    public static CompatRuleSet Load(string? bundled = null, string? cache = null) {
        var fromApp = ReadSet(bundled ?? Path.Combine(AppContext.BaseDirectory, "compat", "rules.json"));
        var fromCache = ReadSet(cache ?? Path.Combine(Engine.DataDir, "compat-rules.json"));
        // On equal versions the bundled set wins; for example, cache 3 and bundle 3 gives the
        // bundle.
        if (fromApp is not null && fromCache is not null)
            return fromCache.Version > fromApp.Version ? fromCache : fromApp;
        // If only one file could be read, that one is used; if neither could be, an empty set
        // makes Advice return null.
        return fromCache ?? fromApp ?? new CompatRuleSet();
    }

    internal static CompatRuleSet? ReadSet(string path) {
        try { return File.Exists(path) ? Parse(File.ReadAllText(path)) : null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// A JSON body that is just null also deserializes to null here.
    /// </summary>
    public static CompatRuleSet? Parse(string json) {
        try { return JsonSerializer.Deserialize<CompatRuleSet>(json, Json); }
        catch (JsonException) { return null; }   // 못 읽으면 조용히 기본 규칙만 쓴다 — 앱이 실패하지 않는다.
    }

    /// <summary>
    /// Every mode other than Software is named "automatic".
    /// </summary>
    public static string GraphicsName(GraphicsMode mode) => mode switch {
        GraphicsMode.Software => "software", _ => "automatic" };

    /// <summary>
    /// An unrecognised name gives null, so Advice keeps the current graphics mode.
    /// </summary>
    private static GraphicsMode? ParseGraphics(string name) => name switch {
        "software" => GraphicsMode.Software, "automatic" => GraphicsMode.Automatic, _ => null };

    /// <summary>
    /// 규칙이 현재 환경과 맞는가. 조건은 AND — 비워 둔 것은 어떤 값이든 맞는다.
    /// </summary>
    public static bool Matches(CompatWhen when, CompatContext context) {
        if (when.Package is not null && when.Package != context.Package) return false;
        if (when.Os is not null && when.Os != context.Os) return false;
        if (when.Graphics is not null && when.Graphics != context.Graphics) return false;
        // The version bounds are inclusive; for example, app 10.0.2 against minimum 10.0.10
        // compares as -1, so the rule does not match.
        if (when.MinAppVersion is not null && CompareVersions(context.AppVersion, when.MinAppVersion) < 0) return false;
        if (when.MaxAppVersion is not null && CompareVersions(context.AppVersion, when.MaxAppVersion) > 0) return false;
        if (when.MinMemoryMB is { } min && context.MemoryMB < min) return false;
        if (when.MaxMemoryMB is { } max && context.MemoryMB > max) return false;
        if (when.MinCores is { } minCores && context.Cores < minCores) return false;
        if (when.MaxCores is { } maxCores && context.Cores > maxCores) return false;
        // This is a case-insensitive substring test, so "intel" matches a GPU named "Intel(R)
        // UHD".
        if (when.GpuContains is not null
            && !context.Gpu.Contains(when.GpuContains, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>"10.0.2.835" 같은 점 구분 버전을 비교한다. 문자열 비교는 10.10 &lt; 10.9 로 틀린다.</summary>
    public static int CompareVersions(string a, string b) {
        // Parts that are not numbers count as 0, so "1.2-beta" parses as [1, 0].
        static int[] Parts(string v) => v.Split('.')
            .Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var x = Parts(a);
        var y = Parts(b);
        // Missing trailing parts count as 0, so "10.0" and "10.0.0" compare equal.
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++) {
            var left = i < x.Length ? x[i] : 0;
            var right = i < y.Length ? y[i] : 0;
            if (left != right) return left < right ? -1 : 1;
        }
        return 0;
    }

    /// <summary>
    /// 지금 환경에 맞는 첫 규칙 중 무언가를 바꾸는 것의 권고. 메시지만 있는 규칙은 설정 없이 권한다.
    /// 맞는 규칙이 없으면 null.
    /// </summary>
    public static CompatAdvice? Advice(CompatRuleSet set, CompatContext context, EngineSettings settings, HostLimits host) {
        foreach (var rule in set.Rules.Where(r => Matches(r.When, context))) {
            var d = rule.Do;
            // A rule that changes no setting either returns its message without settings or, with
            // no message, is skipped.
            if (d is { Graphics: null, MemoryMB: null, Cores: null, Width: null, Height: null, Dpi: null }) {
                if (d.Message is not null) return new CompatAdvice(rule.Id, d.Message, null);
                continue;
            }
            var now = settings.Device;
            // Fields the rule leaves out keep their current values, and the device is passed
            // through Validated(host), which can change the requested values.
            var next = settings with {
                Graphics = (d.Graphics is null ? null : ParseGraphics(d.Graphics)) ?? settings.Graphics,
                Device = (now with {
                    MemoryMB = d.MemoryMB ?? now.MemoryMB, Cores = d.Cores ?? now.Cores,
                    Width = d.Width ?? now.Width, Height = d.Height ?? now.Height, Dpi = d.Dpi ?? now.Dpi,
                }).Validated(host),
            };
            // If the result equals the current settings, for example because they are already
            // applied, this rule is skipped and the next matching rule is tried.
            if (next == settings) continue;
            // The change list is only used to write a summary when the rule gives no message of
            // its own.
            var changes = new List<string>();
            if (next.Graphics != settings.Graphics) changes.Add(L.F($"그래픽 {GraphicsName(next.Graphics)}"));
            if (next.Device.MemoryMB != now.MemoryMB) changes.Add(L.F($"메모리 {next.Device.MemoryMB} MB"));
            if (next.Device.Cores != now.Cores) changes.Add(L.F($"코어 {next.Device.Cores}개"));
            if (next.Device.Resolution != now.Resolution) changes.Add(next.Device.Resolution.Title);
            if (next.Device.Dpi != now.Dpi) changes.Add(L.F($"DPI {next.Device.Dpi}"));
            // The rule's own message takes precedence over the generated summary.
            return new CompatAdvice(rule.Id, d.Message ?? L.F($"이 게임에는 이 설정을 권합니다: {string.Join(", ", changes)}"), next);
        }
        return null;
    }

    /// <summary>
    /// 원격 규칙이 있으면 받아 둔다. 잠시 떨어져 있다면 배포판 규칙만으로 충분하다 —
    /// 그래서 얻지 못해도 호출한 쪽은 기다릴 필요가 없다.
    /// </summary>
    public static async Task RefreshAsync(int current) {
        if (ServerUrl is null) return;
        try {
            using var http = new HttpClient();
            var body = await http.GetStringAsync(ServerUrl);
            var set = Parse(body);
            // The body is saved only if it parses and its Version is above the current one passed
            // in by the caller.
            if (set is not null && set.Version > current)
                File.WriteAllText(Path.Combine(Engine.DataDir, "compat-rules.json"), body);
        } catch (HttpRequestException) { }
        catch (IOException) { }
    }
}
