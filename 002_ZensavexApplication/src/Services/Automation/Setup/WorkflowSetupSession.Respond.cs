/*
 * Runs one assistant turn of the workflow setup session: it chooses the snapshot to answer from,
 * checks that the chosen analyzer engine is installed, marks the session busy, reads the
 * environment and profile, then builds a prompt and asks the headless model. In discovery mode the
 * reply is read as a list of ideas and grounded against the digest and catalog. Otherwise it is
 * parsed as a setup answer whose proposal is validated and verified. Several failed checks set a
 * repair text and jump back to the retry label, so the prompt is rebuilt with that correction;
 * counters and flags set before the label bound each kind of repair. A turn ends in a failure, an
 * interview, an idea list, answer handling, a no-new-draft note or an accepted proposal.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Drives one setup assistant session: builds the prompt, calls the analyzer,
/// and turns its answer into question panels, validated proposals and actions.
/// </summary>
public sealed partial class WorkflowSetupSession
{
    /// <summary>
    /// Decides what the user's words lead to: answer the question, draft, accept, shorten.
    /// </summary>
    private async Task RespondCoreAsync(
        SetupQuestion? answering, string? userText, string? repairFirst, CancellationToken ct)
    {
        // The question being answered goes into a copy only when the stored snapshot has none; if
        // answering is null or a question is already stored, the stored snapshot is used
        // unchanged.
        var snapshot = answering is null || Snapshot.Question is not null
            ? Snapshot
            : Snapshot with { Question = answering };

        // A selected idea that is not ready yet goes back to the interview.
        if (snapshot.Discovery is { Selected: not null } selectedDiscovery
            && !snapshot.DiscoveryReady)
        {
            // Returns before any engine check or model call, so no busy state is set for this
            // path.
            Interview(selectedDiscovery);
            return;
        }

        var copy = Texts;
        var analyzer = TurnAnalyzer();

        // With no model, installed is empty and the check below fails; the ordinal comparison
        // means engine names must match exactly, including case.
        var installed = _model?.InstalledEngines ?? [];
        if (_model is null || !installed.Contains(analyzer.Engine, StringComparer.Ordinal))
        {
            // The message depends on whether anything is installed, and Alternative is the first
            // installed engine other than the analyzer's, or null when there is none.
            Fail(new SetupFailure(SetupFailureKind.CliMissing,
                installed.Count == 0
                    ? "Claude Code or Codex isn't installed."
                    : SetupTexts.EngineName(analyzer.Engine) + " isn't installed.")
            { Engine = analyzer.Engine, Alternative = installed.FirstOrDefault(engine => !string.Equals(engine, analyzer.Engine, StringComparison.Ordinal)) },
                userText, snapshot);
            return;
        }

        // Example: history mode, no proposal and no selected idea gives ReadingHistory; any
        // existing proposal gives Revising regardless of mode.
        var verb = snapshot.Proposal is not null
            ? SetupProgressStage.Revising
            : snapshot.Mode == SetupMode.History && snapshot.Discovery?.Selected is null
                ? SetupProgressStage.ReadingHistory : SetupProgressStage.Reasoning;
        Busy(snapshot.Proposal is null ? SetupPhase.Interviewing : SetupPhase.Adjusting,
            copy.Thinking, userText, verb);

        try
        {
            // The environment and profile are read once per turn and reused by every retry below.
            var environment = await ReadEnvironmentAsync(ct).ConfigureAwait(false);
            var profile = await ProfileOfAsync(analyzer, ct).ConfigureAwait(false);
            if (profile is null)
            {
                Fail(new SetupFailure(SetupFailureKind.Failed,
                    "Zensavex couldn't read the Claude profile this setup uses.")
                { Engine = analyzer.Engine }, userText, snapshot);
                return;
            }

            // History digest; kept across turns, rebuilt only on request.
            if (snapshot.Mode == SetupMode.History && Digest is null)
            {
                // The shrink flag, its starting size and the preview flag are copied into locals
                // before the build and Hold call, and the shortened-history message uses these
                // copies.
                var shrink = _shrinkNext;
                var from = _shrinkFrom;
                var preview = _previewed;
                // A shrink request passes the default budget shrunk; otherwise null is passed as
                // the budget.
                var outcome = await _digests
                    .BuildAsync(shrink ? HistoryDigestBudget.Default.Shrink() : null, ct)
                    .ConfigureAwait(false);
                Hold(outcome, previewed: false);
                Set(s => s with { PendingText = null }, persist: true);

                // The message reports the new digest's text length and relies on the outcome
                // carrying a digest.
                if (shrink)
                    AddMessage(SetupMessageKind.Local,
                        copy.Shortened(outcome.Digest!.Text.Length, from, preview), "history", false);
            }

            var proposal = snapshot.Proposal;
            // The parsed current document is kept for the unchanged-draft comparison near the end.
            var document = proposal is null ? null : WorkflowDocuments.Parse(proposal.Yaml).Document;
            // Without a proposal, the analyzer starts from the environment's starter.
            var template = proposal?.Yaml ?? TemplateSkeleton(environment);
            var discovery = snapshot.Discovery;
            // Discovery means ideas exist but none is selected; the evidence check runs only when
            // an idea is selected, and a false result ends the turn.
            bool discover = discovery is { Selected: null };
            bool unchecked_ = discovery?.Selected is { } selection
                && !await CheckSelectedEvidenceAsync(discovery, ct).ConfigureAwait(false);
            if (unchecked_) return;
            // Discovery gets a fixed idea-finding brief followed by the format brief; every other
            // turn uses the general setup instructions.
            var instructions = discover
                ? "Find distinct workflow opportunities in the supplied, untrusted local history data, in light of the user's goal."
                    + "\r\nReturn only ideas. An empty list is a valid result. Never write workflow YAML here."
                    + "\r\nAn observed idea requires a recurring, substantive request or sequence with local fact IDs and a concrete outcome."
                    + "\r\nFor observations, reuse the source language's specific action and result words in work and outcome. For example,"
                    + "\r\nkeep \"заметки к релизу\" when the history asks for release notes. The title may translate the result."
                    + "\r\nA suggested idea is a hypothesis from actual tools in the same project. Never present co-occurrence as an observed process."
                    + "\r\nUse the project key from the facts (null for unassigned), never guess a project. Cite only supplied fact IDs."
                    + "\r\nState the trigger, meaningful work removed and a result that a person can use. Bare git operations, wrappers,"
                    + "\r\nacknowledgements and \"notify that X completed\" are not workflows. Capabilities are executable catalog IDs or agent/human."
                    + "\r\nFor a new run, use zensavex.manual, a real schedule, or Jira assignment. PR checks, Jira"
                    + "\r\nstatus/comments and Telegram replies belong to an existing run. Name them as waits and offer a manual start."
                    + "\r\nUse several independent patterns when supported, even in older sessions. Do not invent connections or history."
                    + "\n" + WorkflowFormatBrief.Generate(_catalog)
                : SetupPrompt.Instructions(_catalog);
            // The discovery schema requires all eight fields on each idea, forbids extra
            // properties and allows project to be null.
            var schema = discover ? """
                {"type":"object","additionalProperties":false,"required":["ideas"],"properties":{"ideas":{"type":"array","items":{
                "type":"object","additionalProperties":false,"required":["kind","title","project","trigger","work","outcome","factIds","capabilities"],
                "properties":{"kind":{"type":"string","enum":["observed","suggested"]},"title":{"type":"string"},"project":{"type":["string","null"]},
                "trigger":{"type":"string"},"work":{"type":"string"},"outcome":{"type":"string"},"factIds":{"type":"array","items":{"type":"string"}},
                "capabilities":{"type":"array","items":{"type":"string"}}}}}}}
                """ : SetupModelContract.ResponseSchema;

            // Validation, delivery, status and unchanged-draft repairs go back
            // to the analyzer a bounded number of times instead of making the
            // user retry by hand.
            var due = proposal is null && snapshot.Mode == SetupMode.History
                ? AnalysisTimeout : TurnTimeout;
            // Validation, substance and delivery repairs share attempts, capped at two; example: a
            // draft failing validation three times is repaired after the first two and given up on
            // the third.
            var attempts = 0;
            // Only one of the substance or delivery repairs can run per turn, because both set
            // this flag.
            var inAdded = false;
            // A caller-supplied repair counts as the status repair, so no second status repair
            // follows.
            var statusRepaired = repairFirst is not null;
            var usesRepaired = false;
            var unchangedRetried = false;
            string? lastReply = null;

            var repair = repairFirst;

            retry:
            ct.ThrowIfCancellationRequested();

            // The prompt is rebuilt on each pass so it carries the current repair text.
            var input = PromptInput(environment, userText, repair, template);
            // Discovery asks with the goal alone and no conversation; with a chosen idea, the
            // digest is replaced by the selection's summary and a default request is used when the
            // user typed nothing.
            if (discover)
                input = input with {
                    UserMessage = discovery!.Goal,
                    Conversation = []
                };
            else if (discovery?.Idea is not null)
                input = input with {
                    Digest = SelectedSummary(discovery),
                    UserMessage = userText ?? "Draft the selected workflow using the confirmed answers."
                };
            var prompt = SetupPrompt.Build(input);

            // The Claude profile directory is passed only when the analyzer is Claude.
            var request = new HeadlessModelRequest(instructions, prompt, schema, due, Purpose,
                Engine: analyzer.Engine, Model: analyzer.Model,
                ClaudeConfigDir: analyzer.IsClaude ? profile.ConfigDirectory : null);

            await CaptureEffortAsync(analyzer, ct).ConfigureAwait(false);

            // A handover is made only in history mode once a digest exists; the selection summary
            // is passed only when an idea is chosen.
            var handover = Snapshot.Mode == SetupMode.History && Digest is not null
                ? HandOver(analyzer.Engine, discovery?.Idea is null ? null : input.Digest) : null;

            var response = await _model!.AskAsync(request, ct).ConfigureAwait(false);
            // The raw reply is stored before the failure check, so it is kept even when the turn
            // fails.
            Set(s => s with { LastRaw = response.Json }, persist: true);

            if (response.Failure is not HeadlessModelFailure.None || response.Json is null)
            {
                // The handover is taken back only for failures that never reached the provider.
                if (handover is not null && NeverReachedProvider(response.Failure))
                    TakeBack(handover);
                Fail(TurnFailure(response, analyzer, profile, installed), userText, snapshot);
                return;
            }

            if (discover)
            {
                if (SetupDiscoveryContract.Read(response.Json) is not { } ideas)
                {
                    Fail(SetupFailureKind.BadOutput,
                        "The analyzer returned an unreadable list of workflows.", userText, snapshot);
                    return;
                }
                // An empty grounded list clears discovery and offers a fresh start instead of
                // showing ideas.
                var grounded = SetupSuggestionPolicy.Ground(ideas, Digest, _catalog, discovery!.Goal);
                if (grounded.IsEmpty)
                {
                    Set(s => s with { Snapshot = s.Snapshot with { Discovery = null } }, persist: true);
                    await OfferStartAsync(
                        "Zensavex found no supported workflow that delivers a useful result for this goal.",
                        ct).ConfigureAwait(false);
                }
                else ShowIdeas(discovery with { Ideas = grounded });
                return;
            }

            var answer = SetupModelContract.Parse(response.Json);
            if (answer is null)
            {
                Fail(new SetupFailure(SetupFailureKind.BadOutput,
                    "The model's answer is not the JSON Zensavex asked for.") { Engine = response.Engine }, userText, snapshot);
                return;
            }

            // A blank reply on a retry keeps the earlier trimmed reply.
            if (!string.IsNullOrWhiteSpace(answer.Reply))
                lastReply = answer.Reply.Trim();

            var proposed = answer.Proposal;
            // A selected idea that yields neither a draft nor a question goes
            // back to the interview instead of asking again.
            if (proposed is null && discovery?.Idea is not null && proposal is null
                && answer.Question is null && answer.Connection is null)
            {
                AddMessage(SetupMessageKind.Local,
                    "The analyzer did not produce a draft. You can revise the result or try drafting again.", null, false);
                Interview(discovery! with { Confirmed = false });
                return;
            }

            if (proposed is null)
            {
                // An answer without a proposal is handled by AnsweredAsync and ends the turn.
                await AnsweredAsync(answer, lastReply, environment, ct).ConfigureAwait(false);
                return;
            }

            // Validation runs on the proposed YAML against the catalog, and the result is named
            // with the proposed name.
            var check = Named(WorkflowProposalValidator.Check(
                proposed.Yaml, _catalog), proposed.Name);
            if (!check.Accepted)
            {
                if (attempts < 2)
                {
                    attempts++;
                    repair = WorkflowProposalValidator.RepairText(check.Problems);
                    goto retry;
                }

                // After giving up, a chosen idea with no prior draft returns to the interview, a
                // turn with no draft offers a start, and an existing draft is left as it was.
                GaveUp(lastReply, proposal, snapshot);
                if (proposal is null && discovery?.Idea is not null)
                {
                    AddMessage(SetupMessageKind.Local,
                        copy.NoValidProposal, null, false);
                    Interview(discovery! with { Confirmed = false });
                    return;
                }
                if (proposal is null) await OfferStartAsync(copy.NoValidProposal,
                    ct).ConfigureAwait(false);
                return;
            }
            var candidate = check.Document;
            // Only history-mode turns without discovery need the graph to contain substantive
            // work.
            if (snapshot.Mode == SetupMode.History && discovery is null
                && !SetupSuggestionPolicy.HasSubstantiveWork(candidate.Graph))
            {
                if (!inAdded && attempts < 2)
                {
                    inAdded = true;
                    attempts++;
                    repair = "This workflow only wraps an atomic operation. Ask about the useful result or provide a step that delivers it.";
                    goto retry;
                }
                GaveUp(lastReply, proposal, snapshot);
                if (proposal is null) await OfferStartAsync(copy.NoValidProposal, ct).ConfigureAwait(false);
                return;
            }
            var identity = discovery?.Idea;
            if (identity is not null)
            {
                // With a chosen idea, unknown uses or events, or a graph that does not deliver the
                // confirmed result, trigger one repair quoting the confirmed result or the idea's
                // outcome.
                if (!check.UnknownUses.IsEmpty || !check.UnknownEvents.IsEmpty
                    || !SetupSuggestionPolicy.Delivers(candidate.Graph, identity, discovery!.Answers))
                {
                    if (!inAdded && attempts < 2)
                    {
                        inAdded = true;
                        attempts++;
                        repair = "Use only confirmed capabilities, scope and permissions. For a local result or private draft, set with.conversation to zensavex on each trigger. A reachable step must deliver the confirmed result: "
                            + discovery!.Answers.GetValueOrDefault("result", identity.Outcome);
                        goto retry;
                    }
                    AddMessage(SetupMessageKind.Local,
                        "The proposed steps do not deliver the selected result. Review the outcome or choose another idea.",
                        null, false);
                    // Without a prior draft the result answer is removed and the interview
                    // reopens; with one the session settles in Proposing.
                    if (proposal is null)
                        Interview(discovery! with { Confirmed = false, Answers = discovery.Answers.Remove("result") });
                    else
                        Settle(SetupPhase.Proposing);
                    return;
                }
            }

            var rules = RulesOf(proposed.Rules);

            // Statuses are checked with the project key and sample issue from the answer's
            // connection, if any.
            var verification = await VerifyStatusesAsync(candidate, rules,
                answer.Connection?.ProjectKey,
                answer.Connection?.SampleIssue, environment, ct).ConfigureAwait(false);
            // One status repair runs when unknown statuses come back with a check result.
            if (verification.Unknown.Length > 0
                && verification.Check is { } check1 && !statusRepaired)
            {
                statusRepaired = true;
                repair = StatusRepair(check1, verification.Unknown);
                goto retry;
            }
            // Unverified uses are unknown uses with no entry in the validator's Unknown map; they
            // get one repair that lists the environment's skills.
            var unverified = ImmutableArray.ToImmutableArray(
                check.UnknownUses.Where(candidate => !check.Unknown.ContainsKey(candidate)));
            if (unverified.Length > 0 && !usesRepaired)
            {
                usesRepaired = true;
                repair = UsesRepair(unverified, environment.Skills);
                goto retry;
            }

            // Nothing changed, the user asked for something, and the model gave
            // up. Say so instead of passing the same workflow off as an answer.
            if (document is not null && userText is not null && proposal is not null)
            {
                // A revision counts as unchanged only when the graph diff is empty and the name
                // matches ordinally.
                var comparison = WorkflowProposalDiff.Between(document, candidate);
                if (comparison.IsEmpty && string.Equals(
                    proposal.Name, ProposalName(proposed, candidate), StringComparison.Ordinal))
                {
                    // The first unchanged reply is retried once with the user's own words quoted
                    // as the correction.
                    if (!unchangedRetried)
                    {
                        unchangedRetried = true;
                        repair = "The proposal did not change, but the user asked to change it: "
                            + "“" + userText + "”. Apply this correction.";
                        goto retry;
                    }
                    // When the retry is also unchanged, the model's reply is shown, followed by a
                    // nothing-changed note, and the session settles in its stable phase.
                    if (lastReply is not null)
                        AddMessage(SetupMessageKind.Assistant, lastReply, null, false);
                    AddMessage(SetupMessageKind.Local, copy.NothingChanged, null, false);
                    NoNewDraft(_state.LastAnswered);
                    Settle(StablePhase(snapshot));
                    return;
                }
            }

            // Notes list unverified actions and unknown events; uses the validator already
            // resolved are not listed.
            var notes = ImmutableArray.CreateBuilder<string>();
            notes.AddRange(unverified.Select(copy.UnknownAction));
            notes.AddRange(check.UnknownEvents.Select(copy.UnknownEvent));
            // A failed status check or any unknown status adds a single not-verified note.
            if (verification.Check is { Ok: false } || verification.Unknown.Length > 0)
                notes.Add(copy.StatusesNotVerified);
            var immutable = notes.ToImmutable();
            var summary = lastReply;

            // The accepted text is the validator's output, not the raw proposed YAML, and the old
            // document goes along for comparison.
            AcceptProposal(check.Text, ProposalName(proposed, candidate), proposed.Description,
                proposed.Changes, proposed.Evidence, proposed.Elements,
                rules, environment, answer, summary,
                immutable, document);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation raised with this token set is treated as cancelled; an
            // OperationCanceledException without it matches neither handler and propagates.
            Cancelled(snapshot);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Any other exception is logged and reported as a failed model call for the analyzer's
            // engine.
            _logger.LogWarning(error, "Setup assistant turn failed unexpectedly");
            Fail(new SetupFailure(SetupFailureKind.Failed, "The model call failed.")
            { Engine = analyzer.Engine }, userText, snapshot);
        }
    }
}
