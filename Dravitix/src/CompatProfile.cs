namespace Dravitix;

/// <summary>
/// The conditions a compatibility rule matches on.
/// </summary>
public sealed record CompatWhen
{
    /// <summary>
    /// A null field places no condition on that property.
    /// </summary>
    public string? Package { get; init; }

    public string? Os { get; init; }

    public string? Graphics { get; init; }

    public string? MinAppVersion { get; init; }

    public string? MaxAppVersion { get; init; }

    /// <summary>
    /// Min and max bounds are separate, so either end may stay open.
    /// </summary>
    public int? MinMemoryMB { get; init; }

    public int? MaxMemoryMB { get; init; }

    public int? MinCores { get; init; }

    public int? MaxCores { get; init; }

    public string? GpuContains { get; init; }
}

/// <summary>
/// What a compatibility rule changes when it applies.
/// </summary>
public sealed record CompatAction
{
    /// <summary>
    /// A null field leaves that setting unchanged when the rule applies.
    /// </summary>
    public string? Graphics { get; init; }

    public int? MemoryMB { get; init; }

    public int? Cores { get; init; }

    public int? Width { get; init; }

    public int? Height { get; init; }

    public int? Dpi { get; init; }

    public string? Message { get; init; }
}
