/*
 * Routes a user's replies in the workflow setup conversation to the matching handler. AnswerAsync
 * takes free text. It treats "Change <question>" as a revision of a picked starter, and otherwise
 * branches on the open question's Source: discovery, start, template, a starter revision, or a
 * fallback model turn. AnswerOptionsAsync takes button picks for one question id, keeps only the
 * ids that question offers, and branches the same way, plus element questions. Every path echoes
 * the reply as a user message, then ends in a template answer, a discovery answer, a revision, a
 * local hint or a model turn.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using Zensavex.Application.Services.Automation.Model;
using Microsoft.Extensions.Logging;
namespace Zensavex.Application.Services.Automation.Setup;

public sealed partial class WorkflowSetupSession : IWorkflowSetupSession
{
    /// <inheritdoc />
    public async Task AnswerAsync(string text, CancellationToken ct)
    {
        // Blank input and a saved session return before anything is recorded.
        if (string.IsNullOrWhiteSpace(text) || Snapshot.Phase == SetupPhase.Saved) return;
        var typed = text.Trim();
        // "Change <question>" while a starter is picked revises that template answer.
        if (Snapshot.Mode == SetupMode.Template && _state.TemplateStartId is not null &&
            typed.StartsWith("Change ", StringComparison.OrdinalIgnoreCase) &&
            _state.TemplateAnswers.ContainsKey(typed[7..].Trim().ToLowerInvariant()))
        { AddMessage(SetupMessageKind.User, typed); await ReviseTemplateAsync(typed, ct).ConfigureAwait(false); return; }
        // The open question is passed to Answering before the reply is echoed; Snapshot is read
        // again afterwards, so the switch sees the state these calls leave.
        var asked = Snapshot.Question;
        if (asked is not null) Answering(asked);   // typed replied to a generated question
        AddMessage(SetupMessageKind.User, typed);
        var current = Snapshot;
        switch (current.Question)
        {
            // The goal, as ChooseAsync takes it, is answered by the model turn that lists the ideas.
            case { Source: DiscoverySource } active when active.Id != DiscoverySource + ".goal":
            {
                // The match is by label or id, ignoring case, so "yes" matches an option labelled
                // "Yes". With no match, a null id and the typed text go on as the answer.
                var option = active.Options.FirstOrDefault(o => o.Label.Equals(typed, StringComparison.OrdinalIgnoreCase)
                    || o.Id.Equals(typed, StringComparison.OrdinalIgnoreCase));
                await AnswerDiscoveryAsync(active, option?.Id, option?.Label ?? typed, ct).ConfigureAwait(false);
                break;
            }
            case { Source: StartSource } when current.Proposal is null:
                // Typing instead of picking a start option moves to manual mode with the same
                // analyzer. The reply is added again after Reset and BeginManual, then sent as the
                // first model turn.
                Reset(SetupMode.Manual, current.Analyzer); BeginManual();
                AddMessage(SetupMessageKind.User, typed);
                await ModelTurnAsync(typed, ct).ConfigureAwait(false); break;
            // This case applies only when a template id is set; otherwise the question falls
            // through to the cases below.
            case { Source: TemplateSource } question when _state.TemplateId is { } tid:
            {
                // The environment is read on each reply to build the values the template script is
                // resolved with.
                var values = TemplateContext(await ReadEnvironmentAsync(ct).ConfigureAwait(false));
                if (question.Id == "fill-method")
                {
                    if (question.Options.FirstOrDefault(o => o.Id.Equals(typed, StringComparison.OrdinalIgnoreCase)
                        || o.Label.Equals(typed, StringComparison.OrdinalIgnoreCase)) is { } button)
                        await AnswerTemplateAsync(question.Id, ImmutableArray.Create(button.Id), ct).ConfigureAwait(false);
                    else AddMessage(SetupMessageKind.Local, Texts.PickAnOption);
                    break;
                }
                // The script is built from the starter id when one is picked, else from the
                // template id, with the answers given so far.
                var pool = WorkflowSetupTemplates.Script(_state.TemplateStartId ?? tid, values, Texts, _state.TemplateAnswers);
                if (pool.FirstOrDefault(q => q.Id == question.Id) is { } resolved &&
                    WorkflowSetupTemplates.ReadAnswer(resolved, typed) is { IsEmpty: false } answer)
                    await AnswerTemplateAsync(question.Id, answer, ct).ConfigureAwait(false);
                // Nothing recognizable was picked; the model gets the typed line with the open questions.
                else if (HasModel && _state.TemplateStartId is null)
                    await ModelTurnAsync(typed + "\n\nThe template's unanswered questions: " +
                        string.Join(" / ", pool.Where(q => !_state.TemplateAnswers.ContainsKey(q.Id)).Select(q => q.Text)), ct).ConfigureAwait(false);
                else AddMessage(SetupMessageKind.Local, Texts.PickAnOption);
                break;
            }
            // A picked starter with a proposal takes the typed line as a revision.
            case var _ when current.Mode == SetupMode.Template && _state.TemplateStartId is not null && current.Proposal is not null:
                // Any typed line, not just "Change ...", revises the starter here.
                await ReviseTemplateAsync(typed, ct).ConfigureAwait(false); break;
            default:
                // `&&` binds tighter than `||`, so this holds in mode None, or in Composing or
                // Naming with no proposal. History becomes Manual and any other mode becomes
                // Template, e.g. None becomes Template.
                if (current.Mode == SetupMode.None || current.Phase is SetupPhase.Composing or SetupPhase.Naming && current.Proposal is null)
                    Set(s => s with { Snapshot = s.Snapshot with
                    {
                        Mode = s.Snapshot.Mode == SetupMode.History ? SetupMode.Manual : SetupMode.Template
                    } });
                await ModelTurnAsync(typed, ct).ConfigureAwait(false); break;
        }
    }

    /// <inheritdoc />
    public async Task AnswerOptionsAsync(string questionId, IReadOnlyList<string> optionIds, CancellationToken ct)
    {
        // Only ids the question offers count; unknown ones are dropped.
        ArgumentNullException.ThrowIfNull(optionIds);
        // A stale or mismatched question id, or an empty pick, is ignored.
        if (Snapshot.Question is not { } question || question.Id != questionId || optionIds.Count == 0) return;
        var chosen = question.Options.Where(o => optionIds.Contains(o.Id, StringComparer.Ordinal)).ToList();
        if (chosen.Count == 0) return;
        // Order follows the question's options, not the caller's list, so a single-choice question
        // keeps the first offered option that was picked.
        if (!question.Multi) chosen = [chosen[0]];
        // Labels are joined for the echo, e.g. "Email, Slack".
        var typed = string.Join(", ", chosen.Select(o => o.Label));
        Answering(question);
        switch (question.Source)
        {
            case StartSource:
                AddMessage(SetupMessageKind.User, typed);
                if (chosen[0].Id == ManualOption)
                {
                    Set(s => s with { Snapshot = s.Snapshot with { Mode = SetupMode.Manual, Question = null } });
                    BeginManual();
                }
                else
                {
                    Set(s => s with { Snapshot = s.Snapshot with { Mode = SetupMode.Template, Question = null } });
                    // A built-in id has BuiltInPrefix stripped before the template starts.
                    await BeginTemplateAsync(chosen[0].Id.StartsWith(BuiltInPrefix, StringComparison.Ordinal)
                        ? chosen[0].Id[BuiltInPrefix.Length..] : chosen[0].Id, ct).ConfigureAwait(false);
                }
                break;
            // The chosen template question (fill method or a scripted prompt): the picked ids answer it.
            case TemplateSource:
                AddMessage(SetupMessageKind.User, typed);
                await AnswerTemplateAsync(question.Id, ImmutableCollectionsMarshal.AsImmutableArray(
                    [.. chosen.Select(o => o.Id)]), ct).ConfigureAwait(false);
                break;
            // The element questions: creating confirms the element, anything else makes the step an agent step.
            case ElementSource:
            {
                AddMessage(SetupMessageKind.User, typed);
                // The question id is ElementSource, one separator character, then the element id;
                // skipping Length + 1 leaves only the element id.
                var eid = question.Id[(ElementSource.Length + 1)..];
                if (chosen[0].Id == CreateOption) ConfirmElement(eid);
                else
                {
                    Set(s => s with { Snapshot = s.Snapshot with { Question = null } });
                    // The question is cleared first; the model is told not to create the element
                    // and to make the step an agent step.
                    await ModelTurnAsync("Do not create the local element local." + eid +
                        ": make this step an agent step.", ct, origin: question).ConfigureAwait(false);
                }
                break;
            }
            case DiscoverySource:
                AddMessage(SetupMessageKind.User, typed);
                // The first chosen id goes on with the joined labels as the answer text.
                await AnswerDiscoveryAsync(question, chosen[0].Id, typed, ct).ConfigureAwait(false);
                break;
            default:
                AddMessage(SetupMessageKind.User, typed);
                // Other sources clear the question and send the labels to the model, with the
                // question as the turn's origin.
                Set(s => s with { Snapshot = s.Snapshot with { Question = null } });
                await ModelTurnAsync(typed, ct, origin: question).ConfigureAwait(false); break;
        }
    }
}
