using System.Collections.Generic;

namespace Zensavex.Domain.Dto;

/// <summary>
/// Result of probing a path (and its parents) for a Git repository.
/// </summary>
public record RepositoryProbe(
    string CanonicalPath,
    string GitDir,
    string CommonGitDir,
    bool IsBare,
    bool IsLinkedWorktree,
    string DefaultBranch,
    IReadOnlyList<GitRemote> Remotes);
