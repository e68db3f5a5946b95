/*
 * Holds one immutable reading of the onboarding setup settings. Value equality is written out by
 * hand: strings compare ordinally and the declined kinds compare by set contents. As a result, two
 * snapshots built from the same values are equal even though each holds its own HashSet.
 */
namespace Zensavex.Application.Services.Onboarding;

public sealed record OnboardingSetupSnapshot(
    bool Eligible,
    string State,
    string Step,
    string? AgentKind,
    string? TargetKind,
    Guid? TargetId,
    string Task,
    OnboardingAttempt? Attempt,
    bool ChecklistDismissed,
    IReadOnlySet<string> StatusDeclinedKinds)
{
    /// <summary>
    /// Every flag is false, every string is empty or null, and the declined set is empty.
    /// </summary>
    public static OnboardingSetupSnapshot Empty { get; } =
        new(false, "", "", null, null, null, "", null, false,
            new HashSet<string>(StringComparer.Ordinal));

    /// <summary>
    /// Attempt goes through the static object.Equals, which handles null on either side before
    /// calling the attempt's own Equals.
    /// </summary>
    public bool Equals(OnboardingSetupSnapshot? other) =>
        other is not null
        && Eligible == other.Eligible
        && string.Equals(State, other.State, StringComparison.Ordinal)
        && string.Equals(Step, other.Step, StringComparison.Ordinal)
        && string.Equals(AgentKind, other.AgentKind, StringComparison.Ordinal)
        && string.Equals(TargetKind, other.TargetKind, StringComparison.Ordinal)
        && TargetId == other.TargetId
        && string.Equals(Task, other.Task, StringComparison.Ordinal)
        && Equals(Attempt, other.Attempt)
        && ChecklistDismissed == other.ChecklistDismissed
        && StatusDeclinedKinds.SetEquals(other.StatusDeclinedKinds);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Eligible);
        hash.Add(State, StringComparer.Ordinal);
        hash.Add(Step, StringComparer.Ordinal);
        hash.Add(AgentKind, StringComparer.Ordinal);
        hash.Add(TargetKind, StringComparer.Ordinal);
        hash.Add(TargetId);
        hash.Add(Task, StringComparer.Ordinal);
        hash.Add(Attempt);
        hash.Add(ChecklistDismissed);
        // Only the set's count is hashed, not its members. Equal sets always have equal counts, so
        // the hash agrees with Equals whatever order the set enumerates in.
        hash.Add(StatusDeclinedKinds.Count);
        return hash.ToHashCode();
    }
}
