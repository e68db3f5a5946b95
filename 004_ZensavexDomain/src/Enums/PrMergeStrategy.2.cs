/*
 * Pull request merge strategies; Merge is zero, so it is the default value.
 */
namespace Zensavex.Domain.Enums;

public enum PrMergeStrategy
{
    Merge = 0,
    Squash = 1,
    Rebase = 2,
}
