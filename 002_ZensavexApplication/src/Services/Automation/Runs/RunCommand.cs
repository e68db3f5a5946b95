/*
 * Defines every run command as a nested sealed record deriving from one abstract record, so a
 * consumer can switch on the case type. Each case carries only data, and record semantics give
 * value equality and with-expressions. Most cases that name a step through a StepKey also carry an
 * Attempt number, while timer, question, notification and archive cases identify their target by
 * plain strings or a status.
 */
using Zensavex.Application.Dto.Automation.Runs;
using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Runs;

public abstract record RunCommand {
  public sealed record ArmTimer(RunTimer Timer) : RunCommand;
  public sealed record CancelTimer(string TimerId) : RunCommand;
  /// <c>StageName</c> and <c>ExecId</c> carry execution identity.
  public sealed record Ask(string QuestionId, string ExecId, string StageName) : RunCommand;
  public sealed record MarkAnswered(string QuestionId) : RunCommand;
  public sealed record Notify(string Text, string DedupeKey) : RunCommand;
  public sealed record PrepareAgent(
      StepKey Key,
      int Attempt,
      string NodeId,
      string Harness,
      string Repository,
      string Branch,
      string WorktreeMode,
      string Permissions,
      string ReuseWorktreePath,
      string? Profile = null,
      string? Model = null,
      string? Effort = null
  ) : RunCommand;
  public sealed record StartAgent(
      AgentStepRequest Request,
      int Attempt,
      ImmutableArray<string> Skills = default
  ) : RunCommand {
    /// <summary>
    /// Redeclaring the positional parameter lets both paths normalize it: the initializer handles
    /// the constructor argument, and the init accessor handles later with-expressions or object
    /// initializers, so Skills is never a default array. For example, new StartAgent(request, 1)
    /// gets an empty Skills, which enumerates safely, where a default ImmutableArray would throw.
    /// </summary>
    public ImmutableArray<string> Skills {
      get;
      init => field = value.IsDefault ? ImmutableArray<string>.Empty : value;
    } = Skills.IsDefault ? ImmutableArray<string>.Empty : Skills;
  }
  public sealed record ResumeAgent(
      AgentStepRequest Request,
      int Attempt,
      string SessionId,
      string Message,
      ImmutableArray<string> Skills = default
  ) : RunCommand {
    /// <summary>
    /// Applies the same normalization as StartAgent.Skills, so resumed agents also see an empty
    /// list rather than a default array when no skills are given.
    /// </summary>
    public ImmutableArray<string> Skills {
      get;
      init => field = value.IsDefault ? ImmutableArray<string>.Empty : value;
    } = Skills.IsDefault ? ImmutableArray<string>.Empty : Skills;
  }
  public sealed record InvokeAction(
      StepKey Key,
      int Attempt,
      string NodeId,
      string Uses,
      string? Connection,
      RunValue With,
      string EffectKey,
      string Marker,
      bool ProbeFirst = false) : RunCommand;
  public sealed record Classify(
      StepKey Key,
      int Attempt,
      string Input,
      ImmutableArray<RunRoute> Routes,
      string? Harness,
      string? Effort) : RunCommand;
  public sealed record ConfirmRules(
      StepKey Key,
      string QuestionId,
      string ActionKind,
      string By,
      string? ExpectedHash = null) : RunCommand;
  public sealed record EditRules(
      StepKey Key,
      int Attempt,
      string QuestionId,
      string ActionKind,
      string Correction) : RunCommand;
  public sealed record GrantTool(StepKey Key, string Tool) : RunCommand;
  public sealed record Remember(
      StepKey Key,
      int Attempt,
      string Operation,
      string? Query,
      RunValue? Record,
      int Limit,
      string? RecordId) : RunCommand;
  public sealed record CollectArtifacts(
      StepKey Key,
      int Attempt,
      ImmutableArray<RunArtifactSource> Sources,
      string? KeepFor) : RunCommand;
  public sealed record ProbeExpectation(string ExpectationId) : RunCommand;
  public sealed record StopExecution(StepKey Key, string Reason) : RunCommand;
  public sealed record Archive(RunStatus Status) : RunCommand;
  /// <summary>
  /// The empty parameter list means every instance compares equal to every other under record
  /// equality.
  /// </summary>
  public sealed record ReopenConversation() : RunCommand;
}
