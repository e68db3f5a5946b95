namespace Zensavex.Application.Services;

/// <summary>How sure <see cref="IMainCheckoutResolver"/> is about the main checkout it found.</summary>
public enum MainCheckoutConfidence
{
    None,
    Guessed,
    Certain
}

/// <summary>
/// The main checkout of a repository: its path (null when none was found), the tracked worktree
/// behind it when there is one, and how sure the answer is.
/// </summary>
public sealed record MainCheckoutResolution(string? Path, Guid? WorktreeId, MainCheckoutConfidence Confidence);
