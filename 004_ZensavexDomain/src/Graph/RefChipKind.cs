/*
 * Kinds of ref chip in the Graph namespace; Head is zero and so the default.
 */
namespace Zensavex.Domain.Graph;

public enum RefChipKind
{
    Head = 0,
    LocalBranch = 1,
    RemoteBranch = 2,
    Tag = 3
}
