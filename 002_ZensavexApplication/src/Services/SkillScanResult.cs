namespace Zensavex.Application.Services;

using System.Collections.Generic;

/// <summary>
/// The shared project-skill scanner's result: every discovered skill, plus the harness kinds
/// that actually had a project home under the scanned root (distinguishes "skill absent" from
/// "harness never initialised").
/// </summary>
public sealed record SkillScanResult(
    IReadOnlyList<DiscoveredSkill> Skills,
    IReadOnlySet<string> HarnessesWithHomes)
{
    /// <summary>
    /// Shared instance with no skills and no harness homes, so every harness reads as never
    /// initialised rather than as empty.
    /// </summary>
    public static SkillScanResult Empty { get; } = new([], new HashSet<string>());
}
