namespace Zensavex.Application.Services.Automation.Setup;

using System.Collections.Immutable;
using System.Text.Json;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.Automation.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// The setup assistant for one open window. It reads the agent history, asks the local
/// model what the work actually is, and proposes the workflow file and the offer to
/// write it.
/// </summary>
/// <remarks>
/// <para>
/// Its output is candidate text: it writes nothing until the caller saves, and a new
/// workflow is saved through
/// <see cref="IWorkflowLibraryService.CreateFromTextAsync(string, string?)"/>, which
/// ordinary validation then checks. An edited workflow replaces the file it was read from.
/// </para>
/// <para>
/// One turn runs at a time. Every entry point takes the lock; <see cref="UseAnalyzer"/>,
/// <see cref="StartOver"/> and saving give up at once when a turn already holds it.
/// </para>
/// </remarks>
public sealed partial class WorkflowSetupSession
{
    private const string Purpose = "setup";

    /// <summary>Where a proposal came from.</summary>
    private const string StartSource = "start";
    private const string TemplateSource = "template";
    private const string ElementSource = "element";
    private const string ModelSource = "model";
    private const string ManualOption = "manual";

    private const string BuiltInPrefix = "template:";
    private const string UserTemplatePrefix = "user:";
    private const string CreateOption = "create";
    private const string AgentOption = "agent";

    /// <summary>How many skills one listing may carry; a fleet has more, and most are noise to a model that is choosing one.</summary>
    private const int MaxSkills = 60;

    /// <summary>How many user templates one offer names.</summary>
    private const int MaxUserTemplates = 4;

    private readonly IServiceScopeFactory _scopes;
    private readonly IHistoryDigestService _digests;
    private readonly IIssueTrackerService _tracker;
    private readonly IRunCapabilityCatalog _catalog;
    private readonly IProjectRulesStore _rules;
    private readonly LocalElementStore _elements;
    private readonly IWorkflowLibrary _library;
    private readonly WorkflowSetupStore _store;
    private readonly TimeProvider _time;
    private readonly IHeadlessModel _model;
    private readonly ISetupAnalyzerEffort _effort;
    /// <summary>
    /// This is a single permit, so only one turn, save or analyzer change holds the session at a
    /// time. Every public entry point goes through it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ILogger _logger;
    private readonly string _timeZone;

    private SetupSessionState _state;
    private HistoryDigestOutcome? _outcome;
    private HistoryDigestFacts? _facts;

    /// <summary>true once the agent preview drove the turn on screen, so a proposal built on it names it.</summary>
    private bool _previewed;
    private ReadLine? _readLine;
    /// <summary>
    /// These are the engines the current history text has been handed to. It starts empty and is
    /// cleared whenever the text behind it changes, so the read line can say "collected" until a
    /// pass has actually seen it.
    /// </summary>
    private ImmutableArray<string> _sentTo = ImmutableArray<string>.Empty;
    /// <summary>
    /// This is set when the next history read should use the smaller budget. Hold and Forget both
    /// reset it, so a shrink applies to one gather only.
    /// </summary>
    private bool _shrinkNext;
    private int? _shrinkFrom;
    private const string DiscoverySource = "discovery";
    private HistoryDigestOutcome? _discoveryPreview;
    private const string HintSchema =
        """{"type":"object","properties":{"suggestions":{"type":"array","items":{"type":"object","properties":{"field":{"type":"string"},"value":{"type":"string"},"exampleId":{"type":"string"}},"required":["field","value","exampleId"],"additionalProperties":false}}},"required":["suggestions"],"additionalProperties":false}""";

    public WorkflowSetupSession(
        IServiceScopeFactory scopes,
        IHistoryDigestService digests,
        IIssueTrackerService tracker,
        IRunCapabilityCatalog catalog,
        IProjectRulesStore rules,
        LocalElementStore elements,
        IWorkflowLibrary library,
        WorkflowSetupStore store,
        TimeProvider time,
        IHeadlessModel model,
        ILogger<WorkflowSetupSession>? logger = null,
        string? timeZone = null,
        ISetupAnalyzerEffort? effort = null)
    {
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _digests = digests ?? throw new ArgumentNullException(nameof(digests));
        _tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
        _elements = elements ?? throw new ArgumentNullException(nameof(elements));
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _model = model;
        // The effort is optional and may stay null.
        _effort = effort;
        _logger = logger ?? NullLogger<WorkflowSetupSession>.Instance;
        // Without a zone given, the machine's local zone id is used.
        _timeZone = timeZone ?? TimeZoneInfo.Local.Id;
        // The session resumes whatever the store last held, so reopening the window picks up the
        // conversation where it stopped. StartOver clears that store again.
        _state = Restore(_store.Load());
    }

    /// <summary>The current state. Read anywhere; it is one immutable value.</summary>
    public SetupSnapshot Snapshot => Volatile.Read(ref _state).Snapshot;

