namespace Zensavex.Application.Services;

/// <summary>
/// Scans the given repositories, plus Claude profiles when supplied. Provenance marks must be
/// filled on each SkillRepoRef before the call.
/// </summary>
public interface ISkillDiscoveryService
{
    // Per-repository provenance marks ride on SkillRepoRef.ProvenanceMark
    // (resolved by the caller from RepoGitIdentityService at scan time).
    Task<SkillScanResult> DiscoverAsync(IReadOnlyList<SkillRepoRef> repositories,
        IReadOnlyList<SkillProfileRef>? claudeProfiles = null,
        CancellationToken cancellationToken = default);
}
