namespace Zensavex.Application.Dto.Automation.Runs;

/// <param name="Id">Stable key per distinct (owner-node, answer); matches doc and UI references.</param>
/// <param name="NodeId">Owner node id; <see cref="Node.InboxNodeId"/> for cross-cutting Now.</param>
/// <param name="Answer">The answer value — a child's id for graph nodes; bare text for Now results.</param>
/// <param name="Count">Suggestion count since last change; starts at 1; never decremented.</param>
/// <param name="SuggestedAt">When the current suggestion was recorded.</param>
/// <param name="DismissedAt">Latest dismissal; presence means a no result hides the record.</param>
/// <param name="AcceptedAt">Latest acceptance; presence means a yes result promotes the answer and removes the record.</param>
/// <param name="RunId">Triggering run; kept for audit and clears on run deletion.</param>
public sealed record HabitRecord(
    string Id,
    string NodeId,
    RunValue Answer,
    int Count,
    DateTimeOffset SuggestedAt,
    DateTimeOffset? DismissedAt = null,
    DateTimeOffset? AcceptedAt = null,
    string? RunId = null)
{
    /// <summary>
    /// Redeclared so the null fallback applies to both the constructor argument and the init
    /// setter.
    /// </summary>
    public RunValue Answer
    {
        get;
        // A null Answer becomes RunValue.Null, including through with-expressions, so Answer never
        // reads back null.
        init => field = value ?? RunValue.Null;
    } = Answer ?? RunValue.Null;
}
