namespace Zensavex.Application.Services;

/// <summary>
/// What removing one discovered skill entry would do — or why it cannot run at all (a two-phase
/// removal). <see cref="Removed"/> runs the single locked rewrite that deletes ONLY this
/// entry from this file (every sibling entry, pin and header byte preserved);
/// <see cref="RemovedWithOthers"/> reaches that same rewrite only through the second, scope-level
/// confirmation that names which other skills the file also registers; <see cref="Blocked"/> runs
/// nothing.
/// </summary>
public sealed record SkillRemovalPlan(DiscoveredSkill Skill, SkillEntry Target, SkillRemovalAction Action,
    IReadOnlyList<SkillEntry> OtherEntries);
