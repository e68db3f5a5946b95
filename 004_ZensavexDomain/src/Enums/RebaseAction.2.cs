namespace Zensavex.Domain.Enums;

/// <summary>The six actions a rebase plan line can carry. Distinct from the rows in <c>AppDb/Constants/RebaseAction.cs</c>, which are clone-relationship values that reused this name in an unrelated table.</summary>
public enum RebaseAction
{
    /// <summary>
    /// Values start at 1, so a zero action is never a valid plan line.
    /// </summary>
    Pick = 1,
    Reword = 2,
    Squash = 3,
    Fixup = 4,
    Drop = 5,
    Edit = 6,
}
