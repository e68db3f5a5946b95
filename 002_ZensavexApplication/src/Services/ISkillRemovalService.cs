namespace Zensavex.Application.Services;

// Coordinated removal: image intent rows (load-order + overrides for the launched
// worktree) and the resolved on-disk trees for every holding surface. Application-only
// callers; the handler owns the orchestration against Harness + SkillImageService.
public interface ISkillRemovalService
{
    // Reads everything assessment needs in one bounded worktree-dir pass and
    // one session query, so the per-target preview stays O(targets); the
    // IntegrationSession rows of this scope are returned for RemoveAsync.
    Task<SkillRemovalImpact> AssessAsync(SkillRemovalPlan plan, string worktreePath, CancellationToken cancellationToken);

    /// <summary>
    /// Run AssessAsync first. It returns the IntegrationSession rows of this scope that removal
    /// works from.
    /// </summary>
    Task<SkillRemovalResult> RemoveAsync(SkillRemovalPlan plan, CancellationToken cancellationToken);
}
