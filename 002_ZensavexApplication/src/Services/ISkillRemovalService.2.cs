namespace Zensavex.Application.Services;

/// <summary>
/// Removes a Zensavex-managed skill.
/// </summary>
public interface ISkillRemovalService
{
    /// <summary>
    /// Assesses what a removal would affect, so the confirmation dialog can show it
    /// before the user commits.
    /// </summary>
    Task<SkillRemovalImpact> AssessAsync(SkillRemovalPlan plan, string worktreePath,
        CancellationToken cancellationToken);

    /// <summary>
    /// Removes the skill described by <paramref name="plan"/>.
    /// </summary>
    Task<SkillRemovalResult> RemoveAsync(SkillRemovalPlan plan, CancellationToken cancellationToken);
}
