/*
 * Sides of a conflicted file; the values match git's conflict stages 1 (base), 2 (ours) and 3
 * (theirs).
 */
namespace Zensavex.Domain.Enums;

public enum ConflictStage
{
    Base = 1,
    Ours = 2,
    Theirs = 3
}
