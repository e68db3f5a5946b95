using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Ступень-действие: вызов библиотечного действия. Разворачивает параметры, ключ действия, намерение в журнале
/// (EffectLedger: повтор действия после сбоя берёт результат из журнала, а не совершает второй раз), отвод на
/// внешний результат и вопросы о правилах в пути. Исход успешного действия идёт дальше по ступени.
/// </summary>
internal sealed class ActionHandler : IRunNodeHandler
{
    /// <summary>The one instance.</summary>
    public static ActionHandler Instance { get; } = new();

    /// <summary>Начало: свежий вызов действия.</summary>
    public NodeOutcome Enter(RunStepContext context, NodeVisit visit)
    {
        var node = visit.Node;
        var execution = visit.Execution;
        var step = RunStepContext.StageName(node);
        var actionName = node.GetText("uses");
        // Blank or whitespace-only "uses" fails at once and is not retryable, because a retry
        // would read the same stage.
        if (actionName is null || string.IsNullOrWhiteSpace(actionName))
            return new NodeOutcome.Fail("action.missing", "“" + step + "” names no action to use.", false);
        actionName = actionName.Trim();

        // Параметры разворачиваются по обычной книге Рана (scope null).
        RunValue args = RunValue.EmptyMap;
        if (node.Get("with") is YamlMapping parameters)
        {
            var rendered = RunTemplateRenderer.RenderTemplateMap(parameters, context.Scope(null));
            // A parameter that does not parse fails before anything is written to the ledger, so
            // no intention is left behind.
            if (!rendered.IsValid)
                return new NodeOutcome.Fail(
                    "expression.invalid", "A parameter of “" + step + "” does not parse: " + rendered.Error, false);

            args = rendered.Value;
        }

        var connection = node.GetText("connection");

        // Ключ действия не зависит от попытки: повтор находит то же намерение в журнале.
        var key = EffectLedger.KeyOf(execution.Id, 1, actionName);
        var intention = EffectLedger.Intend(context, key, execution.Id, actionName, EffectLedger.MarkerOf(context.Run.Id, execution.Id));
        // An effect already recorded as done is not called again; its stored result goes on as if
        // just returned.
        if (intention.Done)
            return Done(context, intention.Effect.Result);

        context.Commands.Add(new RunCommand.InvokeAction(
            context.KeyOf(execution), execution.Attempt, node.Id, actionName, connection, args, key,
            intention.Effect.Marker, intention.ProbeFirst));
        return new NodeOutcome.Suspend(ExecutionStatus.Running);
    }

    /// <summary>Возобновление: исход отвода, гейтнутая громкость, ответ на вопрос о правилах.</summary>
    public NodeOutcome Resume(RunStepContext context, NodeVisit visit, NodeSignal signal)
    {
        var execution = visit.Execution;
        switch (signal.Input)
        {
            case RunInput.EffectFinished done:
                if (done.Error is null)
                {
                    EffectLedger.Complete(context, done.EffectKey, done.Result);
                    return Done(context, done.Result);
                }

                EffectLedger.Failed(context, done.EffectKey, done.Error);
                // The retryable flag comes from the finished effect, not from this handler.
                return new NodeOutcome.Fail("action.failed", done.Error, done.Retryable);

            case RunInput.Gated gated:
                // Non-empty text means the action needs rules confirmed; its timeout is cancelled
                // so the wait for an answer cannot time out the stage.
                if (gated.Text is not "")
                {
                    context.CancelTimers(execution.Id, "timeout");
                    RunQuestionFactory.Rule(context, execution, visit.Node, gated.ActionKind, gated.Text,
                        RunFlow.CanSkip(context, visit.Node), gated.ProposedHash);
                    return new NodeOutcome.Suspend(ExecutionStatus.NeedsAnswer);
                }

                // Empty gate text means nothing needs asking, so the same call is sent again.
                Reinvoke(context, visit);
                return new NodeOutcome.Suspend(ExecutionStatus.Running);

            case RunInput.Answer answer when signal.Question is { Kind: "rule" } rule:
                return OnRuleAnswer(context, visit, rule, answer.Reply, Reinvoke);

            case RunInput.Reconcile when execution.Status == ExecutionStatus.Running:
                // Only a running execution is re-sent; in any other state a reconcile is ignored.
                Reinvoke(context, visit); // намерение без факта: вызов повторится, дедуп по ключу вернёт результат
                return NodeOutcome.Ignore;

            default: return NodeOutcome.Ignore;
        }
    }

