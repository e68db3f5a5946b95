/*
 * Drives the drafting side of a workflow setup session. It offers the start choices, walks a
 * guided template through its questions and turns the filled template, a user template or a model
 * reply into a proposal. Template answers build up in the session state. Each answer calls
 * NextTemplateStepAsync again, which either asks the next question or fills the template and hands
 * the text to AcceptProposal. AcceptProposal parses and diffs the draft, collects evidence and
 * issues, stores the proposal in the snapshot and may ask for a missing connection. The remaining
 * helpers pick the engine and Claude profile for a model turn and shape the state when a turn
 * fails or yields no draft.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Model;
using Zensavex.Application.Services.Automation.Runs;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Application.Services.Automation.Setup;

public sealed partial class WorkflowSetupSession
{
    /// <summary>
    /// Scans from the end for the newest history line, then walks back over the unbroken run of
    /// history lines before it. The result is the id of the first line of that last run. Example:
    /// kinds [history, user, history, history] stop at index 3, step back to index 2 and return the
    /// id at 2. Returns null when there is no history line.
    /// </summary>
    private static string LastReadLineId(ImmutableArray<SetupMessage> messages)
    {
        // Null entries are skipped rather than dereferenced, so a sparse message array still
        // scans.
        static bool IsHistoryLine(SetupMessage message) =>
            message is not null && message.Kind == SetupMessageKind.Local && !message.IsQuestion && message.LocalKind == "history";

        for (var index = messages.Length - 1; index >= 0; index--)
        {
            if (!IsHistoryLine(messages[index]))
            {
                continue;
            }

            // Without this walk-back the id of the newest history line would be returned instead
            // of the start of its block.
            while (index > 0 && IsHistoryLine(messages[index - 1]))
            {
                index--;
            }

            return messages[index].Id;
        }

        return null;
    }

    /// <summary>
    /// Linear ordinal search. With duplicate ids the first match wins, and -1 means the id is
    /// absent.
    /// </summary>
    private static int IndexOf(ImmutableArray<SetupMessage> messages, string id)
    {
        for (var index = 0; index < messages.Length; index++)
        {
            if (string.Equals(messages[index].Id, id, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Builds the start question. Built-in templates come first, then up to four of the user's
    /// library templates in the order the library lists them, then the manual option. It also
    /// clears pending text and the busy state and moves the phase to TemplatePicking.
    /// </summary>
    private async Task OfferStartAsync(string message, CancellationToken ct)
    {
        var options = ImmutableArray.CreateBuilder<SetupOption>();
        options.AddRange(WorkflowBuiltInTemplates.All.Select(t => new SetupOption(BuiltInPrefix + t.Id, t.Name)));
        const int userTemplateLimit = 4;
        try
        {
            foreach (var template in (await _library.ListTemplatesAsync(ct).ConfigureAwait(false)).Take(userTemplateLimit))
            {
                // The option id is the prefix, the source, a slash and the template id.
                // BeginUserTemplateAsync splits it at the last slash, so a source may contain
                // slashes but a template id must not.
                options.Add(new SetupOption(UserTemplatePrefix + template.Source + "/" + template.TemplateId, template.Name));
            }
        }
        catch (IOException)
        {
            // The user's own templates are a convenience on top of the built-in ones; a library that cannot be read now does not block creating a workflow.
        }

        options.Add(new SetupOption(ManualOption, Texts.DescribeOption));
        AddMessage(SetupMessageKind.Local, message);
        Set(s => s with
        {
            PendingText = null,
            Snapshot = s.Snapshot with
            {
                Phase = SetupPhase.TemplatePicking,
                IsBusy = false,
                BusyText = null,
                Question = new SetupQuestion(StartSource, Texts.StartQuestion, options.ToImmutable(), false, true, StartSource)
            }
        }, raise: true);
    }

    /// <summary>
    /// Ids carrying the user-template prefix go to BeginUserTemplateAsync with the prefix stripped.
    /// A built-in id that Find does not know sends the user back to the start question.
    /// </summary>
    private async Task BeginTemplateAsync(string templateId, CancellationToken ct)
    {
        if (templateId.StartsWith(UserTemplatePrefix, StringComparison.Ordinal))
        {
            await BeginUserTemplateAsync(templateId[UserTemplatePrefix.Length..], ct).ConfigureAwait(false);
            return;
        }

        var template = WorkflowBuiltInTemplates.Find(templateId);
        if (template is null)
        {
            await OfferStartAsync(Texts.PickTemplate, ct).ConfigureAwait(false);
            return;
        }

        // Only these two templates are guided. Their TemplateStartId makes NextTemplateStepAsync
        // ask the fill-method question first, and it keeps the question sequence tied to the start
        // template even when TemplateId later switches.
        var guided = template.Id is "task-implementation" or "standup-digest";
        // Hints and answers are reset so a newly picked template never inherits answers given for
        // an earlier one.
        Set(s => s with { TemplateId = template.Id, TemplateStartId = guided ? template.Id : null, TemplateHints = ImmutableArray<SetupTemplateHint>.Empty, TemplateAnswers = ImmutableDictionary<string, ImmutableArray<string>>.Empty }, raise: true);
        await NextTemplateStepAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads a user template and accepts it at once as a proposal, with no questions asked. The
    /// slash must not be the first character, so the source part is never empty.
    /// </summary>
    private async Task BeginUserTemplateAsync(string reference, CancellationToken ct)
    {
        var slash = reference.LastIndexOf('/');
        WorkflowFileContent content = null;
        if (slash > 0)
        {
            try
            {
                content = await _library.ReadTemplateAsync(reference[..slash], reference[(slash + 1)..], ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or ArgumentException)
            {
                // A read failure is treated the same as a document that will not parse: the start
                // question is offered again.
                content = null;
            }
        }

        var document = content is null ? null : WorkflowDocuments.Parse(content.Text).Document;
        if (document is null)
        {
            await OfferStartAsync(Texts.PickTemplate, ct).ConfigureAwait(false);
            return;
        }

        var template = WorkflowDocuments.Render(WorkflowCopies.WithoutTemplate(document, null));
        var environment = await ReadEnvironmentAsync(ct).ConfigureAwait(false);
        // The proposal name falls back to the template id part of the reference when the graph has
        // no name.
        AcceptProposal(template, document.Graph.Name ?? reference[(slash + 1)..], document.Graph.Description, ImmutableArray<string>.Empty, ImmutableArray<SetupModelEvidence>.Empty, ImmutableArray<SetupProposedElement>.Empty, null, environment, null, null);
    }

    private async Task AnswerTemplateAsync(string questionId, ImmutableArray<string> values, CancellationToken ct)
    {
        // Choosing history records nothing. Because fill-method stays unanswered, the same
        // question remains open, and only a hint pointing to the history suggestion flow is
        // posted.
        if (questionId == "fill-method" && values.Contains("history"))
        {
            AddMessage(SetupMessageKind.Local, "Open Suggest answers from history to preview the summary before sending it.");
            return;
        }

        if (questionId == "fill-method")
        {
            // Any other fill-method answer calls Forget before it is stored.
            Forget();
        }

        // SetItem replaces an earlier answer to the same question, which is how a revised answer
        // overwrites the old one.
        var answers = _state.TemplateAnswers.SetItem(questionId, values);
        // For the task-implementation start, a lifecycle answer containing "full" selects the
        // jira-full-cycle skeleton and any other answer selects task-implementation. Other
        // templates keep their own id.
        var skeleton = _state.TemplateStartId == "task-implementation"
            ? answers.TryGetValue("lifecycle", out var how) && how.Contains("full")
                ? "jira-full-cycle"
                : "task-implementation"
            : _state.TemplateId;
        Set(s => s with { TemplateId = skeleton, TemplateAnswers = answers }, raise: true);
        await NextTemplateStepAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The order matters. The fill-method question comes first, then the full-cycle skeleton may be
    /// downgraded, then an unverified Jira project is probed, and only then is the next question
    /// asked or the template filled. No template id means no template flow is active, so nothing
    /// happens.
    /// </summary>
    private async Task NextTemplateStepAsync(CancellationToken ct)
    {
        var templateId = _state.TemplateId;
        if (templateId is null)
        {
            return;
        }

        var environment = await ReadEnvironmentAsync(ct).ConfigureAwait(false);
        var answers = _state.TemplateAnswers;
        if (_state.TemplateStartId is not null && !answers.ContainsKey("fill-method"))
        {
            // The history option is offered only when HasModel finds an installed engine.
            // Otherwise answering manually is the only choice.
            ShowTemplateQuestion(new SetupQuestion("fill-method", "How would you like to fill in this template?", HasModel ? [new SetupOption("history", "Suggest answers from history"), new SetupOption(ManualOption, "Answer myself")] : [new SetupOption(ManualOption, "Answer myself")], false, false, TemplateSource));
            return;
        }

        var context = TemplateContext(environment);
        if (_state.TemplateStartId == "task-implementation" && templateId == "jira-full-cycle")
        {
            // An empty repository answer yields null from FirstOrDefault, which is never in the
            // list, so it counts as unanswered.
            var answered = answers.TryGetValue("repository", out var repository) && context.CodeHostRepositories.Contains(repository.FirstOrDefault());
            if (!answered || context.JiraAccounts.Count == 0)
            {
                // Dropping the lifecycle answer removes the full-cycle choice together with the
                // skeleton it selected.
                answers = answers.Remove("lifecycle");
                templateId = "task-implementation";
                Set(s => s with { TemplateId = templateId, TemplateAnswers = answers }, raise: true);
                AddMessage(SetupMessageKind.Local, "The Jira account or repository connection changed. Choose how to hand off the manual task.");
            }
        }

        // The probe runs only for a non-empty project answer that has not yet been verified, so an
        // already verified project is not probed again.
        if (templateId == "jira-full-cycle"
            && answers.TryGetValue("project", out var project)
            && !project.IsDefaultOrEmpty && VerifiedFor(project[0]) is null)
        {
            var jira = TemplateJira(environment);
            if (jira is not null)
            {
                try
                {
                    await ProbeAsync(jira, project[0], SampleFor(project[0]), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    AddMessage(SetupMessageKind.Local, Texts.Cancelled, "stopped");
                    return;
                }
            }
        }

        // The context is read again after the possible downgrade and probe, so the next question
        // is chosen from the current state.
        context = TemplateContext(environment);
        // Guided templates are keyed on their start id, so both task skeletons share one question
        // sequence.
        var next = WorkflowSetupTemplates.Next(_state.TemplateStartId ?? templateId, answers, context, Texts);
        if (next is not null)
        {
            ShowTemplateQuestion(WithTemplateHints(next));
            return;
        }

        var text = WorkflowSetupTemplates.Fill(templateId, answers, context);
        var name = WorkflowBuiltInTemplates.Find(templateId).Name;
        var rules = WorkflowSetupTemplates.RulesOf(templateId, answers, context);
        var description = WorkflowDocuments.Parse(text).Document.Graph.Description;
        if (_state.TemplateStartId is not null)
        {
            if (_state.TemplateStartId == "standup-digest")
            {
                AddMessage(SetupMessageKind.Local, "Example using demonstration data\r\nYesterday — Fixed the retry limit (commit a1b2c3, 2 Dec).\r\nToday — Test the retry on staging (manual plan).\r\nBlockers — Waiting for a staging account (manual note).");
            }

            // Lists the answered field names the user can revise, in ordinal order, leaving out
            // fill-method because it is not a template field.
            AddMessage(SetupMessageKind.Local, "To revise an answer, type Change and a field name. Available fields are " + string.Join(", ", answers.Keys.Where(key => key != "fill-method").Order(StringComparer.Ordinal)) + ".");
        }

        AcceptProposal(text, name, description, ImmutableArray<string>.Empty, ImmutableArray<SetupModelEvidence>.Empty, ImmutableArray<SetupProposedElement>.Empty, rules, environment, null, null, TypedStatusWarnings(rules));
    }

    /// <summary>
    /// Checks the statuses a template's rules name against the Jira statuses already verified for their project — a typo would otherwise save and only fail when the tracker is first asked to move an issue.
    /// </summary>
    /// <returns>What to show the continued preview; empty when the project was not verified, or when every status matched.</returns>
    private ImmutableArray<string> TypedStatusWarnings(SetupRulesDraft rules)
    {
        // Statuses are null when there are no rules or the rules carry no statuses. In that case
        // no verification lookup happens.
        var body = rules?.Body.Statuses;
        var check = body is null ? null : VerifiedFor(rules.Project);
        if (check is null)
        {
            return ImmutableArray<string>.Empty;
        }

        // Matching ignores case and collapses duplicates. Example: names ["In Progress", "in
        // progress", "Doen"] checked against known ["In Progress", "Done"] give ["Doen"].
        var unknown = body.InProgress.Concat(body.Testing).Concat(body.Returned).Concat(body.Done)
            .Where(name => !check.KnownNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (unknown.Count == 0)
        {
            return ImmutableArray<string>.Empty;
        }

        // The detailed list goes to the conversation, and only the short warning is returned for
        // the preview.
        AddMessage(SetupMessageKind.Local, Texts.UnknownStatuses(check.ProjectKey, unknown), "checked");
        return [Texts.StatusesNotVerified];
    }

    /// <summary>
    /// Marks the element with this id as confirmed, then moves the question to the first element
    /// still unconfirmed, or clears it when none remain. Without a proposal nothing happens. An
    /// unknown id changes no element but still posts the confirmation line.
    /// </summary>
    private void ConfirmElement(string id)
    {
        var proposal = Snapshot.Proposal;
        if (proposal is null)
        {
            return;
        }

        var elements = proposal.Elements.Select(e => e.Id == id ? e with { Confirmed = true } : e).ToImmutableArray();
        var next = elements.FirstOrDefault(e => !e.Confirmed);
        Set(s => s with
        {
            Snapshot = s.Snapshot with
            {
                Proposal = proposal with { Elements = elements },
                Question = next is null ? null : ElementQuestion(next),
                Phase = SetupPhase.Proposing
            }
        }, raise: true);
        AddMessage(SetupMessageKind.Local, Texts.ElementConfirmed(id));
    }

    /// <summary>
    /// Whether a model turn is possible at all: the engine the session would use is actually installed.
    /// </summary>
    private bool HasModel => _model is not null && (Snapshot.Analyzer?.Engine ?? _model.AvailableEngine) is { } preferred && _model.InstalledEngines.Contains(preferred, StringComparer.Ordinal);

    /// <summary>
    /// The engine that will run the next model turn: the one already chosen, otherwise the model's available engine, which is then kept for the session.
    /// </summary>
    private SetupAnalyzer TurnAnalyzer()
    {
        if (Snapshot.Analyzer is { } analyzer)
        {
            return analyzer;
        }

        // With no model or no available engine, a claude analyzer is returned without being
        // stored, so the next call resolves the engine again.
        var preferred = _model?.AvailableEngine;
        if (preferred is null)
        {
            return new SetupAnalyzer("claude");
        }

        var chosen = new SetupAnalyzer(preferred);
        Set(s => s with { Snapshot = s.Snapshot with { Analyzer = chosen } }, raise: true);
        return chosen;
    }

    /// <summary>
    /// What a Claude analyzer resolved to: the config directory of a chosen profile, and the profile's name for the progress line and for reporting which one failed.
    /// </summary>
    /// <returns>nulls when there is nothing to choose between; null when a profile was chosen but the profile list could not be read.</returns>
    private async Task<AnalyzerProfile> ProfileOfAsync(SetupAnalyzer analyzer, CancellationToken ct)
    {
        // Non-Claude analyzers have no profiles. A missing profile service or an empty profile
        // list also gives both values as null.
        if (!analyzer.IsClaude)
        {
            return new AnalyzerProfile(null, null);
        }

        try
        {
            using var scope = _scopes.CreateScope();
            if (scope.ServiceProvider.GetService<IClaudeProfileService>() is not { } profiles)
            {
                return new AnalyzerProfile(null, null);
            }

            var all = await profiles.ListAsync(ct).ConfigureAwait(false);
            if (all.Count == 0)
            {
                return new AnalyzerProfile(null, null);
            }

            // A chosen id that matches a listed profile yields that profile's directory and name.
            // An unmatched id falls through to the default profile.
            if (analyzer.ClaudeProfileId is { } chosen && all.FirstOrDefault(p => p.Id == chosen) is { } named)
            {
                return new AnalyzerProfile(named.ConfigDirectory, named.Name);
            }

            // The default profile contributes only its name. The directory stays null.
            var defaultProfile = await profiles.GetDefaultAsync(ct).ConfigureAwait(false);
            return new AnalyzerProfile(null, defaultProfile.Name);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "Setup assistant: the Claude profiles could not be read");
            return analyzer.ClaudeProfileId is null ? new AnalyzerProfile(null, null) : null;
        }
    }

    /// <summary>
    /// Reads what effort the analyzer is configured with and shows it on the current progress line, if there is one.
    /// </summary>
    private async Task CaptureEffortAsync(SetupAnalyzer analyzer, CancellationToken ct)
    {
        // Without an effort reader the progress line is left unchanged.
        if (_effort is null)
        {
            return;
        }

        string detail;
        try
        {
            detail = await _effort.ReadAsync(analyzer, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogDebug("The setup analyzer's configured effort could not be read");
            detail = "Effort: CLI default";
        }

        // The label is applied only while a progress line exists, and the change is made with
        // raise: false.
        Set(s => s.Snapshot.Progress is { } progress ? s with { Snapshot = s.Snapshot with { Progress = progress with { EffortLabel = detail } } } : s, raise: false);
    }

    /// <summary>
    /// Builds the failure shown after a model turn. The engine named by the response wins over the
    /// analyzer's engine. A not-signed-in failure from claude names the profile when one is known.
    /// For not-installed and not-signed-in failures, the first other installed engine is offered as
    /// an alternative.
    /// </summary>
    private static SetupFailure TurnFailure(HeadlessModelResponse response, SetupAnalyzer analyzer, AnalyzerProfile profile, IReadOnlyList<string> installed)
    {
        var kind = Map(response.Failure);
        var engine = string.IsNullOrWhiteSpace(response.Engine) ? analyzer.Engine : response.Engine;
        var named = engine == "claude";
        var detail = kind == SetupFailureKind.NotLoggedIn
            ? named && profile.Name is { } name
                ? "It reports that the " + name + " profile isn't signed in. Sign in to that profile, then try again."
                : "It reports that it isn't signed in. Sign in to " + SetupTexts.EngineName(engine) + ", then try again."
            : response.Detail ?? DefaultDetail(response.Failure);
        return new SetupFailure(kind, detail)
        {
            Engine = engine,
            ProfileName = named ? profile.Name : null,
            ClaudeConfigDir = named ? profile.ConfigDirectory : null,
            Alternative = kind is SetupFailureKind.NotInstalled or SetupFailureKind.NotLoggedIn ? installed.FirstOrDefault(e => e != engine) : null
        };
    }

    /// <summary>
    /// Turns draft text into the current proposal. A caller may pass previousDocument; otherwise
    /// the previous proposal's YAML is parsed again, and the first proposal has an empty diff. The
    /// revision counts up from the previous proposal, so the first one is revision 1.
    /// </summary>
    private void AcceptProposal(string text, string name, string description, ImmutableArray<string> changes, ImmutableArray<SetupModelEvidence> evidence, ImmutableArray<SetupProposedElement> elements, SetupRulesDraft rules, SetupEnvironment environment, SetupModelAnswer answer, string reply, ImmutableArray<string> warnings = default, WorkflowDocument previousDocument = null)
    {
        var document = WorkflowDocuments.Parse(text).Document;
        var previous = Snapshot.Proposal;
        previousDocument ??= previous is null ? null : WorkflowDocuments.Parse(previous.Yaml).Document;
        var diff = previousDocument is null ? ImmutableArray<WorkflowProposalChange>.Empty : WorkflowProposalDiff.Between(previousDocument, document);
        var resolved = RunCollections.OrEmpty(evidence).Select(Resolve).ToImmutableArray();
        var selected = Snapshot.Discovery?.Idea;
        // When a discovery idea is selected and a digest is available, the model's evidence is
        // replaced. Each of the idea's facts yields one git-scoped item per example id plus one
        // for the fact itself, without repeats, and each item uses the example's text or else the
        // fact's name.
        if (selected is not null && Digest is { } read)
        {
            resolved = read.Model.Facts.Where(fact => selected.FactIds.Contains(fact.Id))
                .SelectMany(fact => fact.ExampleIds.Concat([fact.Id])
                    .Where(id => id is not null)
                    .Distinct(StringComparer.Ordinal)
                    .Select(id => new SetupEvidence(fact.Name, id, read.Examples.TryGetValue(id, out var example) ? example.Text : fact.Name, read.ProjectNames.GetValueOrDefault(fact.Project ?? "", fact.Project), "git")))
                .ToImmutableArray();
        }

        // In history mode the proposal counts as data-only when every evidence item is git-scoped,
        // which also holds when there is no evidence.
        var dataOnly = Snapshot.Mode == SetupMode.History && !resolved.Any(item => item.Scope != "git");
        var needed = ElementsNeeded(document, elements, previous);
        // A default warnings array means the caller passed none, so a fresh builder is used
        // instead of copying.
        var issues = warnings.IsDefault ? ImmutableArray.CreateBuilder<string>() : warnings.ToBuilder();
        foreach (var element in RunCollections.OrEmpty(elements))
        {
            // Problems are reported only for elements that are not still waiting in the needed
            // list, since those are raised as questions instead.
            if (LocalElementStore.Problem(element.ToElement()) is { } problem
                && needed.All(node => node.Id != element.Id))
            {
                issues.Add("local." + element.Id + ": " + problem);
            }
        }

        // The last answered question is attached only when this diff touched its node.
        var answeredHere = _state.LastAnswered is { } asked && WorkflowProposalDiff.TouchedNodes(diff).Contains(asked.NodeId) ? asked : null;
        // Rules fall back to the previous proposal's rules when this draft brings none.
        var proposal = new SetupProposal(name, description, text, RunCollections.OrEmpty(changes), diff, resolved, dataOnly, issues.ToImmutable(), needed, rules ?? previous?.Rules, (previous?.Revision ?? 0) + 1) { RepositoryWarnings = environment.RepositoryWarnings(document), Answered = answeredHere };
        if (reply is not null)
        {
            AddMessage(SetupMessageKind.Assistant, reply);
        }

        foreach (var change in diff)
        {
            AddMessage(SetupMessageKind.Local, ChangeLine(change), "changed");
        }

        var question = answer?.Question is { } modelQuestion ? ModelQuestion(modelQuestion, document) : null;
        // A needed element's question takes precedence over a question from the model.
        var next = needed.FirstOrDefault();
        if (next is not null)
        {
            question = ElementQuestion(next);
        }

        Set(s => s with
        {
            Snapshot = s.Snapshot with
            {
                Proposal = proposal,
                Phase = SetupPhase.Proposing,
                IsBusy = false,
                BusyText = null,
                Question = question,
                Progress = null,
                Current = null
            }
        }, raise: true);

        var connection = answer?.Connection;
        // A connection the model asks for is used only while it is not yet connected. Otherwise
        // the document's next missing connection is requested.
        var missing = connection is not null && !environment.IsConnected(connection.Kind) ? connection.Kind : NextMissingConnection(document, environment);
        if (missing is not null)
        {
            NeedConnection(missing, connection?.Reason is { Length: > 0 } why ? why : Texts.ConnectionNeeded(missing), connection?.ProjectKey ?? ProjectKeyOf(document, rules), connection?.SampleIssue);
        }
    }

    /// <summary>
    /// Node changes use the trimmed node name, or the id when the name is blank. Changes without a
    /// node describe workflow-level fields.
    /// </summary>
    private string ChangeLine(WorkflowProposalChange change)
    {
        var name = string.IsNullOrWhiteSpace(change.NodeName) ? change.NodeId : change.NodeName.Trim();
        return change switch
        {
            { NodeId: not null, Kind: WorkflowProposalChangeKind.Added } => Texts.StepAdded(name),
            { NodeId: not null, Kind: WorkflowProposalChangeKind.Removed } => Texts.StepRemoved(name),
            { NodeId: not null } => Texts.StepChanged(name),
            _ => Texts.WorkflowChanged(change.Fields)
        };
    }

    /// <summary>
    /// With no previous proposal this does nothing, not even posting the reply. Otherwise it posts
    /// the reply and the gave-up line, restores the earlier question if none is open, clears the
    /// busy state and settles on the earlier stable phase.
    /// </summary>
    private void GaveUp(string reply, SetupProposal previous, SetupSnapshot before)
    {
        if (reply is not null && previous is not null)
        {
            AddMessage(SetupMessageKind.Assistant, reply);
        }

        if (previous is null)
        {
            return;
        }

        AddMessage(SetupMessageKind.Local, Texts.RepairGaveUp);
        Set(s => s with { Snapshot = s.Snapshot with { Question = s.Snapshot.Question ?? before.Question } }, raise: true);
        NoNewDraft(null);
        Settle(StablePhase(before));
    }

    /// <summary>
    /// Leaves the draft untouched and clears the busy and progress state. The open question is kept
    /// unless a decision is passed, in which case a blocked question for that decision replaces it.
    /// </summary>
    private void NoNewDraft(SetupDecision answered) => Set(s => s with
    {
        Snapshot = s.Snapshot with
        {
            Phase = StablePhase(s.Snapshot),
            IsBusy = false,
            BusyText = null,
            Question = answered is null ? s.Snapshot.Question : BlockedQuestion(answered),
            Progress = null,
            Current = null
        }
    }, raise: true);
}
