namespace Zensavex.Application.Services.Automation;

/// <summary>One path out of a stage: its work reported <paramref name="Slot"/>, and the stage that
/// follows.</summary>
/// <remarks>
/// Several outcomes may share a destination while their <paramref name="Slot"/> differ. They are kept apart
/// rather than merged so each entry's <paramref name="CaseValue"/> and <paramref name="Label"/> stay attached
/// to its own slot; displays that want the union fold the list themselves.
/// </remarks>
/// <param name="Slot">An output slot: <c>success</c>, <c>failure</c>, <c>approved</c>, one of the branches'
/// names, or a port a step declared.</param>
/// <param name="Label">The word set after the arrow, without the colon; null when there is none.</param>
/// <param name="CaseValue">The value a branch compares against; null when there is none.</param>
/// <param name="ToNodeId">The node id the outgoing edge lands on.</param>
/// <param name="ToName">The destination node's declared name; the id when it has none.</param>
/// <param name="IsBack">True when control returns to a step an earlier pass already evaluated.</param>
/// <param name="IsEnd">True when the destination ends the run.</param>
public sealed record WorkflowStageOutcome(
    string Slot,
    string? Label,
    string? CaseValue,
    string ToNodeId,
    string ToName,
    bool IsBack,
    bool IsEnd)
{
    /// <summary>
    /// True when <paramref name="exit"/> is one of this outcome's names — its <see cref="Slot"/>, its
    /// <see cref="Label"/>, or its <see cref="CaseValue"/>.
    /// </summary>
    /// <remarks>
    /// Matching is ordinal-case-insensitive and ignores surrounding whitespace. Null, empty or blank names
    /// nothing.
    /// </remarks>
    public bool IsNamedBy(string? exit)
    {
        // A blank exit returns false before trimming, so it can never match an outcome whose Label
        // or CaseValue is itself blank.
        if (string.IsNullOrWhiteSpace(exit))
        {
            return false;
        }

        string wanted = exit.Trim();
        // CaseValue is checked only when present; Label goes to the helper, which treats null as
        // no match.
        return Equal(wanted, Slot) || Equal(wanted, Label) || CaseValue is { } value && Equal(wanted, value);

        // Both sides are trimmed and compared ignoring case, so " Approved " names an outcome
        // whose slot is "approved".
        static bool Equal(string a, string? b) =>
            b is not null && string.Equals(a, b.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
