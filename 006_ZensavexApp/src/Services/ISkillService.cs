using Avalonia.Media;

namespace Zensavex.App.Services;

/// <summary>
/// What removing a skill will take with it.
/// </summary>
public record SkillDeletePrompt(
    string Name,
    string EntryPath,
    bool IsLink,
    bool IsBrokenLink,
    string? LinkTarget,
    bool IsLegacyCommand,
    IReadOnlyList<string> OtherEntryPaths,
    IReadOnlyList<string> SeenBy,
    IReadOnlyList<string> AffectedProfiles,
    bool InWorkspace,
    Geometry? HarnessIcon = null);

/// <summary>
/// What removing a link leaves for the user.
/// </summary>
public record SkillDeleteImpact(int? TrackedFiles, bool CheckFailed)
{
    /// <summary>
    /// Both unknown cases leave TrackedFiles null; only CheckFailed tells a check that never ran
    /// apart from one that ran and failed.
    /// </summary>
    public static SkillDeleteImpact NotChecked { get; } = new(null, false);
    /// <summary>
    /// Shared instance for a failed check, so the prompt can report the count as unknown rather
    /// than zero.
    /// </summary>
    public static SkillDeleteImpact Failed { get; } = new(null, true);
}
