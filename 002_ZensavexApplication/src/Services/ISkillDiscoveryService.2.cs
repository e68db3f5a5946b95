namespace Zensavex.Application.Services;

/// <summary>
/// Discovers every reachable skill on demand.
///
/// Returns a <see cref="SkillScanResult"/> carrying both the skills and the roots that
/// could not be read.
/// </summary>
public interface ISkillDiscoveryService
{
    /// <summary>
    /// repositories may be null. Claude profiles are optional and default to null. Roots that can't
    /// be read are reported in the result rather than thrown.
    /// </summary>
    Task<SkillScanResult> DiscoverAsync(IReadOnlyList<SkillRepoRef>? repositories,
        IReadOnlyList<SkillProfileRef>? claudeProfiles = null,
        CancellationToken cancellationToken = default);
}
