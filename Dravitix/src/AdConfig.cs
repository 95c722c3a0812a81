namespace Dravitix;

public sealed record AdSet {
    public int Version { get; init; }
    /// <summary>
    /// This has no default and may be null.
    /// </summary>
    public AdRules Rules { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two sets with the same ads are unequal
    /// unless they share one list instance.
    /// </summary>
    public List<Ad> Ads { get; init; } = [];
}

/// <summary>
/// Every rule is nullable, so an unset value stays distinct from zero.
/// </summary>
public sealed record AdRules {
    /// <summary>Смена креатива в сплэше, секунд.</summary>
    public double? SplashRotateSeconds { get; init; }
    /// <summary>Первое появление промо, секунд.</summary>
    public double? PromoFirstSeconds { get; init; }
    /// <summary>Период повторного появления промо, секунд.</summary>
    public double? PromoEverySeconds { get; init; }
    /// <summary>Сколько держать показ промо, секунд.</summary>
    public double? PromoShowSeconds { get; init; }
    /// <summary>Лимит показов промо в сутки.</summary>
    public int? PromoMaxPerDay { get; init; }
}

/// <summary>
/// One ad. Every field but Slot is optional, so a feed can leave out what a surface doesn't show.
/// </summary>
public sealed record Ad {
    /// <summary>The surface it is for: "splash", "promo", "manager" or "preinstall".</summary>
    public string Slot { get; init; } = "";
    /// <summary>The platforms it runs on; null for every platform.</summary>
    public List<string>? Platforms { get; init; }
    public string Title { get; init; } = "";
    public string? Body { get; init; }
    public string? Cta { get; init; }
    public string? Icon { get; init; }
    public string? Image { get; init; }
    public string? Color { get; init; }
    public string? Url { get; init; }
    /// <summary>The Android package of a recommended game, and the address of its APK.</summary>
    public string? Package { get; init; }
    public string? Apk { get; init; }
}
