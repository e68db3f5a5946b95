using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>The persisted form of the setup workflow (Economy 14.2a). The schema carried here is the
/// WORKFLOW's own counter (setup-state-v1, outside the template vocabulary); the inner snapshot adds none.</summary>
/// <param name="Schema">Always CurrentSchema on write.</param>
/// <param name="Snapshot">The conversation, verbatim.</param>
/// <param name="ResumePhase">A phase restored as "Choice" in order to ask whether it still applies.</param>
/// <param name="EditingHash">Set when an edit session of an existing project is open; conducted from AUTHORED TEXT.</param>
/// <param name="TemplateId">Set once the engine is mid-template; re-rendered from the snapshot's answers.</param>
/// <param name="TemplateAnswers">Every scoped template answer collected so far, in order. A resumed template
/// re-RENDERS (the Agent-8 invariant) but never guesses: re-rendering against GROWN INFRASTRUCTURE re-asks any
/// question whose value is no longer on offer, seeded with this map. Empty when no template pass is open.</param>
/// <param name="PendingText">A value typed but not yet confirmed; shown, never re-parsed.</param>
/// <param name="Counter">Row-name counter. PASSED INTO render as (N-100); never mutated.</param>
/// <param name="ConnectionReturn">SetupService only, not part of the Economy 14.2a state shape. The phase to
/// resume AFTER a CONNECTION inside Jira confirmation returns to the confirmation page rather than completing.</param>
public sealed record SetupSessionState(
    int Schema,
    SetupSnapshot Snapshot,
    SetupPhase? ResumePhase,
    string? EditingHash,
    string? TemplateId,
    ImmutableDictionary<string, ImmutableArray<string>> TemplateAnswers,
    string? PendingText,
    int Counter,
    SetupPhase? ConnectionReturn = null)
{
    /// <summary>The current workflow schema.</summary>
    public const int CurrentSchema = 1;

    /// <summary>The first page, with an empty conversation.</summary>
    public static SetupSessionState Empty { get; } = new(CurrentSchema, SetupSnapshot.Empty, null, null, null, ImmutableDictionary<string, ImmutableArray<string>>.Empty, null, 0);

    /// <summary>Coalesce a backing field that JSON deserialization leaves as null even under a non-nullable declaration.</summary>
    public ImmutableDictionary<string, ImmutableArray<string>> TemplateAnswers
    {
        // The declaration's null-coalescing initializer covers construction, while init covers
        // deserialization and with-expressions; removing either lets a null map reach callers that
        // enumerate it.
        get => field;
        // A null assigned here becomes the empty map, so TemplateAnswers is never null after any
        // construction path.
        init => field = value ?? ImmutableDictionary<string, ImmutableArray<string>>.Empty;
    } = TemplateAnswers ?? ImmutableDictionary<string, ImmutableArray<string>>.Empty;
}
