using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// A question a workflow asked the user (<c>ask</c> node / reviewer
/// escalation). Delivered out of process and answered via a callback, so
/// it carries its own delivery identity (<see cref="TelegramMessageId"/>).
/// </summary>
public sealed record RunQuestion
{
    /// <summary>
    /// Answer and AnsweredAt are set separately; IsPending looks only at Answer, so a record with
    /// AnsweredAt set but no Answer still counts as pending.
    /// </summary>
    public RunQuestion(
        string Id,
        string ExecId,
        string NodeId,
        string Kind,
        string Text,
        string Recommendation,
        ImmutableArray<string> Options,
        bool AllowFreeText,
        int? TelegramMessageId,
        DateTimeOffset AskedAt,
        DateTimeOffset? AnsweredAt,
        RunAnswer? Answer,
        string? Context = null,
        DateTimeOffset? DeliveredAt = null,
        string? RuleHash = null)
    {
        this.Id = Id;
        this.ExecId = ExecId;
        this.NodeId = NodeId;
        this.Kind = Kind;
        this.Text = Text;
        this.Recommendation = Recommendation;
        this.AllowFreeText = AllowFreeText;
        this.TelegramMessageId = TelegramMessageId;
        this.AskedAt = AskedAt;
        this.AnsweredAt = AnsweredAt;
        this.Answer = Answer;
        this.Context = Context;
        this.DeliveredAt = DeliveredAt;
        this.RuleHash = RuleHash;
        // Options goes through RunCollections.OrEmpty here and again in its init accessor, so a
        // default ImmutableArray passed to the constructor or set by a with-expression never stays
        // uninitialized, and readers can enumerate it without a default check.
        this.Options = RunCollections.OrEmpty(Options);
    }

    public string Id { get; init; }

    public string ExecId { get; init; }

    public string NodeId { get; init; }

    public string Kind { get; init; }

    public string Text { get; init; }

    public string Recommendation { get; init; }

    public ImmutableArray<string> Options
    {
        get;
        // The init accessor repeats the constructor's normalization because object initializers
        // and with-expressions bypass the constructor; dropping either path would let a default
        // array through.
        init => field = RunCollections.OrEmpty(value);
    }

    public bool AllowFreeText { get; init; }

    /// <summary>
    /// Null when no message was sent or the send failed; DeliveredAt, not this id, is what marks
    /// delivery.
    /// </summary>
    public int? TelegramMessageId { get; init; }

    public DateTimeOffset AskedAt { get; init; }

    public DateTimeOffset? AnsweredAt { get; init; }

    public RunAnswer? Answer { get; init; }

    /// <summary>
    /// The worker's full semantic context backing this question (the
    /// diagnosis, the reasoning, the review). It stays answer-addressable;
    /// a controller relaying this interactively must show the complete text
    /// before offering an answer.
    /// </summary>
    public string? Context { get; init; }

    /// <summary>When the question actually reached the controller/user.
    /// Null means undelivered (send failed): the redeliver sweep re-asks it.
    /// The durable backstop for a lost push.</summary>
    public DateTimeOffset? DeliveredAt { get; init; }

    /// <summary>
    /// The version hash of the review rule that obligated this question —
    /// <c>null</c> for a question not bound to an applicable rule
    /// (ordinary <c>ask</c> nodes).
    /// </summary>
    public string? RuleHash { get; init; }

    /// <summary>True while the controller has not answered — it may then
    /// be re-pushed or answered from the console.</summary>
    [JsonIgnore]
    public bool IsPending => Answer is null;
}

/// <summary>
/// The answer to a <see cref="RunQuestion"/>: exactly one <see cref="Option"/>
/// label, or a <see cref="Text"/> reply.
/// </summary>
public sealed record RunAnswer
{
    public RunAnswer(string? Option, string? Text, string Source, string By)
    {
        this.Option = Option;
        this.Text = Text;
        this.Source = Source;
        this.By = By;
    }

    /// <summary>
    /// Option and Text are both nullable here; nothing in this record enforces the
    /// single-option-or-text rule, so producers must keep it.
    /// </summary>
    public string? Option { get; init; }

    public string? Text { get; init; }

    /// <summary>Where the answer arrived from, e.g. <c>telegram:&lt;chat id&gt;</c>.</summary>
    public string Source { get; init; }

    /// <summary>Answerer identity — the distinct approver when configured,
    /// otherwise the chat owner.</summary>
    public string By { get; init; }
}
