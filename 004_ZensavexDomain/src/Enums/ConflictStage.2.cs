namespace Zensavex.Domain.Enums;

/// <summary>Numbering matches Git's own stage values in the index.</summary>
public enum ConflictStage
{
    /// <summary>
    /// Stage 0 is absent on purpose: in the git index it means the entry is not in conflict.
    /// </summary>
    Base = 1,
    Ours = 2,
    Theirs = 3,
}
