/*
 * Carries a question a run is waiting on. Options is normalized by a shared helper on both the
 * constructor path and the init path, so a with expression or object initializer cannot skip that
 * step. Every other field is stored as given, and Kind, AllowFreeText and ExecId are optional.
 */
using System;
using Zensavex;
using System.Collections.Immutable;

namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// A human question the run is waiting on. Options are never default; an
/// unset array becomes empty.
/// </summary>
public sealed record WorkflowRunQuestion
{
    /// <summary>
    /// An explicit backing field is needed because the Options init accessor runs logic instead of
    /// storing the value directly.
    /// </summary>
    private readonly ImmutableArray<string> _options;

    public WorkflowRunQuestion(string QuestionId, string NodeId, string Text, string Recommendation, ImmutableArray<string> Options, DateTimeOffset AskedAt, string AnsweredVia, string Kind = "human", bool AllowFreeText = true, string ExecId = null)
    {
        this.QuestionId = QuestionId;
        this.NodeId = NodeId;
        this.Text = Text;
        this.Recommendation = Recommendation;
        this.Options = RunCollections.OrEmpty(Options);
        this.AskedAt = AskedAt;
        this.AnsweredVia = AnsweredVia;
        this.Kind = Kind;
        this.AllowFreeText = AllowFreeText;
        this.ExecId = ExecId;
    }

    public string QuestionId { get; init; }

    public string NodeId { get; init; }

    public string Text { get; init; }

    public string Recommendation { get; init; }

    public DateTimeOffset AskedAt { get; init; }

    public string AnsweredVia { get; init; }

    public string Kind { get; init; }

    public bool AllowFreeText { get; init; }

    public string ExecId { get; init; }

    public ImmutableArray<string> Options
    {
        get => _options;
        // Record equality compares this ImmutableArray by its underlying array reference. Two
        // questions with the same option strings held in different arrays are therefore not equal.
        init => _options = RunCollections.OrEmpty(value);
    }

    public void Deconstruct(out string QuestionId, out string NodeId, out string Text, out string Recommendation, out ImmutableArray<string> Options, out DateTimeOffset AskedAt, out string AnsweredVia, out string Kind, out bool AllowFreeText, out string ExecId)
    {
        QuestionId = this.QuestionId;
        NodeId = this.NodeId;
        Text = this.Text;
        Recommendation = this.Recommendation;
        Options = this.Options;
        AskedAt = this.AskedAt;
        AnsweredVia = this.AnsweredVia;
        Kind = this.Kind;
        AllowFreeText = this.AllowFreeText;
        ExecId = this.ExecId;
    }
}
