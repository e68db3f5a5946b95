using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// Everything a persisted setup session needs and nothing live.
public sealed record SetupSessionState(
    int Schema,
    SetupSnapshot Snapshot,
    SetupPhase? ResumePhase,
    string? EditingHash,
    string? TemplateId,
    ImmutableDictionary<string, ImmutableArray<string>> TemplateAnswers,
    string? PendingText,
    int Counter,
    SetupPhase? ConnectionReturn = null,
    SetupDecision? LastAnswered = null)
{
    /// The one schema this build reads and writes. Files of schema 1
    /// are still read; anything newer is left untouched on disk, not
    /// cleared and not overwritten.
    public const int CurrentSchema = 2;

    /// <summary>
    /// The starting state stamped with the current schema, an empty snapshot, no template chosen,
    /// no answers, nothing pending and a counter of zero.
    /// </summary>
    public static SetupSessionState Empty { get; } = new(
        CurrentSchema,
        SetupSnapshot.Empty,
        null,
        null,
        null,
        ImmutableDictionary<string, ImmutableArray<string>>.Empty,
        null,
        0);

    public string? TemplateStartId { get; init; }

    /// <summary>
    /// The connection sheet on screen, and the id it was asked under: an answer is honoured only
    /// for that id, so a sheet from before StartOver or a newer question is dropped.
    /// </summary>
    public SetupQuestion? ConnectionQuestion { get; init; }

    public string? ConnectionAskedId { get; init; }

    /// <summary>The engines the current draft's check was sent to; empty until one was.</summary>
    public ImmutableArray<string> CheckSentTo { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>The model's last raw answer, kept even when it could not be read.</summary>
    public string? LastRaw { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a file with no hints reads as empty rather than as a default
    /// array.
    /// </summary>
    public ImmutableArray<SetupTemplateHint> TemplateHints { get; init; }
        = ImmutableArray<SetupTemplateHint>.Empty;

    /// Never null: a missing value reads as empty.
    public ImmutableDictionary<string, ImmutableArray<string>> TemplateAnswers
    {
        // Applied on init as well as in the constructor, so a with-expression or the deserializer
        // setting null still ends up empty.
        get; init => field = value ?? ImmutableDictionary<string, ImmutableArray<string>>.Empty;
    } = TemplateAnswers ?? ImmutableDictionary<string, ImmutableArray<string>>.Empty;
}
