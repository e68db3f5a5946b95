/*
 * Turns a model answer into the next setup step: an optional reply becomes an assistant message, a
 * question and phase are chosen, and busy, failure and connection fields are cleared before a
 * connection request or template offer may follow. AnsweredCarry keeps a prior decision on the
 * current proposal only if its node exists in the proposal's graph.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Setup;

public sealed partial class WorkflowSetupSession {
  private async Task AskModelAsync(string? reply, SetupModelAnswer answer, SetupEnvironment environment, CancellationToken ct) {
    if (reply is not null)
      AddMessage(SetupMessageKind.Assistant, reply, null, false);

    var proposal = Snapshot.Proposal;
    // A model question wins; otherwise the first unconfirmed proposal element is asked about.
    var question = answer.Question is { } modelQuestion ? ModelQuestion(modelQuestion, proposal is null ? null : WorkflowDocuments.Parse(proposal.Yaml).Document) : null;
    if (question is null && proposal is not null && proposal.Elements.FirstOrDefault(e => !e.Confirmed) is { } element)
      question = ElementQuestion(element);

    // Without a proposal or a question, a Next of ManualOption moves the phase from Discovery to
    // ManualDescription.
    var phase = proposal is not null ? SetupPhase.Advice : SetupPhase.Discovery;
    if (proposal is null && question is null && answer.Next == ManualOption)
      phase = SetupPhase.ManualDescription;

    NoNewDraft(_state.LastAnswered);
    Set(s => s with {
      PendingText = null,
      Snapshot = s.Snapshot with { Phase = phase, Question = question, IsBusy = false, BusyText = null, Failure = null, Connection = null },
    }, true);

    // A named connection ends the method, so templates are never offered then, even when that
    // connection is already in place.
    if (answer.Connection is { } connection) {
      if (!environment.IsConnected(connection.Kind))
        NeedConnection(
          connection.Kind,
          connection.Reason is { Length: > 0 } reason ? reason : Texts.ConnectionNeeded(connection.Kind),
          connection.ProjectKey,
          connection.SampleIssue);
      return;
    }
    if (proposal is null && question is null && answer.Next == "templates")
      await OfferStartAsync(Texts.PickTemplate, ct).ConfigureAwait(false);
  }

  private sealed class AnsweredCarry {
    public SetupDecision? answered;

    internal SetupSessionState Apply(SetupSessionState s) {
      var snapshot = s.Snapshot;
      // Without a proposal, only LastAnswered is cleared.
      if (snapshot.Proposal is not { } proposal)
        return s with { LastAnswered = null };

      // Only a choice that resolves in the proposal's own graph survives; otherwise it is dropped, not transferred.
      var answer = answered is not null && WorkflowDocuments.Parse(proposal.Yaml).Document?.Graph.FindNode(answered.NodeId) is not null
        ? answered
        : null;

      // The same proposal instance is kept when Diff is empty and Answered is unchanged; otherwise
      // a copy is made with Diff cleared and the checked answer.
      var carried = proposal.Diff.IsEmpty && proposal.Answered == answer
        ? proposal
        : proposal with { Diff = [], Answered = answer };

      return s with { LastAnswered = null, Snapshot = snapshot with { Proposal = carried } };
    }
  }
}
