using System.Text.Json;

namespace Dravitix;

/// <summary>UI text lookup. The Korean source text is the lookup key.</summary>
public static class L
{
    /// <summary>
    /// Order is the display order; Resolve returns the first entry whose code equals the language
    /// part.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Supported =
    [
        ("en", "English"), ("ko", "한국어"), ("ja", "日本語"),
        ("zh-Hans", "简体中文"), ("zh-Hant", "繁體中文"),
        ("es", "Español"), ("fr", "Français"), ("de", "Deutsch"),
        ("pt", "Português"), ("it", "Italiano")
    ];

    private static readonly Dictionary<string, Dictionary<string, string>> Tables = [];
    private static readonly object Gate = new();
    /// <summary>
    /// Not locked; a concurrent first read may resolve twice, with the same result.
    /// </summary>
    private static string? _current;

    /// <summary>Resolved from the OS language on first use, unless Init has set it.</summary>
    public static string Current => _current ??= Resolve([System.Globalization.CultureInfo.CurrentUICulture.Name]);

    /// <summary>Applies a saved choice; empty means follow the OS. Call before the UI is created.</summary>
    public static void Init(string? choice)
        => _current = Resolve(string.IsNullOrEmpty(choice)
            ? [System.Globalization.CultureInfo.CurrentUICulture.Name]
            : [choice]);

    /// <summary>Picks the first supported UI language from the caller's ordered preferences.</summary>
    public static string Resolve(IEnumerable<string> preferred)
    {
        foreach (var raw in preferred)
        {
            var c = raw.ToLowerInvariant();
            // Chinese is split by script: Traditional for hant and the TW, HK and MO regions,
            // Simplified otherwise, e.g. zh-HK gives zh-Hant.
            if (c.StartsWith("zh"))
                return new[] { "hant", "-tw", "-hk", "-mo" }.Any(c.Contains) ? "zh-Hant" : "zh-Hans";
            // Only the part before - or _ is compared, e.g. pt_BR gives pt, so a region never has
            // to be listed.
            var i = c.IndexOfAny(['-', '_']);
            var lang = i < 0 ? c : c[..i];
            // The prefix is lowercased, so zh-Hans and zh-Hant can never match here, which is why
            // Chinese is handled above.
            foreach (var (code, _) in Supported) if (code == lang) return code;
        }
        // English is used when no preference matches or the list is empty.
        return "en";
    }

    /// <summary>Folder with the bundled language files; null if none is found.</summary>
    public static string? Directory { get; set; } = FindDirectory();

    private static string? FindDirectory()
    {
        // A folder beside the binary wins; otherwise parents are searched for shared/i18n, e.g.
        // when running from a build output inside the source tree.
        var near = Path.Combine(AppContext.BaseDirectory, "i18n");
        if (System.IO.Directory.Exists(near)) return near;
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var dir = Path.Combine(d.FullName, "shared", "i18n");
            if (System.IO.Directory.Exists(dir)) return dir;
        }
        return null;
    }

    /// <summary>The bundled JSON object for one language, parsed once on first use and cached
    /// under a lock, since lookups may come from several threads. The file is not re-read afterwards.</summary>
    public static IReadOnlyDictionary<string, string> Table(string code)
    {
        lock (Gate)
        {
            if (Tables.TryGetValue(code, out var cached)) return cached;
            var table = new Dictionary<string, string>();
            var file = Directory is null ? null : Path.Combine(Directory, code + ".json");
            // Korean never loads a file because its keys are the text itself.
            if (code != "ko" && file != null && File.Exists(file))
            {
                try
                { table = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? table; }
                catch (JsonException) { }   // an unreadable language file shouldn't break string lookups
            }
            // A missing or unreadable file caches an empty table too, so it is not retried on
            // every lookup.
            Tables[code] = table;
            return table;
        }
    }

    /// <summary>Korean returns the source text as is. Other languages try their own table,
    /// then English, then fall back to the text itself.</summary>
    public static string Lookup(string key, string? language = null)
    {
        language ??= Current;
        if (language == "ko") return key;
        return Table(language).TryGetValue(key, out var value) ? value
            : Table("en").TryGetValue(key, out var en) ? en : key;
    }

    /// <summary>Translates a source text into the current language.</summary>
    public static string T(string text) => Lookup(text);

    /// <summary>Keeps format placeholders while letting the current culture format values.</summary>
    public static string F(System.FormattableString text)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, Lookup(text.Format), text.GetArguments());

    /// <summary>True when the current language, or English as its fallback, has a translation for this text.</summary>
    public static bool Has(string key)
        => Current != "ko" && (Table(Current).ContainsKey(key) || Table("en").ContainsKey(key));
}
