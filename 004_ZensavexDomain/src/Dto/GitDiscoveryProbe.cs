/*
 * Records the outcome of probing a path's place in a git repository, including one derived root
 * check.
 */
namespace Zensavex.Domain.Dto;

public sealed record GitDiscoveryProbe(
    bool IsInsideGitDir,
    bool IsBareRepository,
    bool IsInsideWorkTree,
    string WorkTreePrefix,
    string GitDir,
    string CommonGitDir,
    bool IsLinkedWorktree,
    bool IsSubmoduleGitDir)
{
    /// <summary>
    /// True only inside a non-bare work tree whose prefix is empty.
    /// </summary>
    public bool IsWorkTreeRoot => IsInsideWorkTree && !IsBareRepository && WorkTreePrefix.Length == 0;
}
