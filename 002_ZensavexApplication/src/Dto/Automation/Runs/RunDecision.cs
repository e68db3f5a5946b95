namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// A human (or controller) decision recorded against a gate node — the
/// answer a deterministic onward edge is taken on.
/// </summary>
public sealed record RunDecision
{
    public RunDecision(string Id, string ExecId, string NodeId, string By, DateTimeOffset At, RunValue Answer, string? FreeText, string? QuestionId = null)
    {
        this.Id = Id;
        this.ExecId = ExecId;
        this.NodeId = NodeId;
        this.By = By;
        this.At = At;
        // A null RunValue passed in becomes RunValue.Null, so Answer is never a null reference and
        // edge conditions can evaluate it directly.
        this.Answer = Answer ?? RunValue.Null;
        this.FreeText = FreeText;
        this.QuestionId = QuestionId;
    }

    public string Id { get; init; }

    public string ExecId { get; init; }

    public string NodeId { get; init; }

    /// <summary>Decider identity — <c>console:&lt;user&gt;</c> from the console,
    /// or the distinct approver when one answered by Telegram.</summary>
    public string By { get; init; }

    public DateTimeOffset At { get; init; }

    /// <summary>The decided answer — selected by the onward edge's
    /// <c>when:</c> condition (named values for a human decision).</summary>
    public RunValue Answer
    {
        get;
        // Same null-to-RunValue.Null rule as the constructor, repeated for initializers and
        // with-expressions, which skip the constructor.
        init => field = value ?? RunValue.Null;
    }

    /// <summary>Original free text when the answer contributed to <see cref="Answer"/>, e.g. a channel <c>?decide</c>.</summary>
    public string? FreeText { get; init; }

    /// <summary>The answered <see cref="RunQuestion"/> id, when the decision came from an ask path.</summary>
    public string? QuestionId { get; init; }
}
