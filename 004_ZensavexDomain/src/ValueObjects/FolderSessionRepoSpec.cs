/*
 * Immutable record bundling the paths, branches, baseline commit and identifiers describing one
 * repository in a folder session.
 */
using System;

namespace Zensavex.Domain.ValueObjects;

public sealed record FolderSessionRepoSpec(
    string SourceRelativePath,
    string SourceRepositoryPath,
    string CommonGitDir,
    string SessionWorktreePath,
    string SourceBranch,
    Sha BaselineCommit,
    string SessionBranch,
    Guid RepositoryId,
    Guid? SourceCheckoutWorktreeId);
