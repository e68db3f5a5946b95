namespace Zensavex.Domain.Enums;

// Member names match git's rebase todo command names
// (https://git-scm.com/docs/git-rebase#_commands).
public enum RebaseAction
{
    /// <summary>
    /// The values start at 1, so zero names no action.
    /// </summary>
    Pick = 1,
    Reword = 2,
    Squash = 3,
    Fixup = 4,
    Drop = 5,
    Edit = 6
}
