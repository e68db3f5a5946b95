namespace Zensavex.Domain.Enums;

public enum PullStrategy
{
    /// <summary>Leave git as the repo/global config has it.</summary>
    Default = 0,

    /// <summary>
    /// Rebase and Merge override the git config that Default leaves in place.
    /// </summary>
    Rebase = 1,
    Merge = 2,

    /// <summary>The spine's own option: reject when not a fast-forward.</summary>
    FastForwardOnly = 3,
}
