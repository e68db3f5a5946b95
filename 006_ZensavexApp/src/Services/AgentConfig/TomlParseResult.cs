namespace Zensavex.App.Services.AgentConfig;

/// <summary>
/// A single structural parse problem, surfaced rather than thrown — a malformed <c>beads.toml</c> is expected,
/// user-driven input, not an exceptional state, so it is reported as a value.
/// </summary>
internal sealed record TomlError(int Line, TomlErrorKind Kind);

/// <summary>
/// Everything a parse produces for one document. <c>Succeeded</c> is true exactly when a <c>Root</c>
/// table is present.
/// </summary>
internal sealed record TomlParseResult(TomlTable? Root, TomlError? Error)
{
    /// <summary>
    /// A result with both Root and Error set still counts as succeeded, because only Root is
    /// checked.
    /// </summary>
    public bool Succeeded => Root is not null;
}