    public event EventHandler? Changed;

    private SetupTexts Texts => SetupTexts.For(_state.Snapshot.Language);

    private HistoryDigest? Digest => _outcome?.Digest;

    /// <summary>The preview the toolbar shows next to the report toggle.</summary>
    public Task<HistoryDigestOutcome> BuildPreviewAsync(CancellationToken ct)
        => _digests.BuildAsync(null, ct);

    /// <summary>Describe the workflow yourself, with the analyzer.</summary>
    public Task StartManualAsync(CancellationToken ct) => StartManualAsync(null, ct);

    public Task StartManualAsync(SetupAnalyzer? analyzer, CancellationToken ct) =>
        Exclusive(() =>
        {
            Reset(SetupMode.Manual, analyzer);
            BeginManual();
            return Task.CompletedTask;
        });

    /// <summary>
    /// Open from a library template. The author retargets it in words.
    /// </summary>
    public Task StartFromTemplateAsync(string templateId, CancellationToken ct) =>
        StartFromTemplateAsync(templateId, null, ct);

    public Task StartFromTemplateAsync(string templateId, SetupAnalyzer? analyzer, CancellationToken ct) =>
        Exclusive(async () =>
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(templateId);
            Reset(SetupMode.Template, analyzer);
            await BeginTemplateAsync(templateId, ct).ConfigureAwait(false);
        });

    /// <summary>Adjust a saved workflow. Nothing is gathered and nothing runs - the assistant reads the file and replaces it.</summary>
    public Task StartEditingAsync(string workflowId, CancellationToken ct) => StartEditingAsync(workflowId, null, ct);

    public Task StartEditingAsync(string workflowId, SetupAnalyzer? analyzer, CancellationToken ct) =>
        Exclusive(async () =>
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);
            Reset(SetupMode.Editing, analyzer);

            WorkflowFileContent? content;
            try { content = await _library.ReadAsync(workflowId, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or ArgumentException) { content = null; }

            // A file that is missing, unreadable or that does not parse gives a null document
            // here. All three end in the same failure rather than an empty proposal.
            var document = content is null ? null : WorkflowDocuments.Parse(content.Text).Document;
            if (document is null)
            {
                Set(s => s with { Snapshot = s.Snapshot with
                {
                    Phase = SetupPhase.Failed,
                    Failure = new SetupFailure(SetupFailureKind.Failed, "Only a workflow that opens can be edited with the assistant."),
                } });
                return;
            }

            // A graph without a name falls back to the id, so the proposal and the opening message
            // always have something to show.
            var name = string.IsNullOrWhiteSpace(document.Graph.Name) ? workflowId : document.Graph.Name;
            var environment = await ReadEnvironmentAsync(ct).ConfigureAwait(false);
            var proposal = new SetupProposal(
                Name: name,
                Description: document.Graph.Description,
                Yaml: content!.Text,
                Changes: ImmutableArray<string>.Empty,
                Diff: ImmutableArray<WorkflowProposalChange>.Empty,
                Evidence: ImmutableArray<SetupEvidence>.Empty,
                Unverified: false,
                Warnings: ImmutableArray<string>.Empty,
                Elements: ImmutableArray<SetupProposedElement>.Empty,
                Rules: null!,
                Revision: 0)
            {
                RepositoryWarnings = environment.RepositoryWarnings(document),
            };

            // The hash the file was read at goes in now, not at save: the assistant spends minutes
            // before saving, and a write on top of that would be stamped over edits made meanwhile.
            Set(s => s with
            {
                EditingHash = content.Stamp.Hash,
                Snapshot = s.Snapshot with { Phase = SetupPhase.Proposing, Proposal = proposal, EditingId = workflowId },
            });
            AddMessage(SetupMessageKind.Local, Texts.EditingStarted(name), key: "opened");
        });

    /// <summary>
    /// Pick which model the passes on screen run through; the next turn uses the new engine.
    /// Refused while a turn holds the lock.
    /// </summary>
    public bool UseAnalyzer(SetupAnalyzer analyzer)
    {
        ArgumentNullException.ThrowIfNull(analyzer);
        // Wait(0) refuses rather than queues. A change asked for mid-turn would otherwise land
        // under a turn that already picked its engine.
        if (!_gate.Wait(0)) return false;
        try
        {
            if (analyzer != Snapshot.Analyzer)
                Set(s => s with { Snapshot = s.Snapshot with { Analyzer = analyzer } });
            return true;
        }
        finally { _gate.Release(); }
    }

    // Typed text answers the open template or discovery question, revises with "Change <question>",
    // or else joins the transcript and goes to the model as the user's words.
    public Task SendAsync(string text, CancellationToken ct) =>
        Exclusive(() => AnswerAsync(text, ct));

    public Task ChooseAsync(string questionId, IReadOnlyList<string> optionIds, CancellationToken ct) =>
        Exclusive(async () =>
        {
            // A choice on a question that is no longer shown comes from a handler captured on an
            // element the last render tore down. Running it would commit an answer nobody saw and
            // rebuild on it, so it is dropped before it touches anything.
            var question = Snapshot.Question;
            if (question is null || question.AnswerId != questionId) return;

            // A start or template question picks the start or fills the template; it is no model turn.
            // So is a discovery question but the goal (whose answer is the model turn that lists the
            // ideas): picking an idea, answering its questions and confirming its draft.
            if (question.Source is StartSource or TemplateSource
                || question.Source == DiscoverySource && question.Id != DiscoverySource + ".goal")
            {
                await AnswerOptionsAsync(questionId, optionIds, ct).ConfigureAwait(false);
                return;
            }

            if (question.AllowsSeveralAnswers)
            {
                var chosen = optionIds ?? [];
                var known = question.Parts.SelectMany(p => p.Options)
                    .Select(o => o.Id).ToHashSet(StringComparer.Ordinal);
                // Several answers must include at least one, and every id must belong to this
                // question. Any stray id cancels the whole answer rather than keeping the valid
                // part.
                if (chosen.Count == 0 || chosen.Any(id => !known.Contains(id)))
                {
                    AddMessage(SetupMessageKind.Local, Texts.Cancelled, key: "stopped");
                    return;
                }
                foreach (var asked in question.Parts)
                {
                    // Option ids carry their part's id and a dot as a prefix, which is how each
                    // part's picks are echoed back under its own label. A part with none echoes
                    // the no-answers text instead.
                    var picked = asked.Options
                        .Where(o => o.Id.StartsWith(asked.Part.Id + ".", StringComparison.Ordinal)
                            && chosen.Contains(o.Id))
                        .Select(o => o.LabelNumber?.ToString() ?? o.Label)
                        .ToArray();
                    AddMessage(SetupMessageKind.User, picked.Length == 0
                        ? Texts.NoAnswers(asked.Part.Label)
                        : asked.Part.Label + ": " + string.Join(", ", picked), key: "asked:" + asked.Part.Id);
                }
                await ModelTurnAsync(null, ct, question, optionIds).ConfigureAwait(false);
                return;
            }

            // A single-answer question has exactly one part; Single throws if it has none or more.
            var part = question.Parts.Single();
            var chosenId = optionIds is { Count: > 0 } ? optionIds[0] : null;
            if (part.Restated)
            {
                if (!part.Options.Any(o => string.Equals(o.Id, chosenId, StringComparison.Ordinal)))
                {
                    AddMessage(SetupMessageKind.Local, Texts.Cancelled, key: "stopped");
                    return;
                }
                ApplyCaptures(questionId, part);
                AddMessage(SetupMessageKind.User, questionId);
                await ModelTurnAsync(null, ct, question, [chosenId!]).ConfigureAwait(false);
                return;
            }
            var option = part.Options.FirstOrDefault(o => o.Id == chosenId);
            if (option is null)
            {
                AddMessage(SetupMessageKind.Local, Texts.Cancelled, key: "stopped");
                return;
            }

            if (option.Id == StartSetupQuestion.ConnectionOption)
            {
                // The connection sheet is only honoured for the id it was asked under. After
                // StartOver or a newer question, the stored question no longer matches and the
                // choice is dropped.
                var connection = questionId == _state.ConnectionAskedId ? _state.ConnectionQuestion : null;
                if (connection is null)
                {
                    AddMessage(SetupMessageKind.Local, Texts.Cancelled, key: "stopped");
                    return;
                }

                // The chosen kind has to be in the row this sheet was opened from. Without this a message handler finishing after StartOver,
                // or a control that instance never showed, would still walk the user into setting a system up.
                if (!connection.Options.Any(o => string.Equals(o.Id, option.Label, StringComparison.Ordinal)))
                {
                    AddMessage(SetupMessageKind.Local, Texts.Cancelled, key: "stopped");
                    return;
                }

                // Creating an element restarts the build from the text that raised the question.
                // Without that text there is nothing to rebuild from, so the choice is cancelled.
                if (string.Equals(option.Label, VerificationIntake.CreateElement, StringComparison.Ordinal))
                {
                    var trigger = question.TranscriptText;
                    if (trigger is null)
                    {
                        AddMessage(SetupMessageKind.Local, Texts.Cancelled, key: "stopped");
                        return;
                    }

                    AddMessage(SetupMessageKind.User, questionId);
                    // The pending connection question and the check destinations are cleared
                    // before the model turn. The rebuilt proposal would otherwise still carry the
                    // old sheet.
                    Set(s => s with
                    {
                        ConnectionQuestion = null,
                        ConnectionAskedId = null,
                        CheckSentTo = ImmutableArray<string>.Empty,
                        Snapshot = s.Snapshot with
                        {
                            Phase = SetupPhase.Proposing,
                            Question = null,
                            Progress = new SetupProgress(SetupProgressStage.Drafting, _time.GetUtcNow(), s.Snapshot.Analyzer ?? TurnAnalyzer(), s.Snapshot.DigestFacts ?? _facts!),
                        },
                    });
                    AddMessage(SetupMessageKind.System, Texts.Building, key: "building-step:0", busy: true);
                    await ModelTurnAsync(trigger, ct).ConfigureAwait(false);
                    return;
                }

                if (string.Equals(option.Label, VerificationIntake.AskAgent, StringComparison.Ordinal))
                {
                    AddMessage(SetupMessageKind.User, questionId);
                    Set(s => s with
                    {
                        ConnectionQuestion = null,
                        ConnectionAskedId = null,
                        CheckSentTo = ImmutableArray<string>.Empty,
                        Snapshot = s.Snapshot with
                        {
                            Phase = SetupPhase.Proposing,
                            Question = null,
                            Progress = new SetupProgress(SetupProgressStage.Drafting, _time.GetUtcNow(), s.Snapshot.Analyzer ?? TurnAnalyzer(), s.Snapshot.DigestFacts ?? _facts!),
                        },
                    });
                    AddMessage(SetupMessageKind.System, Texts.Building, key: "building-step:0", busy: true);
                    await ModelTurnAsync(null, ct).ConfigureAwait(false);
                    return;
                }

                // Any other kind opens the connection help for that system. The asked id is
                // cleared, so the same sheet cannot be answered twice.
                Set(s => s with { ConnectionAskedId = null, Snapshot = s.Snapshot with
                {
                    Phase = SetupPhase.Connecting,
                    Connection = SetupConnections.Help(option.Label, Texts.ConnectionNeeded(option.Label), null, null, null),
                } });
                return;
            }

            ApplyCaptures(questionId, part);
            AddMessage(SetupMessageKind.User, option.LabelNumber?.ToString() ?? option.Label);
            await ModelTurnAsync(null, ct, question, optionIds).ConfigureAwait(false);
        });

    public Task ConnectionChangedAsync(CancellationToken ct) =>
        Exclusive(async () =>
        {
            var help = Snapshot.Connection;
            if (help is null) return;
            var environment = await ReadEnvironmentAsync(ct).ConfigureAwait(false);
            if (!environment.IsConnected(help.Kind))
            {
                AddMessage(SetupMessageKind.Local, Texts.StillNotConnected(help.Kind));
                return;
            }

            AddMessage(SetupMessageKind.Local, Texts.Connected(help.Kind));
            // The phase stored when the sheet opened wins. Without one, a session holding a
            // proposal goes on to saving and one without goes to the check.
            var resume = _state.ConnectionReturn
                ?? (Snapshot.Proposal is not null ? SetupPhase.Saving : SetupPhase.Check);
            Set(s => s with
            {
                ConnectionReturn = null,
                Snapshot = s.Snapshot with { Connection = null, Phase = resume },
            });

            // Asking the link is the point of setting it up, so do not leave that to a
            // second button the user would never think to press.
            var proposal = Snapshot.Proposal;
            var document = proposal is not null ? WorkflowDocuments.Parse(proposal.Yaml).Document : null;
            if (proposal is not null && document is not null)
            {
                Verification verified;
                // A cancelled check leaves verified null. It then falls through to marking the
                // statuses unverified rather than leaving them shown as checked.
                try { verified = await VerifyStatusesAsync(document!, proposal.Rules, help.ProjectKey, help.SampleIssue, environment, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    AddMessage(SetupMessageKind.Local, Texts.Cancelled, key: "stopped");
                    verified = null!;
                }
                // The model is asked to repair only when the link answered and named states it
                // does not know. A failed or absent answer just marks the statuses unverified.
                if (verified is not null && verified.Unknown.Length > 0 && verified.Check is { } rejected)
                {
                    // A state the link refused goes back to the model to repair, rather than
                    // leaving one button that just refuses again.
                    await ModelTurnAsync(null, ct, StatusRepair(rejected, verified.Unknown)).ConfigureAwait(false);
                    return;
                }
                if (verified is null || verified.Check is { Ok: false })
                    MarkStatusesNotVerified();
                // Only one missing connection is raised at a time. The next is asked for after
                // this one is connected.
                var missing = NextMissingConnection(document, environment);
                if (missing is not null)
                    NeedConnection(missing, Texts.ConnectionNeeded(missing), null, null);
            }
            else if (help.Kind == "jira" && help.ProjectKey is { } projectKey
                     && environment.Jira(DigestJiraHosts()) is { } account)
            {
                try { await ProbeAsync(account, projectKey, help.SampleIssue, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    AddMessage(SetupMessageKind.Local, Texts.Cancelled, key: "stopped");
                }
            }
        });

    public Task<WorkflowCreationResult> SaveAsync() => SaveCoreAsync(asCopy: false);

    /// <summary>
    /// Keep both files: the draft goes in under a new name and the opened file is left
    /// as it is. Allowed over a change made on disk - the file under the original name
    /// is left exactly as it now stands.
    /// </summary>
    public Task<WorkflowCreationResult> SaveAsCopyAsync() => SaveCoreAsync(asCopy: true);

    public Task RetryAsync(CancellationToken ct) => Exclusive(() => RetryCoreAsync(null, ct));

    /// <summary>
    /// Build the same setup on another model.
    /// </summary>
    public Task RetryWithAsync(SetupAnalyzer analyzer, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(analyzer);
        return Exclusive(() => RetryCoreAsync(analyzer, ct));
    }

    private async Task RetryCoreAsync(SetupAnalyzer? other, CancellationToken ct)
    {
        var failure = Snapshot.Failure;
        if (failure is null) return;
        // A model the runner can no longer reach is one the run can never be handed either, however well it can be reached from here.
        if (other is not null && other.Runner is not AgentRunner.ClaudeCode and not AgentRunner.OpenCode)
        {
            // The retry stays on the current analyzer and says why. Editing adds a second note,
            // since an edit then runs on the agent.
            other = null;
            AddMessage(SetupMessageKind.Local, HeadlessExecutableResolver.IsOpenCode(Snapshot.Analyzer.Model)
                ? Texts.UnusableRetryModelOpenCode : Texts.UnusableRetryModel, key: "retry-runner");
            if (Snapshot.Mode == SetupMode.Editing)
                AddMessage(SetupMessageKind.Local, Texts.EditingOnAgent, key: "editing-runner");
        }
        // The StartOver retry is matched before any kind. A failure that asks for a fresh start
        // gets one whatever its kind.
        switch (failure.Kind, failure.Retry)
        {
            case (_, SetupRetry.StartOver):
                Set(s => s with { Snapshot = s.Snapshot with { Failure = null, Question = null } });
                await ModelTurnAsync(null, ct, targetOverride: other).ConfigureAwait(false);
                return;
            case (SetupFailureKind.Connection, _):
                Set(s => s with { Snapshot = s.Snapshot with { Failure = null, Phase = SetupPhase.Connecting } });
                return;
            case (SetupFailureKind.NoStatement, _):
                // The identifiers are already known, so the check runs again - it does not
                // read the history a second time.
                ArgumentNullException.ThrowIfNull(_outcome);
                // Previewed is reset, because a retried check no longer rests on what the toolbar
                // showed.
                Hold(_outcome!, previewed: false);
                Set(s => s with { Snapshot = s.Snapshot with { Failure = null, Phase = SetupPhase.Analyzing } });
                await VerifyAsync(_outcome!, ct).ConfigureAwait(false);
                return;
            case (SetupFailureKind.Aborted, _):
                // The history was already gathered once, so the model goes straight
                // back to work on it.
                Set(s => s with { Snapshot = s.Snapshot with { Failure = null, Phase = SetupPhase.Proposing } });
                await ModelTurnAsync(null, ct, targetOverride: other).ConfigureAwait(false);
                return;
            case (SetupFailureKind.HistoryMissing, _):
                ArgumentNullException.ThrowIfNull(_outcome);
                Hold(_outcome!, previewed: false);
                await AnalyzeHistoryAsync(null, ct).ConfigureAwait(false);
                return;
            case (SetupFailureKind.Discovery, _):
                Set(s => s with { Snapshot = s.Snapshot with { Failure = null, Phase = SetupPhase.Analyzing } });
                await ModelTurnAsync(null, ct, targetOverride: other).ConfigureAwait(false);
                return;
            default:
                Set(s => s with { Snapshot = s.Snapshot with { Failure = null, Phase = SetupPhase.Analyzing, Progress = OutcomeProgress(_outcome) } });
                // The text the failed turn was sent with is sent again. With none pending, the
                // turn runs on the history alone.
                await ModelTurnAsync(_state.PendingText, ct, targetOverride: other).ConfigureAwait(false);
                return;
        }
    }

    public void StartOver()
    {
        if (!_gate.Wait(0)) return;
        try
        {
            Forget();
            // The state is swapped in one write, so readers of Snapshot see either the old session
            // or the empty one. They never see a mix.
            Volatile.Write(ref _state, SetupSessionState.Empty);
            _store.Clear();
        }
        finally { _gate.Release(); }
        // Changed is raised after the lock is released, so a handler that calls back into the
        // session is not refused as busy.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task<WorkflowCreationResult> SaveCoreAsync(bool asCopy)
    {
        // A save during a turn is refused rather than queued. Saving after the turn would write a
        // draft the user may not have seen.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
            return WorkflowCreationResult.Refused(SetupSnapshot.SaveBlockReason(SetupSaveBlock.Busy));
        try
        {
            // Re-read under the lock: the handler that enabled Save may have run a turn since.
            var snapshot = Snapshot;
            if (!(asCopy ? snapshot.CanSaveCopy : snapshot.CanSave) || snapshot.Proposal is not { } proposal)
            {
                // With nothing else blocking, a refused copy means the edit has not changed on
                // disk, which is the only case a copy is for.
                var reason = asCopy && snapshot.SaveBlocked == SetupSaveBlock.None
                    ? "Only an edited workflow whose file changed on disk is saved as a copy."
                    : SetupSnapshot.SaveBlockReason(snapshot.SaveBlocked);
                return WorkflowCreationResult.Refused(reason ?? "The draft can't be saved now.");
            }

            var editing = snapshot.Mode == SetupMode.Editing && snapshot.EditingId is not null && !asCopy;
            string id;
            WorkflowFileStamp? stamp;
            if (editing)
            {
                var written = await _library.ReplaceAsync(
                    snapshot.EditingId!,
                    await WithFileKeysAsync(snapshot.EditingId!, proposal.Yaml).ConfigureAwait(false),
                    _state.EditingHash ?? "").ConfigureAwait(false);
                if (written!.Outcome == WorkflowWriteOutcome.Conflict)
                {
                    // The file moved since it was read. Saving is held, but the
                    // copy beside it is still offered.
                    Set(s => s with { Snapshot = s.Snapshot with { CanSaveAsCopy = true } });
                    return WorkflowCreationResult.Refused(SetupSnapshot.SaveBlockReason(SetupSaveBlock.ChangedOnDisk));
                }
                if (!written.IsWritten)
                    return WorkflowCreationResult.Refused("Zensavex could not write the workflow file.");
                id = snapshot.EditingId!;
                stamp = written.Stamp;
                // The new hash replaces the old one. A further save of the same edit then compares
                // against what was just written, not against the first read.
                Set(s => s with { EditingHash = written.Stamp?.Hash ?? s.EditingHash });
            }
            else
            {
                WorkflowCreationResult created;
                // The library service is resolved in its own scope per save and disposed right
                // after. It does not live as long as the session.
                using (var scope = _scopes.CreateScope())
                {
                    var library = scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>();
                    created = await library.CreateFromTextAsync(proposal.Yaml, proposal.Name).ConfigureAwait(false);
                }
                if (!created.IsCreated)
                    return WorkflowCreationResult.Refused(created.Refusal ?? "The workflow could not be saved.");
                id = created.Id!;
                stamp = created.Stamp;
            }

            // Confirmed, not merely accepted: a local element is a write the workflow can cause.
            // A never-confirmed element stays in the proposal but is not written here unasked.
            foreach (var element in proposal.Elements.Where(e => e.Confirmed))
            {
                // A local element that fails to write is logged and skipped. The workflow file is
                // already saved, so the save still reports success.
                try { _elements.Create(element.ToElement()); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    _logger.LogWarning("A confirmed local element could not be written ({Kind})", ex.GetType().Name);
                }
            }

            // On an edit, never over rules that already exist - that may be a file the
            // author tuned deliberately.
            var rulesWritten = WriteRulesDraft(id, proposal.Rules, onlyWhenNone: editing);

            // Published now, not when the save call returns: the window's fields are only
            // cleared through this event, so it has to fire after the proposal has left.
            Set(s => s with
            {
                PendingText = null,
                ResumePhase = null,
                Snapshot = s.Snapshot with { Phase = SetupPhase.Saved, SavedId = id, Question = null, CanSaveAsCopy = false, Failure = null },
            });
            AddMessage(SetupMessageKind.Local, Texts.Saved(proposal.Name), key: "saved");
            if (rulesWritten)
                AddMessage(SetupMessageKind.Local, Texts.RulesDrafted(proposal.Rules!.Project), key: "saved");
            _logger.LogInformation("Setup assistant saved workflow {WorkflowId} ({Mode})", id, snapshot.Mode);
            return new WorkflowCreationResult(id, stamp, null);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The body the model returned, carrying over the keys of the file on disk. An edit whose
    /// file cannot be read back is saved as written.
    /// </summary>
    private async Task<string> WithFileKeysAsync(string workflowId, string proposal)
    {
        try
        {
            var current = await _library.ReadAsync(workflowId, CancellationToken.None).ConfigureAwait(false);
            // The model's body keeps the keys of the file as it is now on disk. A file that has
            // vanished or cannot be read is written as the model returned it.
            return current is null ? proposal : WorkflowProposalValidator.KeepFileKeys(proposal, current.Text);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            return proposal;
        }
    }

    /// <summary>
    /// Write the project-rules draft next to the file the assistant just saved. With <paramref name="onlyWhenNone"/>
    /// set, rules that already exist are left as they are.
    /// </summary>
    private bool WriteRulesDraft(string workflowId, SetupRulesDraft? draft, bool onlyWhenNone)
    {
        if (draft is null) return false;
        try
        {
            var existing = _rules.Read(workflowId, draft.Project);
            // The current revision is passed on the write; 0 stands for rules that do not exist
            // yet. On an edit, existing rules stop the write before it starts.
            if (existing is not null && onlyWhenNone) return false;
            return _rules.Write(ProjectRules.Draft(workflowId, draft.Project, draft.Connection, draft.Body), existing?.Revision ?? 0).Written;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogWarning("The project rules draft could not be written ({Kind})", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// The agent history, then the one model turn. A preview that was already built is
    /// used as the history instead of gathering it again.
    /// </summary>
    private async Task AnalyzeHistoryAsync(HistoryDigestOutcome? preview, CancellationToken ct)
    {
        // A history already gathered is reused unless a shrink was asked for. A retry then costs
        // one model turn, not another read of the history.
        if (preview is null && _outcome is not null && !_shrinkNext)
        {
            await ModelTurnAsync(null, ct).ConfigureAwait(false);
            return;
        }

        // Read before the progress below is stamped on.
        var before = Snapshot;
        Busy(SetupPhase.Analyzing, Texts.ReadingHistory, null, SetupProgressStage.ReadingHistory);
        try
        {
            // A shrink only applies to a fresh gather. A preview handed in is used as it stands.
            var shrink = _shrinkNext && preview is null;
            var shrunkFrom = _shrinkFrom;
            var previewedBefore = _previewed || before.PendingPreviewHash is not null;
            var fresh = preview is null && _outcome is null;
            // In discovery the history is read at the default budget and the digest is shrunk
            // afterwards, once the hash has been taken on the full summary.
            var outcome = preview ?? _outcome ?? await _digests.BuildAsync(
                shrink && before.Discovery is null ? HistoryDigestBudget.Default.Shrink() : null,
                ct, progress: ShowReadingProgress).ConfigureAwait(false);
            var discovery = before.Discovery;
            if (discovery is not null)
            {
                var hash = SummaryHash(outcome);
                var referenced = before.DiscoveryBasisHash ?? before.PendingPreviewHash;
                // Only a freshly gathered history is compared. When its summary differs from the
                // one discovery began on, the user chooses before anything is sent.
                if (fresh && referenced is not null && hash != referenced)
                {
                    AskDiscovery(discovery, "refresh",
                        "Your history summary changed since the last session. How would you like to continue?",
                        [
                            new SetupOption("current", "Analyze current history"),
                            new SetupOption(ManualOption, "Describe the workflow myself"),
                        ]);
                    return;
                }
                // The first gather in a discovery, or one resumed from a preview, records the hash
                // later gathers are compared with.
                if (referenced is null || before.DiscoveryBasisHash is null)
                    Set(s => s with { Snapshot = s.Snapshot with { DiscoveryBasisHash = hash } });
                if (shrink) outcome = outcome with { Digest = outcome.Digest.Shrink() };
            }

            // A shrunk history is never marked as previewed. What the toolbar showed was the
            // longer text.
            Hold(outcome, previewed: !shrink && (preview is not null || before.PendingPreviewHash is not null));
            Set(s => s with
            {
                Snapshot = s.Snapshot with
                {
                    Discovery = null,
                    PendingPreviewHash = null,
                    DigestSentTo = ImmutableArray<string>.Empty,
                    Progress = OutcomeProgress(outcome),
                },
            });
            if (shrink)
                AddMessage(SetupMessageKind.Local, Texts.Shortened(outcome.Digest.Text.Length, shrunkFrom, previewedBefore), key: "history");
            else
            {
                var facts = _facts!;
                var messageId = AddMessage(SetupMessageKind.Local, Texts.HistoryCollected(facts, outcome.WindowWidened), key: "history");
                _readLine = new ReadLine(messageId, facts, outcome.WindowWidened);
            }
            // This note only appears when no source is missing. When sources are missing, the
            // message below already explains the gap.
            switch (outcome.Facts.PartialCoverage)
            {
                case true when outcome.SourcesMissing.IsEmpty:
                    AddMessage(SetupMessageKind.Local, "Some history records could not be included. Counts describe the records Zensavex could read.", key: "history");
                    break;
            }
            if (outcome.SourcesMissing.Length > 0)
                AddMessage(SetupMessageKind.Local, Texts.SourcesMissing(outcome.SourcesMissing), key: "history");

            // Outside discovery, a thin history stops here. In discovery it stops when the digest
            // has no discovery fact, however long it is.
            if (discovery is null ? outcome.Digest.IsThin
                : !outcome.Digest.Model.Facts.Any(f => string.Equals(f.Kind, DiscoverySource, StringComparison.Ordinal)))
            {
                Set(s => s with { Snapshot = s.Snapshot with { Phase = SetupPhase.HistoryThin, Question = StartSetupQuestion.HistoryThin(Texts) } });
                await OfferStartAsync(Texts.ThinHistory, ct).ConfigureAwait(false);
                return;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Cancelled(before);
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Setup assistant: the history could not be read");
            Fail(SetupFailureKind.Failed, "Zensavex could not read the agent history.", null, before);
            return;
        }

        // The model turn runs only after the history was read and found usable; every other path
        // above has returned.
        await ModelTurnAsync(null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The live count under the stage. Only applied while the history is being read; a count
    /// that lands after the read has moved on is ignored.
    /// </summary>
    private void ShowReadingProgress(HistoryDigestFacts progress) =>
        Set(s => s.Snapshot.Progress is { Stage: SetupProgressStage.ReadingHistory } stage
            ? s with { Snapshot = s.Snapshot with { Progress = stage with { History = progress } } }
            : s, raise: false);

    private void BeginManual()
    {
        Set(s => s with { Snapshot = s.Snapshot with { Phase = SetupPhase.ManualDescription, Question = null } });
        AddMessage(SetupMessageKind.Local, Texts.DescribeIt);
    }

    /// <summary>
    /// Record what was gathered and clear what was tracked for the history before it.
    /// </summary>
    private void Hold(HistoryDigestOutcome outcome, bool previewed)
    {
        // Everything tracked for the earlier history is dropped, so counts, destinations and the
        // read line cannot describe text that is no longer held.
        _outcome = outcome;
        _facts = outcome.Facts;
        _previewed = previewed;
        _shrinkNext = false;
        _shrinkFrom = null;
        _sentTo = ImmutableArray<string>.Empty;
        _readLine = null;
    }

    private void Forget()
    {
        _outcome = null;
        _facts = null;
        _previewed = false;
        _discoveryPreview = null;
        _shrinkNext = false;
        _shrinkFrom = null;
        _sentTo = ImmutableArray<string>.Empty;
        _readLine = null;
    }

    /// <summary>
    /// What the window is about to name as its history - the text and the counts as
    /// they stand - and which engines it has been sent to, with <paramref name="engine"/> added.
    /// The destinations are cleared whenever the text behind them changes.
    /// </summary>
    private Handover HandOver(string engine, string? scoped = null)
    {
        var state = Snapshot;
        var before = new Handover(state.DigestText, state.DigestFacts, state.DigestSentTo, state.DigestLineId,
            _sentTo);

        // A scoped pass that sends different text starts a fresh list of destinations, because the
        // engines so far never saw this text.
        if (scoped is not null && state.DigestText != scoped) _sentTo = ImmutableArray<string>.Empty;
        if (!_sentTo.Contains(engine, StringComparer.Ordinal)) _sentTo = _sentTo.Add(engine);

        // The line to name is the one this history wrote, then the one already named, then the
        // latest read line in the conversation.
        var lineId = _readLine?.MessageId ?? before.LineId ?? LastReadLineId(state.Messages);
        Set(s => s with { Snapshot = s.Snapshot with
        {
            DigestText = scoped ?? Digest!.Text,
            DigestFacts = scoped is null ? _facts : null,
            DigestSentTo = _sentTo,
            DigestLineId = lineId,
        } });
        ShowReadLine();

        // The state from before the handover is returned, so TakeBack can restore it when the pass
        // never reached the provider.
        return before;
    }

    /// <summary>Put back the line and the destinations as they were before an engine pass began.</summary>
    private void TakeBack(Handover before)
    {
        _sentTo = before.HeldSentTo;
        Set(s => s with { Snapshot = s.Snapshot with
        {
            DigestText = before.Text, DigestFacts = before.Facts, DigestSentTo = before.SentTo, DigestLineId = before.LineId,
        } });
        ShowReadLine();
    }

    /// <summary>
    /// Whether the failure means the request never reached the provider.
    /// </summary>
    private static bool NeverReachedProvider(HeadlessModelFailure failure) =>
        failure is HeadlessModelFailure.CliMissing or HeadlessModelFailure.NotLoggedIn;

    /// <summary>
    /// Until the history has been sent anywhere, the line under the toggle says it was collected;
    /// once a pass has seen it, the line says it was read.
    /// </summary>
    private void ShowReadLine()
    {
        var read = _readLine;
        if (read is null) return;

        // The wording changes from "collected" to "read" as soon as one engine has been handed the
        // text.
        var text = _sentTo.IsEmpty ? Texts.HistoryCollected(read.Facts, read.Widened) : Texts.HistoryRead(read.Facts, read.Widened);
        var messages = Snapshot.Messages;
        var index = IndexOf(messages, read.MessageId);
        // A line that has gone, or already says the same, is left alone. No state is set when
        // nothing would change.
        if (index < 0 || string.Equals(messages[index].Text, text, StringComparison.Ordinal)) return;

        Set(s => s with
        {
            Snapshot = s.Snapshot with { Messages = messages.SetItem(index, messages[index] with { Text = text }) },
        });
    }

}
