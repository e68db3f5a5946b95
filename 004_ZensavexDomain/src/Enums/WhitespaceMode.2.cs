namespace Zensavex.Domain.Enums;

public enum WhitespaceMode
{
    /// <summary>
    /// None is zero: whitespace counts in the diff.
    /// </summary>
    None = 0,

    /// <summary><c>-w</c> stock and JGit; <c>--ignore-all-space</c> delta.</summary>
    IgnoreAllSpace = 1,

    /// <summary><c>-b</c> stock; <c>--ignore-space-change</c> delta.</summary>
    IgnoreSpaceChange = 2,
}