    /// <summary>The answer to the rule question asked when there were no confirmed rules.</summary>
    /// <param name="context">The current step.</param>
    /// <param name="visit">The stage.</param>
    /// <param name="question">The rule question.</param>
    /// <param name="reply">The reply.</param>
    /// <param name="goOn">What to do once the rules are agreed: the action is called again, a decision continues again.</param>
    public static NodeOutcome OnRuleAnswer(
        RunStepContext context, NodeVisit visit, RunQuestion question, RunAnswer reply,
        Action<RunStepContext, NodeVisit> goOn)
    {
        var execution = visit.Execution;
        var node = visit.Node;
        var actionKind = question.Context ?? "";
        var (decision, correction) = RunQuestionFactory.Interpret(question, reply);
        // An answer with neither a decision nor a correction changes nothing, and the question
        // stays open.
        if (decision is null && correction is null)
        {
            context.Note("ignored", "An empty answer to " + question.Id + ".", execution.Id, node.Id);
            return NodeOutcome.Ignore;
        }

        context.Answer(question, reply);
        context.Decide(
            execution,
            reply.By,
            RunValue.Map(("decision", RunValue.Of(decision ?? "edit")), ("action", RunValue.Of(actionKind))),
            correction, question.Id);

        switch (decision)
        {
            case "Confirm":
                context.Commands.Add(new RunCommand.ConfirmRules(
                    context.KeyOf(execution), question.Id, actionKind, reply.By, question.RuleHash));
                goOn(context, visit);
                return new NodeOutcome.Suspend(ExecutionStatus.Running);

            // Skip is honoured only when the stage may be skipped; otherwise it falls through to
            // the edit branch below.
            case "Skip" when RunFlow.CanSkip(context, node):
                // Every effect of this execution is marked failed, so a later reconcile does not
                // re-send a skipped action.
                foreach (var effect in context.Run.Effects.Where(e => string.Equals(e.ExecId, execution.Id, StringComparison.Ordinal)))
                    EffectLedger.Failed(context, effect.Key, "Skipped: the rules were not confirmed.");

                RunFlow.Leave(context, execution, node, "next", status: ExecutionStatus.Skipped);
                return NodeOutcome.Handled;

            case "Stop":
                RunFlow.FailRun(context, "rules.refused",
                    $"The rules for “{actionKind}” were not confirmed at “{RunStepContext.StageName(node)}”.", execution);
                return NodeOutcome.Handled;

            default: // "edit" и запасной срез: нужна правка
                context.Commands.Add(new RunCommand.EditRules(context.KeyOf(execution), execution.Attempt,
                    question.Id, actionKind, RunQuestionFactory.Render(decision, correction)));
                return new NodeOutcome.Suspend(ExecutionStatus.Running);
        }
    }

    /// <summary>Повторный заход в действие: вызов с тем же ключом и записью попытки.</summary>
    /// <remarks>Отдельный метод, потому что заход идёт не только из внешних сигналов, а из подтверждения правил.</remarks>
    private static void Reinvoke(RunStepContext context, NodeVisit visit)
    {
        var execution = visit.Execution;
        var node = visit.Node;
        var pending = context.Run.Effects
            .LastOrDefault(e => string.Equals(e.ExecId, execution.Id, StringComparison.Ordinal)
                                && e.State != RunEffectState.Done);
        if (pending is null)
            return;

        RunValue args = RunValue.EmptyMap;
        if (node.Get("with") is YamlMapping parameters)
        {
            var rendered = RunTemplateRenderer.RenderTemplateMap(parameters, context.Scope(null));
            // Unlike Enter, a parameter that no longer parses does not fail here; the call goes
            // out with an empty map.
            if (rendered is { IsValid: true })
                args = rendered.Value;
        }

        context.Commands.Add(new RunCommand.InvokeAction(
            context.KeyOf(execution), execution.Attempt, node.Id, pending.Kind, node.GetText("connection"),
            args, pending.Key, pending.Marker, true));
    }

    /// <summary>Успех действия: связи вывода, хэндофф; исход (result) идёт дальше по ступени.</summary>
    private static NodeOutcome Done(RunStepContext context, RunValue? result)
    {
        RunLinkBook.FromOutput(context, result);
        HandedOff(context, result);
        // A missing result goes on as an empty map, so the next stage always gets a value.
        return new NodeOutcome.Continue("next", result ?? RunValue.EmptyMap);
    }

    /// <summary>A handoff in the result: which status and which changelog start the next generation.</summary>
    private static void HandedOff(RunStepContext context, RunValue? result)
    {
        if (result?["handoff"] is not RunMap handoff)
            return;

        var history = handoff["changelogId"] switch
        {
            RunText text when text.Value.Length > 0 => text.Value,
            RunNumber number => number.ToText(),
            _ => null,
        };

        var run = context.Run;
        var cycles = run.Cycles;
        // Only a cycle still open is marked as handed off; a finished cycle keeps its outcome.
        if (!cycles.IsEmpty && cycles[^1].EndedAt is null)
            cycles = cycles.SetItem(cycles.Length - 1, cycles[^1] with { Outcome = "handedOff" });

        // The generation goes up by one for each handoff, e.g. 2 becomes 3, and the note below
        // reports that new value.
        context.Run = run with
        {
            Context = run.Context with
            {
                HandoffGeneration = run.Context.HandoffGeneration + 1,
                Handoff = new RunBaseline(handoff["status"].AsText(), history, context.Now),
            },
            Cycles = cycles,
        };
        context.Note("handoff", string.Create(CultureInfo.InvariantCulture,
            $"Handed off (generation {run.Context.HandoffGeneration + 1}, status {handoff["status"].AsText() ?? "?"}, history {history ?? "?"})."));
    }
}
