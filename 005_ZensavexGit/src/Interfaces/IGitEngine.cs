using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// The whole git engine in one seam: every per-area git interface at once, for the callers that
/// have not moved to the narrower views yet. <c>CliGitEngine</c> implements it by running the
/// <c>git</c> program.
/// </summary>
public interface IGitEngine : IGitRepositoryProbe, IGitWorkingCopy, IGitDiffs, IGitBranches, IGitWorktrees,
    IGitRemotes, IGitIntegration, IGitConflicts, IGitHistory, IGitStash, IGitTags, IGitConfig,
    IGitSubmodules, IGitLfs, IGitBisect, IGitSnapshot
{
}
