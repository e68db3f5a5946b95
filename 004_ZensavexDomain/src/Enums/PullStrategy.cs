namespace Zensavex.Domain.Enums;

public enum PullStrategy
{
    /// <summary>Fall back to the server-side branch.&lt;name&gt;.rebase / pull.rebase preference.</summary>
    Default = 0,
    /// <summary>
    /// Default is zero and defers to the repository's own preference.
    /// </summary>
    Rebase = 1,
    Merge = 2,
    FastForwardOnly = 3
}
