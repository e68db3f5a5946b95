namespace Zensavex.Domain.Enums;

/// <summary>Git's three merge modes. Not <see cref="PullStrategy"/>: this acts on a ref the user already named, where there is nothing to fetch and so nothing to put in front of a merge.</summary>
public enum MergeMode
{
    /// <summary>
    /// Default adds no flag and leaves git's configured merge behaviour in effect.
    /// </summary>
    Default = 0,

    /// <summary>The method's own form of the spine's ff-only (<c>--ff-only</c>).</summary>
    FastForwardOnly = 1,

    /// <summary>Always a merge commit (<c>--no-ff</c>).</summary>
    NoFastForward = 2,

    /// <summary>Replay the delta onto the current branch instead of recording the other branch as a parent (<c>--squash</c>).</summary>
    Squash = 3,
}
