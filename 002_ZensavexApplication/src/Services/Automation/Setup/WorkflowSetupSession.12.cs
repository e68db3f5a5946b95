using System.Collections.Immutable;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Integrations;
using Zensavex.Application.Services.Automation.Runs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// One conversation of the workflow setup assistant: it reads the configured information, asks the
/// user to choose, turns the choice into a validated workflow proposal and saves it.
/// </summary>
public sealed partial class WorkflowSetupSession
{
    /// <summary>Everything the setup calls are for. The cost ledger breaks calls down by this.</summary>
    const string Purpose = "setup";

    /// <summary>Where the first question of a chat comes from.</summary>
    const string StartSource = "start";

    /// <summary>A question of the template form.</summary>
    const string TemplateSource = "template";

    /// <summary>A local element that needs an action.</summary>
    const string ElementSource = "element";

    /// <summary>A question the model asked.</summary>
    const string ModelSource = "model";

    /// <summary>The option that leaves the assistant for telling Zensavex what to do.</summary>
    const string ManualOption = "manual";

    /// <summary>Option-id prefix for a built-in template.</summary>
    const string BuiltInPrefix = "template:";

    /// <summary>Option-id prefix for a project's own template.</summary>
    const string UserTemplatePrefix = "user:";

    /// <summary>Option-id prefix for creating a confirmed element.</summary>
    const string CreateOption = "create";

    /// <summary>Option-id prefix for letting the agent do the step instead.</summary>
    const string AgentOption = "agent";

    /// <summary>How many installed skills are shown to the model.</summary>
    const int MaxSkills = 60;

    /// <summary>How many user templates are offered at the first question.</summary>
    const int MaxUserTemplates = 4;

    /// <summary>For the first turn of a history conversation.</summary>
    public static readonly TimeSpan AnalysisTimeout = TimeSpan.FromMinutes(3);

    /// <summary>For one turn of a conversation.</summary>
    public static readonly TimeSpan TurnTimeout = TimeSpan.FromMinutes(2);

    readonly IServiceScopeFactory _scopes;
    readonly IHistoryDigestService _digests;
    readonly IIssueTrackerService _tracker;
    readonly IRunCapabilityCatalog _catalog;
    readonly IProjectRulesStore _rules;
    readonly LocalElementStore _elements;
    readonly IWorkflowLibrary _library;
    readonly WorkflowSetupStore _store;
    readonly TimeProvider _time;
    readonly Model.IHeadlessModel _model;
    readonly ILogger _logger;
    readonly string _timeZone;
    readonly SemaphoreSlim _gate = new(1, 1);

    SetupSessionState _state;
    HistoryDigest? _digest;
    bool _shrinkNext;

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
        Model.IHeadlessModel model,
        ILogger<WorkflowSetupSession>? logger = null,
        string? timeZone = null)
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
        // When null, every model turn fails with CliMissing, and HasModel is false for template
        // answers.
        _model = model; // May be null, a host can run without the wizard
        _logger = logger ?? NullLogger<WorkflowSetupSession>.Instance;
        _timeZone = timeZone ?? TimeZoneInfo.Local.Id;
        // A saved conversation is restored before any call. One cut off mid-turn comes back as
        // failed.
        _state = Restore(_store.Load());
    }

    /// <summary>What the panel reads.</summary>
    public SetupSnapshot Snapshot => Volatile.Read(ref _state).Snapshot;

    /// <summary>Raised when <see cref="Snapshot"/> changes.</summary>
    public event EventHandler? Changed;

    /// <summary>The texts of the conversation's language.</summary>
    SetupTexts Texts => SetupTexts.For(_state.Snapshot.Language);

    /// <summary>
    /// Starts a conversation and reads the history. The first question comes from the
    /// conversation itself, not from a fixed list.
    /// </summary>
    public Task StartFromHistoryAsync(CancellationToken ct) => Exclusive(async () =>
    {
        Reset(SetupMode.History);
        await AnalyzeHistoryAsync(ct).ConfigureAwait(false);
    });

    /// <summary>Starts a conversation without reading the history. The user describes what to do.</summary>
    public Task StartManualAsync(CancellationToken ct) => Exclusive(() =>
    {
        Reset(SetupMode.Manual);
        BeginManual();
        return Task.CompletedTask;
    });

    /// <summary>Starts a conversation from one of the offered starting points.</summary>
    public Task StartFromTemplateAsync(string templateId, CancellationToken ct) => Exclusive(async () =>
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(templateId);
        Reset(SetupMode.Template);
        await BeginTemplateAsync(templateId, ct).ConfigureAwait(false);
    });

    /// <summary>Opens an existing workflow in the conversation, so the user can change it.</summary>
    public Task StartEditingAsync(string workflowId, CancellationToken ct) => Exclusive(async () =>
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);
        Reset(SetupMode.Editing);
        WorkflowFileContent? content;
        try
        {
            content = await _library.ReadAsync(workflowId, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException)
        {
            content = null;
        }

        // A file that is missing, unreadable or does not parse all end in the same Failed state.
        var document = content == null ? null : WorkflowDocuments.Parse(content.Text).Document;
        if (document == null)
        {
            Set(state => state with
            {
                Snapshot = state.Snapshot with
                {
                    Phase = SetupPhase.Failed,
                    Failure = new SetupFailure(
                        SetupFailureKind.Failed,
                        "Only a workflow that opens can be edited with the assistant."),
                },
            });
            return;
        }

        // Fall back to the id when the workflow has no name.
        var name = string.IsNullOrWhiteSpace(document.Graph.Name) ? workflowId : document.Graph.Name!;
        var environment = await ReadEnvironmentAsync(ct).ConfigureAwait(false);
        var proposal = new SetupProposal(
            name,
            document.Graph.Description,
            content!.Text,
            ImmutableArray<string>.Empty,
            ImmutableArray<WorkflowProposalChange>.Empty,
            ImmutableArray<SetupEvidence>.Empty,
            RequestsNewConnection: false,
            environment.RepositoryWarnings(document),
            ImmutableArray<SetupProposedElement>.Empty,
            null,
            1);
        // The file's hash is kept so the save can detect that the file changed after it was read.
        Set(state => state with
        {
            EditingHash = content.Stamp.Hash,
            Snapshot = state.Snapshot with
            {
                Phase = SetupPhase.Proposing,
                Proposal = proposal,
                EditingId = workflowId,
            },
        });
        AddMessage(SetupMessageKind.Local, Texts.EditingStarted(name));
    });

    /// <summary>Sends something the user typed to the model.</summary>
    public Task SendAsync(string text, CancellationToken ct) => Exclusive(async () =>
    {
        // A saved conversation takes no more input. Only StartOver or a new start reopens it.
        if (string.IsNullOrWhiteSpace(text) || Snapshot.Phase == SetupPhase.Saved)
        {
            return;
        }

        var line = text.Trim();
        AddMessage(SetupMessageKind.User, line);

        var snapshot = Snapshot;
        // A typed line is first tried as an answer to the current template question, before any
        // model call.
        var answeringTemplate = snapshot.Question != null
            && snapshot.Question.Source == TemplateSource
            && _state.TemplateId != null;

        if (answeringTemplate)
        {
            var environment = await ReadEnvironmentAsync(ct).ConfigureAwait(false);
            var context = TemplateContext(environment);
            var script = WorkflowSetupTemplates.Script(_state.TemplateId!, context, Texts);
            var question = script.FirstOrDefault(q => q.Id == snapshot.Question!.Id);
            if (question != null)
            {
                var answered = WorkflowSetupTemplates.ReadAnswer(question, line);
                // An empty result means the line matched neither a value nor an option.
                if (!answered.IsEmpty)
                {
                    await AnswerTemplateAsync(snapshot.Question!.Id, answered, ct).ConfigureAwait(false);
                    return;
                }
            }

            // Not a value and not a choice either. The model can still turn it into one.
            if (!HasModel)
            {
                AddMessage(SetupMessageKind.Local, Texts.PickAnOption);
                return;
            }

            // The model gets the user's line plus the template questions still unanswered, so it
            // can map free text onto them.
            var pending = script.Where(q => !_state.TemplateAnswers.ContainsKey(q.Id))
                .Select(q => q.Text);
            await ModelTurnAsync(
                $"{line}\n\nНеотвеченные вопросы шаблона: {string.Join(" / ", pending)}",
                ct).ConfigureAwait(false);
            return;
        }

        // A message typed before the conversation has a mode, or at its start, makes it a
        // conversation with the model.
        if (snapshot.Mode == SetupMode.None
            || ((snapshot.Phase is SetupPhase.TemplatePicking or SetupPhase.ManualDescription) && snapshot.Proposal == null))
        {
            Set(state => state with
            {
                Snapshot = state.Snapshot with { Mode = state.Snapshot.Mode == SetupMode.History ? SetupMode.History : SetupMode.Manual },
            });
        }

        await ModelTurnAsync(line, ct).ConfigureAwait(false);
    });

    /// <summary>Answers the question the conversation is waiting on.</summary>
    public Task ChooseAsync(string questionId, IReadOnlyList<string> optionIds, CancellationToken ct) => Exclusive(async () =>
    {
        ArgumentNullException.ThrowIfNull(optionIds);
        var question = Snapshot.Question;
        if (question == null || question.Id != questionId || optionIds.Count == 0)
        {
            return;
        }

        // Ids that are not among the question's options are ignored. With none left, the call does
        // nothing.
        var options = question.Options.Where(o => optionIds.Contains(o.Id, StringComparer.Ordinal)).ToList();
        if (options.Count == 0)
        {
            return;
        }

        if (!question.Multi)
        {
            // A single-choice question keeps only the first matching option, even when several ids
            // were sent.
            options = [options[0]];
        }

        var label = string.Join(", ", options.Select(o => o.Label));
        switch (question.Source)
        {
            case StartSource:
                AddMessage(SetupMessageKind.User, label);
                var chosen = options[0].Id;
                if (chosen == ManualOption)
                {
                    Set(state => state with { Snapshot = state.Snapshot with { Mode = SetupMode.Manual, Question = null } });
                    BeginManual();
                }
                else
                {
                    Set(state => state with { Snapshot = state.Snapshot with { Mode = SetupMode.Template, Question = null } });
                    await BeginTemplateAsync(
                        chosen.StartsWith(BuiltInPrefix, StringComparison.Ordinal) ? chosen[BuiltInPrefix.Length..] : chosen,
                        ct).ConfigureAwait(false);
                }

                break;
            case TemplateSource:
                AddMessage(SetupMessageKind.User, label);
                await AnswerTemplateAsync(question.Id, [.. options.Select(o => o.Id)], ct).ConfigureAwait(false);
                break;
            case ElementSource:
                AddMessage(SetupMessageKind.User, label);
                // Element question ids are "element:<stepId>", so the source plus the colon is cut
                // off.
                var stepId = question.Id[(ElementSource.Length + 1)..];
                if (options[0].Id == CreateOption)
                {
                    ConfirmElement(stepId);
                }
                else
                {
                    Set(state => state with { Snapshot = state.Snapshot with { Question = null } });
                    await ModelTurnAsync(
                        $"Не создавай локальный элемент local.{stepId}: сделай этот шаг шагом агента.",
                        ct).ConfigureAwait(false);
                }

                break;
            default:
                AddMessage(SetupMessageKind.User, label);
                Set(state => state with { Snapshot = state.Snapshot with { Question = null } });
                await ModelTurnAsync(label, ct).ConfigureAwait(false);
                break;
        }
    });

    /// <summary>
    /// The user returned from connecting something in Settings. Verifies the connection, clears
    /// the connect button and continues.
    /// </summary>
    public Task ConnectionChangedAsync(CancellationToken ct) => Exclusive(async () =>
    {
        var help = Snapshot.Connection;
        if (help == null)
        {
            return;
        }

        var environment = await ReadEnvironmentAsync(ct).ConfigureAwait(false);
        if (!environment.IsConnected(help.Kind))
        {
            AddMessage(SetupMessageKind.Local, Texts.StillNotConnected(help.Kind));
            return;
        }

        AddMessage(SetupMessageKind.Local, Texts.Connected(help.Kind));
        // Return to the phase saved when the connection was asked for, or else to a phase that
        // matches whether a proposal exists.
        var resume = _state.ConnectionReturn ?? (Snapshot.Proposal == null ? SetupPhase.Asking : SetupPhase.Proposing);
        Set(state => state with
        {
            ConnectionReturn = null,
            Snapshot = state.Snapshot with { Connection = null, Phase = resume },
        });

        // Now that the tracker is connected, the proposal's statuses are checked against it.
        var current = Snapshot.Proposal;
        if (current != null && WorkflowDocuments.Parse(current.Yaml).Document is { } document)
        {
            Verification? probed;
            try
            {
                probed = await VerifyStatusesAsync(
                    document,
                    current.Rules,
                    help.ProjectKey,
                    help.SampleIssue,
                    environment,
                    ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                AddMessage(SetupMessageKind.Local, Texts.Cancelled);
                probed = null;
            }

            // Unknown statuses against a successful probe go straight back to the model as a
            // repair.
            if (probed is { Unknown.Length: > 0, Check: { } check })
            {
                await ModelTurnAsync(null, ct, StatusRepair(check, probed.Unknown)).ConfigureAwait(false);
                return;
            }

            // A probe that was cancelled or failed leaves the proposal marked as unverified rather
            // than blocking it.
            if (probed == null || probed.Check is { Ok: false })
            {
                MarkStatusesNotVerified();
            }

            // One connection is handled at a time. The next missing one is asked for only after
            // this one is done.
            if (NextMissingConnection(document, environment) is { } missing)
            {
                NeedConnection(missing, Texts.ConnectionNeeded(missing), null, null);
            }
        }
        else if (help.Kind == "jira" && help.ProjectKey is { } project)
        {
            var account = environment.Jira(DigestJiraHosts());
            if (account != null)
            {
                try
                {
                    await ProbeAsync(account, project, help.SampleIssue, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    AddMessage(SetupMessageKind.Local, Texts.Cancelled);
                }
            }
        }
    });

    /// <summary>Moves from the proposal to confirming. Asks about the first unconfirmed element.</summary>
    public void RequestConfirm()
    {
        var snapshot = Snapshot;
        var proposal = snapshot.Proposal;
        // A busy session cannot move to confirming, because a running turn may still replace the
        // proposal.
        if (proposal == null || snapshot.IsBusy || snapshot.Phase is (SetupPhase.Confirming or SetupPhase.Saved))
        {
            return;
        }

        // Confirming waits until every local element has been confirmed or replaced. The first
        // pending one is asked about instead.
        var pending = proposal.Elements.FirstOrDefault(e => !e.Confirmed);
        if (pending != null)
        {
            Set(state => state with { Snapshot = state.Snapshot with { Question = ElementQuestion(pending) } });
            return;
        }

        Set(state => state with { Snapshot = state.Snapshot with { Phase = SetupPhase.Confirming } });
    }

    /// <summary>Confirmation stops and the conversation goes back to the proposal.</summary>
    public void KeepEditing()
    {
        if (Snapshot.Phase != SetupPhase.Confirming)
        {
            return;
        }

        Set(state => state with
        {
            Snapshot = state.Snapshot with
            {
                Phase = state.Snapshot.Connection == null ? SetupPhase.Proposing : SetupPhase.NeedsConnection,
            },
        });
    }

    /// <summary>
    /// Writes the confirmed proposal. When a workflow is being edited, the proposal replaces that
    /// workflow in place instead of creating another one.
    /// </summary>
    public Task<WorkflowCreationResult> SaveAsync() => SaveCoreAsync(asCopy: false);

    /// <summary>
    /// Writes the current proposal as another copy and leaves the opened workflow as it is. Also
    /// open after the file changed on disk, so the proposal is not lost.
    /// </summary>
    public Task<WorkflowCreationResult> SaveAsCopyAsync() => SaveCoreAsync(asCopy: true);

    /// <summary>Re-asks the model after a failure, with everything the conversation has so far.</summary>
    public Task RetryAsync(CancellationToken ct) => Exclusive(async () =>
    {
        if (Snapshot.Phase != SetupPhase.Failed)
        {
            return;
        }

        var failure = Snapshot.Failure;
        var pending = _state.PendingText;
        // ResumePhase is null only if no failure recorded one. The default then resumes to the
        // first SetupPhase value.
        var resume = _state.ResumePhase.GetValueOrDefault();
        Set(state => state with
        {
            Snapshot = state.Snapshot with { Failure = null, Phase = resume },
        });

        // Something too big gets a thinner digest. One without a digest needs one first.
        if (failure is { Kind: SetupFailureKind.Timeout })
        {
            // A timeout makes the next digest a shrunk one and throws away the current digest so
            // it is rebuilt smaller.
            _shrinkNext = true;
            _digest = null;
        }

        // A history conversation that failed before its first proposal, with no pending text,
        // reads the history again. Everything else repeats the model turn with the pending text.
        if (Snapshot.Mode == SetupMode.History && Snapshot.Proposal == null && pending == null)
        {
            await AnalyzeHistoryAsync(ct).ConfigureAwait(false);
        }
        else
        {
            await ModelTurnAsync(pending, ct).ConfigureAwait(false);
        }
    });

    /// <summary>Discards the conversation and the saved one.</summary>
    public void StartOver()
    {
        // StartOver only clears when nothing else is running. During a turn it does nothing, so
        // the turn cannot write into a cleared session.
        if (!_gate.Wait(0))
        {
            return;
        }

        try
        {
            _digest = null;
            _shrinkNext = false;
            Volatile.Write(ref _state, SetupSessionState.Empty);
            _store.Clear();
        }
        finally
        {
            _gate.Release();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    async Task<WorkflowCreationResult> SaveCoreAsync(bool asCopy)
    {
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
        {
            return WorkflowCreationResult.Refused("Zensavex is still working on the proposal.");
        }

        try
        {
            var snapshot = Snapshot;
            var proposal = snapshot.Proposal;
            // A normal save needs the Confirming phase. A copy is also allowed after a conflict
            // set CanSaveAsCopy.
            if (proposal == null || (snapshot.Phase != SetupPhase.Confirming && !(asCopy && snapshot.CanSaveAsCopy)))
            {
                return WorkflowCreationResult.Refused("Confirm the proposal first.");
            }

            if (proposal.Elements.Any(e => !e.Confirmed))
            {
                return Refuse("Confirm or replace the local element first.");
            }

            string id;
            WorkflowFileStamp? stamp;
            // Only an edit that is not a copy replaces the opened file. A copy is created like a
            // new workflow.
            var editing = snapshot.Mode == SetupMode.Editing && snapshot.EditingId != null && !asCopy;
            if (editing)
            {
                // Keys that were in the file but not in the proposal are merged back before
                // writing.
                var yaml = await WithFileKeysAsync(snapshot.EditingId!, proposal.Yaml).ConfigureAwait(false);
                // An empty hash is sent when the original hash is unknown. How the library handles
                // it is up to the library.
                var written = await _library.ReplaceAsync(snapshot.EditingId!, yaml, _state.EditingHash ?? "").ConfigureAwait(false);
                if (written.Outcome == WorkflowWriteOutcome.Conflict)
                {
                    // The file changed since the model read it. Stating it stops the proposal
                    // from being applied to text it was not made for.
                    Set(state => state with
                    {
                        Snapshot = state.Snapshot with { Phase = SetupPhase.Proposing, CanSaveAsCopy = true },
                    });
                    AddMessage(SetupMessageKind.Local, Texts.ChangedOnDisk);
                    return WorkflowCreationResult.Refused(Texts.ChangedOnDisk);
                }

                if (!written.IsWritten)
                {
                    return Refuse("Zensavex could not write the workflow file.");
                }

                id = snapshot.EditingId!;
                stamp = written.Stamp;
                // The new hash is kept, so a later save of the same edit compares against what was
                // just written.
                Set(state => state with { EditingHash = written.Stamp?.Hash ?? state.EditingHash });
            }
            else
            {
                using var scope = _scopes.CreateScope();
                var library = scope.ServiceProvider.GetRequiredService<IWorkflowLibraryService>();
                var created = await library.CreateFromTextAsync(proposal.Yaml, proposal.Name)
                    .ConfigureAwait(false);
                if (!created.IsCreated)
                {
                    return Refuse(created.Refusal ?? "The workflow could not be saved.");
                }

                id = created.Id!;
                stamp = created.Stamp;
            }

            // Elements are written only after the workflow itself saved, so a refused save leaves
            // no stray elements behind.
            foreach (var element in proposal.Elements.Where(e => e.Confirmed))
            {
                try
                {
                    _elements.Create(element.ToElement());
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // The workflow is saved. A local element that could not be written is said
                    // and left for Elements, never a reason to say the whole save failed.
                    _logger.LogWarning("A confirmed local element could not be written ({Kind})", exception.GetType().Name);
                }
            }

            // An edit keeps existing project rules. A new workflow overwrites them, passing the
            // existing revision.
            var wroteRules = WriteRulesDraft(id, proposal.Rules, onlyWhenNone: editing);
            Set(state => state with
            {
                Snapshot = state.Snapshot with
                {
                    Phase = SetupPhase.Saved,
                    SavedId = id,
                    Question = null,
                    CanSaveAsCopy = false,
                },
            });
            AddMessage(SetupMessageKind.Local, Texts.Saved(proposal.Name));
            if (wroteRules)
            {
                AddMessage(SetupMessageKind.Local, Texts.RulesDrafted(proposal.Rules!.Project));
            }

            _logger.LogInformation("Setup assistant saved workflow {WorkflowId} ({Mode})", id, snapshot.Mode);
            return new WorkflowCreationResult(id, stamp);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A workflow being edited keeps the keys of its file that the proposal left out.
    /// </summary>
    async Task<string> WithFileKeysAsync(string workflowId, string proposal)
    {
        try
        {
            var file = await _library.ReadAsync(workflowId, CancellationToken.None).ConfigureAwait(false);
            return file == null ? proposal : WorkflowProposalValidator.KeepFileKeys(proposal, file.Text);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException)
        {
            return proposal;
        }
    }

    /// <summary>
    /// Writes the proposal's project rules. When only a missing draft is wanted, rules that
    /// already exist are left alone. A problem is logged, never a reason to fail the save.
    /// </summary>
    bool WriteRulesDraft(string workflowId, SetupRulesDraft? draft, bool onlyWhenNone)
    {
        if (draft == null)
        {
            return false;
        }

        try
        {
            var existing = _rules.Read(workflowId, draft.Project);
            if (existing != null && onlyWhenNone)
            {
                return false;
            }

            var next = ProjectRules.Draft(workflowId, draft.Project, draft.Connection, draft.Body);
            // Revision 0 stands for rules that do not exist yet. Otherwise the read revision
            // guards against a concurrent write.
            return _rules.Write(next, existing?.Revision ?? 0).Written;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogWarning("The project rules draft could not be written ({Kind})", exception.GetType().Name);
            return false;
        }
    }

    async Task AnalyzeHistoryAsync(CancellationToken ct)
    {
        var before = Snapshot;
        Busy(SetupPhase.Analyzing, Texts.ReadingHistory, null);
        try
        {
            var shrink = _shrinkNext;
            var outcome = await _digests.BuildAsync(
                    shrink ? HistoryDigestBudget.Default.Shrink() : null,
                    ct)
                .ConfigureAwait(false);
            // Shrink is used once, then reset, so only the retry after a timeout builds a thinner
            // digest.
            _shrinkNext = false;
            _digest = outcome.Digest;
            // The conversation language follows the history's language, through SetupTexts.For,
            // from here on.
            var language = SetupTexts.For(outcome.Digest.Language).Language;
            Set(state => state with
            {
                Snapshot = state.Snapshot with { Language = language, DigestText = outcome.Digest.Text },
            });

            AddMessage(
                SetupMessageKind.Local,
                Texts.HistoryRead(outcome.PromptsUsed, outcome.SourcesRead, outcome.WindowWidened));
            if (outcome.SourcesMissing.Length > 0)
            {
                AddMessage(SetupMessageKind.Local, Texts.SourcesMissing(outcome.SourcesMissing));
            }

            // Too little history for a proposal: the user picks a template instead of the model
            // guessing.
            if (outcome.Digest.IsThin)
            {
                await OfferStartAsync(Texts.ThinHistory, ct).ConfigureAwait(false);
                return;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Cancelled(before);
            return;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Setup assistant: the history could not be read");
            Fail(SetupFailureKind.Failed, "Zensavex could not read the agent history.", null, before);
            return;
        }

        await ModelTurnAsync(null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The user chose to start by describing what they want, without reading the history.
    /// </summary>
    void BeginManual()
    {
        Set(state => state with
        {
            Snapshot = state.Snapshot with { Phase = SetupPhase.ManualDescription, Question = null },
        });
        AddMessage(SetupMessageKind.Local, Texts.DescribeIt);
    }

    /// <summary>The first question of a chat. The list is built here from what the machine has.</summary>
    async Task OfferStartAsync(string message, CancellationToken ct)
    {
        var options = ImmutableArray.CreateBuilder<SetupOption>();
        // Built-in templates come first, then at most MaxUserTemplates project templates, then the
        // manual option last.
        options.AddRange(WorkflowBuiltInTemplates.All.Select(t => new SetupOption(BuiltInPrefix + t.Id, t.Name)));
        try
        {
            var projectTemplates = await _library.ListTemplatesAsync(ct).ConfigureAwait(false);
            foreach (var entry in projectTemplates.Take(MaxUserTemplates))
            {
                options.Add(new SetupOption(
                    UserTemplatePrefix + entry.Source + "/" + entry.TemplateId,
                    entry.Name));
            }
        }
        catch (IOException)
        {
        }

        options.Add(new SetupOption(ManualOption, Texts.DescribeOption));

        AddMessage(SetupMessageKind.Local, message);
        Set(state => state with
        {
            PendingText = null,
            Snapshot = state.Snapshot with
            {
                Phase = SetupPhase.TemplatePicking,
                IsBusy = false,
                BusyText = null,
                Question = new SetupQuestion(StartSource, Texts.StartQuestion, options.ToImmutable(), false, true, StartSource),
            },
        });
    }

    async Task BeginTemplateAsync(string templateId, CancellationToken ct)
    {
        if (templateId.StartsWith(UserTemplatePrefix, StringComparison.Ordinal))
        {
            await BeginUserTemplateAsync(templateId[UserTemplatePrefix.Length..], ct).ConfigureAwait(false);
            return;
        }

        var template = WorkflowBuiltInTemplates.Find(templateId);
        // An unknown template id sends the user back to the start options.
        if (template == null)
        {
            await OfferStartAsync(Texts.PickTemplate, ct).ConfigureAwait(false);
            return;
        }

        // Answers from any earlier template are cleared.
        Set(state => state with
        {
            TemplateId = template.Id,
            TemplateAnswers = ImmutableDictionary<string, ImmutableArray<string>>.Empty,
        });
        await NextTemplateStepAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A template from a project's workflows folder is used as it stands. Its placeholders are the
    /// project's own, so there is nothing to fill from this machine.
    /// </summary>
    async Task BeginUserTemplateAsync(string reference, CancellationToken ct)
    {
        // The reference is "source/templateId". The last slash splits it, and one at position 0 or
        // missing means no source, so nothing is read.
        var slash = reference.LastIndexOf('/');
        WorkflowFileContent? file = null;
        if (slash > 0)
        {
            try
            {
                file = await _library.ReadTemplateAsync(
                    reference[..slash],
                    reference[(slash + 1)..],
                    ct).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or ArgumentException)
            {
                file = null;
            }
        }

        var document = file == null ? null : WorkflowDocuments.Parse(file.Text).Document;
        if (document == null)
        {
            await OfferStartAsync(Texts.PickTemplate, ct).ConfigureAwait(false);
            return;
        }

        // references of the template point at the source file, not at any copy of it.
        var text = WorkflowDocuments.Render(WorkflowCopies.WithoutTemplate(document));
        var environment = await ReadEnvironmentAsync(ct).ConfigureAwait(false);
        AcceptProposal(
            text,
            document.Graph.Name ?? reference[(slash + 1)..],
            document.Graph.Description,
            ImmutableArray<string>.Empty,
            ImmutableArray<SetupModelEvidence>.Empty,
            ImmutableArray<SetupProposedElement>.Empty,
            null,
            environment,
            null,
            null,
            warnings: default);
    }

    async Task AnswerTemplateAsync(string questionId, ImmutableArray<string> values, CancellationToken ct)
    {
        Set(state => state with
        {
            TemplateAnswers = state.TemplateAnswers.SetItem(questionId, values),
        });
        await NextTemplateStepAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// After an answer. Reads the chosen project's statuses when the template needs them, then
    /// asks the next question or, when none is left, fills the template into a proposal.
    /// </summary>
    async Task NextTemplateStepAsync(CancellationToken ct)
    {
        var templateId = _state.TemplateId;
        if (templateId == null)
        {
            return;
        }

        var environment = await ReadEnvironmentAsync(ct).ConfigureAwait(false);
        var answers = _state.TemplateAnswers;

        // A project's statuses are discovered from its own cycle, not from this machine.
        if (templateId == "jira-full-cycle"
            && answers.TryGetValue("project", out var picked)
            && !picked.IsDefaultOrEmpty
            && VerifiedFor(picked[0]) == null
            && environment.Jira(DigestJiraHosts()) is { } account)
        {
            try
            {
                await ProbeAsync(account, picked[0], SampleFor(picked[0]), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                AddMessage(SetupMessageKind.Local, Texts.Cancelled);
                return;
            }
        }

        var context = TemplateContext(environment);
        var question = WorkflowSetupTemplates.Next(templateId, answers, context, Texts);
        if (question != null)
        {
            Set(state => state with
            {
                PendingText = null,
                Snapshot = state.Snapshot with
                {
                    Phase = SetupPhase.Asking,
                    Question = question.ToQuestion(),
                    IsBusy = false,
                    BusyText = null,
                    Failure = null,
                },
            });
            return;
        }

        var proposed = WorkflowSetupTemplates.Fill(templateId, answers, context);
        // The non-null assertion relies on BeginTemplateAsync storing only ids that Find resolved.
        var name = WorkflowBuiltInTemplates.Find(templateId)!.Name;
        var rules = WorkflowSetupTemplates.RulesOf(templateId, answers, context);

        // A project's own statuses were just read, so a status it runs everything against is
        // checked here.
        var warnings = TypedStatusWarnings(rules);
        AcceptProposal(proposed, name, null, [], [], [], rules, environment, null, null, warnings);
    }

    /// <summary>
    /// The statuses a typed template carries are checked against the project they name, the way
    /// a model proposal's statuses are. One the project does not know is said, so it is corrected
    /// before the user saves.
    /// </summary>
    ImmutableArray<string> TypedStatusWarnings(SetupRulesDraft? rules)
    {
        var body = rules?.Body.Statuses;
        var check = body == null ? null : VerifiedFor(rules!.Project);
        if (check == null)
        {
            return ImmutableArray<string>.Empty;
        }

        // All four status groups are checked, case-insensitively, against every name the probe
        // saw.
        var unknown = body!.InProgress.Concat(body.Testing).Concat(body.Returned).Concat(body.Done)
            .Where(name => !check.KnownNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (unknown.Count == 0)
        {
            return ImmutableArray<string>.Empty;
        }

        AddMessage(SetupMessageKind.Local, Texts.UnknownStatuses(check.ProjectKey, unknown));
        // The unknown names go into the chat. The proposal carries only the general unverified
        // marker.
        return [Texts.StatusesNotVerified];
    }

    void ConfirmElement(string id)
    {
        var proposal = Snapshot.Proposal;
        if (proposal == null)
        {
            return;
        }

        var elements = proposal.Elements
            .Select(e => e.Id == id ? e with { Confirmed = true } : e)
            .ToImmutableArray();
        // After confirming one element, the next unconfirmed one is asked about right away, or the
        // question closes.
        var next = elements.FirstOrDefault(e => !e.Confirmed);
        Set(state => state with
        {
            Snapshot = state.Snapshot with
            {
                Proposal = proposal with { Elements = elements },
                Question = next == null ? null : ElementQuestion(next),
                Phase = SetupPhase.Proposing,
            },
        });
        AddMessage(SetupMessageKind.Local, Texts.ElementConfirmed(id));
    }

    /// <summary>True when a headless model is installed to ask.</summary>
    bool HasModel => _model?.AvailableEngine != null;

    /// <summary>
    /// One model call. Nothing here depends on the first question of the conversation: the same
    /// turn runs for a history chat, a manual one, a template and an edited workflow.
    /// </summary>
    async Task ModelTurnAsync(string? userText, CancellationToken ct, string? repairFirst = null)
    {
        var before = Snapshot;
        var texts = Texts;
        // The Busy state must not be set before this check. Otherwise a missing CLI would leave
        // the panel busy with nothing running.
        if (_model == null || _model.AvailableEngine == null)
        {
            Fail(SetupFailureKind.CliMissing, "Claude Code or Codex isn't installed.", userText, before);
            return;
        }

        Busy(before.Proposal == null ? SetupPhase.Analyzing : SetupPhase.Refining, texts.Thinking, userText);
        try
        {
            var environment = await ReadEnvironmentAsync(ct).ConfigureAwait(false);
            // After a restore, or after a timeout retry cleared it, the digest is gone. It is
            // rebuilt here before the prompt is made, thinner when the last attempt timed out.
            if (before.Mode == SetupMode.History && _digest == null)
            {
                var shrink = _shrinkNext;
                var digest = await _digests.BuildAsync(
                        shrink ? HistoryDigestBudget.Default.Shrink() : null,
                        ct)
                    .ConfigureAwait(false);
                _shrinkNext = false;
                _digest = digest.Digest;
                Set(state => state with { Snapshot = state.Snapshot with { DigestText = digest.Digest.Text } });
            }

            var previous = before.Proposal;
            var previousDocument = previous == null ? null : WorkflowDocuments.Parse(previous.Yaml).Document;
            // With no proposal yet, the model is given the filled template skeleton, or null
            // outside template mode, so it edits rather than writes from nothing.
            var currentYaml = previous?.Yaml ?? TemplateSkeleton(environment);
            var instructions = SetupPrompt.Instructions(_catalog);
            // Only the first history turn, the one with no proposal yet, gets the longer timeout,
            // because its prompt carries the whole digest.
            var timeout = previous == null && before.Mode == SetupMode.History
                ? AnalysisTimeout
                : TurnTimeout;
            var repair = repairFirst;
            var repairs = 0;
            // When the caller passes a status repair, that repair has already been spent, so the
            // loop will not ask for another one.
            var statusesRepaired = repairFirst != null;
            var usesRepaired = false;
            var emptyRetried = false;
            string? reply = null;
            // Each pass asks the model once. A repair text replaces the user text's role as the
            // extra instruction, and every continue below sends the same user text again with the
            // new repair. The loop ends only by return or by the single break for an unchanged
            // proposal, so each kind of repair is bounded: two structural repairs, one status
            // repair, one uses repair and one empty retry.
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var response = await _model.AskAsync(
                        new Model.HeadlessModelRequest(
                            instructions,
                            SetupPrompt.Build(PromptInput(environment, userText, repair, currentYaml)),
                            SetupModelContract.ResponseSchema,
                            timeout,
                            Purpose),
                        ct)
                    .ConfigureAwait(false);

                // The engine is recorded even when the call failed, so the panel can name which
                // CLI answered.
                Set(state => state with { Snapshot = state.Snapshot with { Engine = response.Engine } });
                if (response.Failure != Model.HeadlessModelFailure.None || response.Json == null)
                {
                    Fail(Map(response.Failure), response.Detail ?? DefaultDetail(response.Failure), userText, before);
                    return;
                }

                var answer = SetupModelContract.Parse(response.Json);
                if (answer == null)
                {
                    Fail(SetupFailureKind.BadOutput, "The model's answer is not the JSON Zensavex asked for.", userText, before);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(answer.Reply))
                {
                    reply = answer.Reply.Trim();
                }

                var proposed = answer.Proposal;
                if (proposed == null)
                {
                    await AnsweredAsync(answer, reply, environment, ct).ConfigureAwait(false);
                    return;
                }

                var check = Named(WorkflowProposalValidator.Check(proposed.Yaml, _catalog), proposed.Name);
                if (check.Accepted == false)
                {
                    // At most two repairs for a proposal the validator rejects, so a model that
                    // keeps writing broken YAML costs three calls in all before the turn gives up.
                    if (repairs < 2)
                    {
                        repairs++;
                        repair = WorkflowProposalValidator.RepairText(check.Problems);
                        continue;
                    }

                    // The previous proposal is not overwritten by a broken one.
                    GaveUp(reply, previous, before);
                    if (previous == null)
                    {
                        await OfferStartAsync(texts.NoValidProposal, ct).ConfigureAwait(false);
                    }

                    return;
                }

                var document = check.Document!;
                var rules = RulesOf(proposed.Rules);

                // A status the project does not have is checked against the tracker here: the
                // model writes the right status for the tracker it worked in, which is not always
                // this one. It is asked for the real list once, then the proposal is accepted
                // with the name marked, rather than looping over a status it cannot see.
                var verification = await VerifyStatusesAsync(
                        document,
                        rules,
                        answer.Connection?.ProjectKey,
                        answer.Connection?.SampleIssue,
                        environment,
                        ct)
                    .ConfigureAwait(false);
                var unknown = verification.Unknown;
                // Only one status repair per turn. After it, unknown statuses are accepted with a
                // warning, because the model cannot see the tracker and would otherwise loop. A
                // turn started with repairFirst counts as already repaired.
                if (unknown.Length > 0 && verification.Check is { } unresolved && !statusesRepaired)
                {
                    statusesRepaired = true;
                    repair = StatusRepair(unresolved, verification.Unknown);
                    continue;
                }

                // Uses that name a local element offered in this answer, already in the proposal,
                // or already in the store are not unknown. Only the rest are sent back as a
                // repair.
                var unknownUses = check.UnknownUses.Where(u => !IsLocalElement(u, proposed.Elements))
                    .ToImmutableArray();
                if (unknownUses.Length > 0 && !usesRepaired)
                {
                    // The catalog was sent, so an action it does not have means the model invented
                    // it or misread what the setup needs. One more try with the actions listed is
                    // far cheaper than a proposal that cannot run.
                    usesRepaired = true;
                    repair = UsesRepair(unknownUses, environment.Skills);
                    continue;
                }

                // This applies only when the user asked for something, there was a previous
                // proposal, and both the graph diff and the name show no change. The first time,
                // the instruction goes back to the model. The second time, the loop breaks to the
                // "nothing changed" path below.
                if (previousDocument != null && userText != null && previous != null &&
                    WorkflowProposalDiff.Between(previousDocument, document) is { IsEmpty: true }
                    && string.Equals(previous.Name, ProposalName(proposed, document), StringComparison.Ordinal))
                {
                    // Same proposal as a thing the user asked to change. A model that answers
                    // without changing anything gets the instruction back once, before Zensavex
                    // believes it was understood.
                    if (emptyRetried)
                    {
                        // Leaving the loop here is the only way to reach the code after it. All
                        // other exits return.
                        break;
                    }

                    emptyRetried = true;
                    repair = $"Предложение не изменилось, а пользователь просил изменить его: «{userText}». Примени это исправление.";
                    continue;
                }

                var parts = new List<string>();
                parts.AddRange(unknownUses.Select(texts.UnknownAction));
                parts.AddRange(check.UnknownEvents.Select(texts.UnknownEvent));
                // The warning is added when the probe ran and failed, or when unknown statuses are
                // still left after the one repair allowed.
                if (verification.Check is { Ok: false } || unknown.Length > 0)
                {
                    parts.Add(texts.StatusesNotVerified);
                }

                AcceptProposal(
                    check.Text!,
                    ProposalName(proposed, document),
                    proposed.Description,
                    proposed.Changes,
                    proposed.Evidence,
                    proposed.Elements,
                    rules,
                    environment,
                    answer,
                    reply,
                    [.. parts],
                    previousDocument);
                return;
            }

            // The model answered with the same text as asked to change. Nothing becomes a failure,
            // the proposal stays and the assistant says nothing changed.
            if (reply != null)
            {
                AddMessage(SetupMessageKind.Assistant, reply);
            }

            AddMessage(SetupMessageKind.Local, texts.NothingChanged);
            Settle(before.Phase == SetupPhase.Confirming ? SetupPhase.Proposing : StablePhase(before));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Cancelled(before);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Setup assistant turn failed unexpectedly");
            Fail(SetupFailureKind.Failed, "The model call failed.", userText, before);
        }
    }

    /// <summary>Moves the conversation to a proposal that is valid and can be confirmed.</summary>
    void AcceptProposal(
        string text,
        string name,
        string? description,
        ImmutableArray<string> changes,
        ImmutableArray<SetupModelEvidence> evidence,
        ImmutableArray<SetupProposedElement> elements,
        SetupRulesDraft? rules,
        SetupEnvironment environment,
        SetupModelAnswer? answer,
        string? reply,
        ImmutableArray<string> warnings = default,
        WorkflowDocument? previousDocument = null)
    {
        var document = WorkflowDocuments.Parse(text).Document;
        var previous = Snapshot.Proposal;
        // A caller inside the loop passes the document it already parsed. Otherwise the current
        // proposal is parsed here so the diff can be built.
        previousDocument ??= previous == null ? null : WorkflowDocuments.Parse(previous.Yaml).Document;
        var parts = previousDocument == null
            ? ImmutableArray<WorkflowProposalChange>.Empty
            : WorkflowProposalDiff.Between(previousDocument, document!);
        var resolvedEvidence = evidence.OrEmpty()
            .Select(Resolve).ToArray().ToImmutableArray();
        // In history mode, a proposal whose evidence matched no digest example is flagged, so a
        // claim without a quote is visible.
        var missingHistory = Snapshot.Mode == SetupMode.History
            && !resolvedEvidence.Any(e => e.ExampleText != null);

        var needed = ElementsNeeded(document!, elements, previous);
        var allWarnings = warnings.OrEmpty().ToBuilder();
        allWarnings.AddRange(environment.RepositoryWarnings(document!));
        foreach (var element in elements.OrEmpty())
        {
            var problem = LocalElementStore.Problem(element.ToElement());
            // A broken element that the workflow actually needs is dropped from needed and shows
            // only through the missing-element repair. A broken one that is merely offered becomes
            // a warning.
            if (problem != null && needed.All(n => n.Id != element.Id))
            {
                allWarnings.Add($"local.{element.Id}: {problem}");
            }
        }

        var proposal = new SetupProposal(
            name,
            description,
            text,
            changes.OrEmpty(),
            parts,
            resolvedEvidence,
            missingHistory,
            allWarnings.ToImmutable(),
            needed,
            rules ?? previous?.Rules,
            (previous?.Revision ?? 0) + 1);
        if (reply != null)
        {
            AddMessage(SetupMessageKind.Assistant, reply);
        }

        // The answer's own question is the one asked when it asked one. A new local element wins:
        // it has to be created, because otherwise the workflow fails immediately.
        SetupQuestion? question = answer?.Question == null ? null : ModelQuestion(answer.Question);
        if (needed.FirstOrDefault(e => !e.Confirmed) is { } blocking)
        {
            question = ElementQuestion(blocking);
        }

        var phase = SetupPhase.Proposing;
        // The model's "confirm" moves straight to Confirming only when nothing is left to ask.
        // ResumePhase is then set to Proposing, so a retry after a failure from Confirming returns
        // to the proposal.
        if (answer?.Next == "confirm" && question == null)
        {
            phase = SetupPhase.Confirming;
        }

        // Connection is cleared here and set again just below when one is still missing. A connect
        // button therefore never outlives the proposal it was shown for.
        Set(state => state with
        {
            PendingText = null,
            ResumePhase = phase == SetupPhase.Confirming ? SetupPhase.Proposing : state.ResumePhase,
            Snapshot = state.Snapshot with
            {
                Proposal = proposal,
                Question = question,
                Phase = phase,
                IsBusy = false,
                BusyText = null,
                Failure = null,
                Connection = null,
            },
        });

        // A connection the model named wins when it is not connected yet. Otherwise the first
        // connection the workflow itself requires and the machine lacks is used.
        var missing = answer?.Connection is { } help && !environment.IsConnected(help.Kind)
            ? help.Kind
            : NextMissingConnection(document!, environment);
        if (missing != null)
        {
            NeedConnection(
                missing,
                answer?.Connection?.Reason is { Length: > 0 } r ? r : Texts.ConnectionNeeded(missing),
                answer?.Connection?.ProjectKey ?? ProjectKeyOf(document!, rules),
                answer?.Connection?.SampleIssue);
        }
    }

    /// <summary>
    /// A model answer that asks something instead of proposing. The question it asked is the one
    /// shown. A connection it named is opened, never hidden behind an empty screen.
    /// </summary>
    async Task AnsweredAsync(
        SetupModelAnswer answer,
        string? reply,
        SetupEnvironment environment,
        CancellationToken ct)
    {
        if (reply != null)
        {
            AddMessage(SetupMessageKind.Assistant, reply);
        }

        var hasProposal = Snapshot.Proposal != null;
        var question = answer.Question == null ? null : ModelQuestion(answer.Question);
        var phase = hasProposal ? SetupPhase.Proposing : SetupPhase.Asking;
        // With no proposal and nothing to ask, the model can hand the conversation to the manual
        // description.
        if (hasProposal == false && question == null && answer.Next == ManualOption)
        {
            phase = SetupPhase.ManualDescription;
        }

        if (hasProposal && question == null && answer.Next == "confirm")
        {
            // The model says the proposal is ready. Confirming opens only once every local
            // element is confirmed.
            if (Snapshot.Proposal!.Elements.All(e => e.Confirmed))
            {
                phase = SetupPhase.Confirming;
            }
        }

        Set(state => state with
        {
            PendingText = null,
            ResumePhase = phase == SetupPhase.Confirming ? SetupPhase.Proposing : state.ResumePhase,
            Snapshot = state.Snapshot with
            {
                Phase = phase,
                Question = question,
                IsBusy = false,
                BusyText = null,
                Failure = null,
                Connection = null,
            },
        });

        // When a connection is named, the start options are not offered, even if the model also
        // asked for templates. A connected kind changes nothing.
        if (answer.Connection is { } connection)
        {
            if (!environment.IsConnected(connection.Kind))
            {
                NeedConnection(
                    connection.Kind,
                    connection.Reason.Length > 0 ? connection.Reason : Texts.ConnectionNeeded(connection.Kind),
                    connection.ProjectKey,
                    connection.SampleIssue);
            }

            return;
        }

        if (!hasProposal && question == null && answer.Next == "templates")
        {
            await OfferStartAsync(Texts.PickTemplate, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Says what the model could not do with the facts it was given, and keeps the conversation open.</summary>
    void GaveUp(string? reply, SetupProposal? previous, SetupSnapshot before)
    {
        if (reply != null && previous != null)
        {
            AddMessage(SetupMessageKind.Assistant, reply);
        }

        if (previous != null)
        {
            AddMessage(SetupMessageKind.Local, Texts.RepairGaveUp);
            Settle(StablePhase(before));
        }
    }

    /// <summary>
    /// Whether the proposal names statuses the project does not have. The tracker's real statuses
    /// are read once per project and kept in the conversation.
    /// </summary>
    async Task<Verification> VerifyStatusesAsync(
        WorkflowDocument document,
        SetupRulesDraft? rules,
        string? projectHint,
        string? sampleHint,
        SetupEnvironment environment,
        CancellationToken ct)
    {
        var references = WorkflowStatusReferences.Of(document.Graph).ToList();
        if (rules?.Body.Statuses is { } rulesStatuses)
        {
            foreach (var status in rulesStatuses.InProgress.Concat(rulesStatuses.Testing)
                         .Concat(rulesStatuses.Returned).Concat(rulesStatuses.Done))
            {
                references.Add(new WorkflowStatusReference("rules", "statuses", status));
            }
        }

        // With no Jira requirement and no status names anywhere, there is nothing to check and no
        // probe is made.
        if (!SetupConnections.Required(document.Graph).Contains("jira") && references.Count == 0)
        {
            return new Verification(null, ImmutableArray<string>.Empty);
        }

        // The project comes from, in order: the model's hint, the rules, the first JQL trigger,
        // then the most mentioned issue prefix in the digest.
        var project = projectHint ?? rules?.Project ?? ProjectKeyOf(document, null) ?? TopIssuePrefix();
        if (project == null || environment.Jira(DigestJiraHosts()) is not { } account)
        {
            return new Verification(null, ImmutableArray<string>.Empty);
        }

        // A project already probed successfully is not probed again in this conversation. Failed
        // probes are not reused by VerifiedFor, so those are retried.
        var check = VerifiedFor(project)
            ?? await ProbeAsync(account, project, sampleHint ?? SampleFor(project), ct).ConfigureAwait(false);
        // Unknown statuses are reported only against a successful probe. A failed probe yields an
        // empty unknown list together with the failing check, which callers turn into the "not
        // verified" warning.
        return check is not { Ok: true }
            ? new Verification(check, ImmutableArray<string>.Empty)
            : new Verification(check, WorkflowStatusReferences.Unknown(references, check.KnownNames));
    }

    /// <summary>Reads a project's statuses from the tracker and keeps the result in the conversation.</summary>
    async Task<SetupStatusCheck> ProbeAsync(
        SetupAccount account,
        string project,
        string? sample,
        CancellationToken ct)
    {
        // The busy text is swapped without persisting and restored in finally, so a probe that
        // throws or is cancelled does not leave "Checking" on the panel or on disk.
        var busyText = Snapshot.BusyText;
        Set(state => state with { Snapshot = state.Snapshot with { BusyText = Texts.Checking } }, persist: false);
        TrackerProjectProbe probe;
        try
        {
            probe = await _tracker.ProbeProjectAsync(account.Id, project, sample, ct).ConfigureAwait(false);
        }
        finally
        {
            Set(state => state with { Snapshot = state.Snapshot with { BusyText = busyText } }, persist: false);
        }

        // Known names are the union of the statuses, the transition names and targets, and the
        // from and to statuses of observed changes. They are trimmed and deduplicated
        // case-insensitively. For example, statuses {Open, Done} plus transition "Start" to "In
        // Progress" gives four names.
        var names = probe.Statuses.Select(s => s.Name)
            .Concat(probe.Transitions.SelectMany(t => new[] { t.Name, t.To.Name }))
            .Concat(probe.ObservedChanges.SelectMany(c => new[] { c.FromStatusName, c.ToStatusName }).OfType<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToImmutableArray();
        var check = new SetupStatusCheck(
            probe.ProjectKey,
            probe.Ok,
            probe.Error,
            probe.StatusNames.ToImmutableArray(),
            probe.SampleKey,
            probe.SampleStatus?.Name,
            probe.Transitions.Select(t => t.To.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToImmutableArray(),
            names,
            _time.GetUtcNow());
        // Only one check is kept per project key, compared case-insensitively. A new probe
        // replaces the older one, whether it succeeded or not.
        Set(state =>
        {
            // The probe that is kept for a project is the newest one.
            var kept = new List<SetupStatusCheck>();
            kept.AddRange(state.Snapshot.Verified.Where(
                v => !string.Equals(v.ProjectKey, check.ProjectKey, StringComparison.OrdinalIgnoreCase)));
            kept.Add(check);
            return state with { Snapshot = state.Snapshot with { Verified = [.. kept] } };
        });
        AddMessage(
            SetupMessageKind.Local,
            check.Ok ? Texts.Verified(check) : Texts.VerifyFailed(project, check.Error ?? "unknown error."));
        return check;
    }

    /// <summary>What the last probe of this project said, when there is one.</summary>
    SetupStatusCheck? VerifiedFor(string project)
    {
        return Snapshot.Verified.FirstOrDefault(
            v => v.Ok && string.Equals(v.ProjectKey, project, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Marks the proposal with a warning that its statuses were not checked against the tracker.
    /// Kept once, so a status that could not be checked does not accumulate marker after marker.
    /// </summary>
    void MarkStatusesNotVerified()
    {
        var marker = Texts.StatusesNotVerified;
        var current = Snapshot.Proposal;
        // The marker is compared as text in the current language, so it is added at most once.
        if (current == null || current.Warnings.Contains(marker))
        {
            return;
        }

        Set(state => state with
        {
            Snapshot = state.Snapshot with
            {
                Proposal = current with { Warnings = current.Warnings.Add(marker) },
            },
        });
    }

    /// <summary>
    /// The instruction sent back when a workflow names a status the tracker does not have. The
    /// real statuses are the point of the line; where the names belong is the last thing it says.
    /// </summary>
    static string StatusRepair(SetupStatusCheck check, ImmutableArray<string> unknown)
    {
        // Names seen only in history or transitions are listed apart from the project's real
        // statuses, so the model prefers the real ones.
        var other = check.KnownNames.Except(check.Statuses, StringComparer.OrdinalIgnoreCase).ToList();
        var sb = new System.Text.StringBuilder();
        sb.Append($"В проекте {check.ProjectKey} нет статусов: {string.Join(", ", unknown.Select(n => "«" + n + "»"))}. ");
        sb.Append($"Настоящие статусы: {string.Join(", ", check.Statuses)}");
        if (other.Count > 0)
        {
            sb.Append($" (в истории и переходах также: {string.Join(", ", other)})");
        }

        sb.Append(". Используй только их — в YAML и в proposal.rules — и верни то же предложение.");
        return sb.ToString();
    }

    /// <summary>The repair for an action the model invented instead of using what Zensavex has.</summary>
    static string UsesRepair(ImmutableArray<string> unknown, ImmutableArray<string> skills)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"В Zensavex нет действий: {string.Join(", ", unknown)}. ");
        sb.Append("Доступные действия перечислены в формате. Замени каждое: ");
        sb.Append("шагом агента");
        if (skills.Length > 0)
        {
            // At most 12 skills are named, to keep the repair short. The full list of up to
            // MaxSkills is already in the prompt state.
            sb.Append($" (если подходит, с навыком из state.skills: {string.Join(", ", skills.Take(12))})");
        }

        sb.Append(" или локальным элементом local.<id> с описанием в proposal.elements (argv без оболочки). ");
        sb.Append("Остальное оставь как было.");
        return sb.ToString();
    }

    /// <summary>The first tracker connection a workflow still needs and the machine does not have.</summary>
    string? NextMissingConnection(WorkflowDocument document, SetupEnvironment environment)
    {
        return SetupConnections.Required(document.Graph).FirstOrDefault(kind => !environment.IsConnected(kind));
    }

    /// <summary>The panel's connect buttons. No Jira account means the host of the digest's own `url`.</summary>
    void NeedConnection(string kind, string reason, string? projectKey, string? sample)
    {
        // Only a Jira connection gets a base URL, taken from the first Jira host in the digest.
        // Without a digest, the help has no URL.
        var host = kind == "jira" ? DigestJiraHosts().FirstOrDefault() : null;
        var baseUrl = host == null ? null : "https://" + host;
        var help = SetupConnections.Help(
            kind,
            reason,
            baseUrl,
            projectKey,
            sample ?? (projectKey == null ? null : SampleFor(projectKey)));
        // The phase to return to is recorded only on first entry. A second NeedConnection while
        // already waiting keeps the original, so returning does not land back in NeedsConnection.
        Set(state => state with
        {
            ConnectionReturn = state.Snapshot.Phase == SetupPhase.NeedsConnection ? state.ConnectionReturn : state.Snapshot.Phase,
            Snapshot = state.Snapshot with { Phase = SetupPhase.NeedsConnection, Connection = help },
        });
    }

    async Task<SetupEnvironment> ReadEnvironmentAsync(CancellationToken ct)
    {
        // Each source below is read on its own. A failing one is logged and left empty, so one
        // broken service does not stop the turn. Cancellation is let through.
        var accounts = ImmutableArray<SetupAccount>.Empty;
        var repositories = ImmutableArray<RepositoryListItem>.Empty;
        var repositoriesListed = false;
        var skills = ImmutableArray<string>.Empty;
        var telegram = false;
        string? telegramName = null;
        using var scope = _scopes.CreateScope();
        var services = scope.ServiceProvider;
        try
        {
            var integrations = services.GetService<IIntegrationAccountService>();
            if (integrations != null)
            {
                var listed = await integrations.ListAsync(ct).ConfigureAwait(false);
                accounts = listed
                    .Select(a =>
                    {
                        var kind = SetupConnections.KindOf(a.Provider);
                        return kind == null ? null : new SetupAccount(a.Id, kind, a.DisplayName, a.BaseUrl);
                    })
                    .OfType<SetupAccount>().ToArray().ToImmutableArray();
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Setup assistant: the integration accounts could not be listed");
        }

        try
        {
            var settings = services.GetService<ISettingsService>();
            if (settings != null)
            {
                telegramName = await settings.GetAsync("automation.telegram.botUsername", ct).ConfigureAwait(false);
                var chat = await settings.GetAsync("automation.telegram.chatId", ct).ConfigureAwait(false);
                telegram = !string.IsNullOrWhiteSpace(telegramName) && !string.IsNullOrWhiteSpace(chat);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Setup assistant: the Telegram settings could not be read");
        }

        try
        {
            var repos = services.GetService<IRepoService>();
            if (repos != null)
            {
                var listed = await repos.ListRepositoriesAsync(ct).ConfigureAwait(false);
                repositories = listed.ToArray().ToImmutableArray();
                // The flag is set only after a successful listing. That lets RepositoryWarnings
                // tell "no repositories" from "could not list" and stay silent on the latter.
                repositoriesListed = true;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Setup assistant: the repositories could not be listed");
        }

        try
        {
            var discovery = services.GetService<ISkillDiscoveryService>();
            if (discovery != null)
            {
                var result = await discovery.DiscoverAsync([], null, ct).ConfigureAwait(false);
                // Skill names are deduplicated and sorted ordinally before the MaxSkills cut, so
                // the same 60 are sent every turn.
                skills = result.Skills.Select(s => s.Name).Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(MaxSkills)
                    .ToArray().ToImmutableArray();
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Setup assistant: the installed skills could not be listed");
        }

        return new SetupEnvironment(
            accounts,
            telegram,
            string.IsNullOrWhiteSpace(telegramName) ? null : telegramName.Trim(),
            repositories,
            repositoriesListed,
            skills);
    }

    SetupPromptInput PromptInput(
        SetupEnvironment environment,
        string? userText,
        string? repair,
        string? currentYaml)
    {
        var snapshot = Snapshot;
        var connections = SetupConnections.Kinds
            .SelectMany<string, SetupConnectionState>(kind =>
            {
                if (kind == "telegram")
                {
                    return new[] { new SetupConnectionState(kind, environment.TelegramConnected, environment.TelegramName, null) };
                }

                var accounts = environment.Accounts.Where(a => a.Kind == kind).ToList();
                return accounts.Count != 0
                    ? accounts.Select(a => new SetupConnectionState(kind, true, a.Name, HostOf(a.BaseUrl)))
                    : new[] { new SetupConnectionState(kind, false, null, null) };
            })
            .ToList();
        var repositories = environment.Repositories.Select(r => new SetupRepositoryState(
            r.DisplayName,
            r.OriginGroup,
            r.ProviderHint.ToString().ToLowerInvariant())).ToList();
        // Local messages are the assistant's own notes and are kept out of the model's transcript.
        var transcript = snapshot.Messages.Where(m => m.Kind != SetupMessageKind.Local).ToList();
        // SendAsync adds the user line before the turn, so without this removal the model would
        // see the current message twice.
        if (userText != null && transcript.Count > 0 && transcript[^1].Kind == SetupMessageKind.User
            && transcript[^1].Text == userText)
        {
            // The current message is passed separately.
            transcript.RemoveAt(transcript.Count - 1);
        }

        return new SetupPromptInput(
            snapshot.Phase.ToString().ToLowerInvariant(),
            snapshot.Language,
            snapshot.Mode.ToString().ToLowerInvariant(),
            connections,
            repositories,
            environment.Skills,
            snapshot.Verified,
            snapshot.Mode == SetupMode.History ? _digest?.Text : null,
            transcript,
            currentYaml,
            repair,
            userText);
    }

    /// <summary>
    /// What a typed template is filled with: the machine's repositories, the Jira host when there
    /// are several accounts, the history's issue prefixes, the time zone and the chosen project's
    /// statuses.
    /// </summary>
    SetupTemplateContext TemplateContext(SetupEnvironment environment)
    {
        // A Jira host is passed to the template only when there is more than one Jira account,
        // which is when the template must name which one.
        var realm = environment.Accounts.Where(a => a.Kind == "jira").ToList().Count > 1
            ? environment.Jira(DigestJiraHosts()) is { } account ? HostOf(account.BaseUrl) : null
            : null;
        var picked = _state.TemplateAnswers.TryGetValue("project", out var projects) && !projects.IsDefaultOrEmpty
            ? projects[0]
            : null;
        // Statuses are filled in only from a successful probe of the project picked in the
        // template's "project" answer.
        var knownStatuses = picked != null && VerifiedFor(picked) is { } checkedFor
            ? checkedFor.Statuses
            : ImmutableArray<string>.Empty;
        var repositories = new List<string>();
        repositories.AddRange(environment.Repositories.Select(r => r.DisplayName));
        return new SetupTemplateContext(repositories, realm, IssuePrefixes(), _timeZone, knownStatuses);
    }

    /// <summary>The setup's own workflow so the model edits it instead of writing 200 lines from nothing.</summary>
    string? TemplateSkeleton(SetupEnvironment environment)
    {
        var templateId = _state.TemplateId;
        if (Snapshot.Mode != SetupMode.Template || templateId == null || WorkflowBuiltInTemplates.Find(templateId) == null)
        {
            return null;
        }

        return WorkflowSetupTemplates.Fill(templateId, _state.TemplateAnswers, TemplateContext(environment));
    }

    /// <summary>The digest's prefixes, both issue-tracker projects and code-review repositories.</summary>
    IReadOnlyList<string> IssuePrefixes()
    {
        // Prefixes are merged across projects and ranked by total mentions, with ties broken
        // ordinally, so TopIssuePrefix is stable.
        return _digest == null
            ? Array.Empty<string>()
            : _digest.Model.Projects.SelectMany(p => p.IssuePrefixes)
                .GroupBy(p => p.Prefix, StringComparer.Ordinal)
                .OrderByDescending(g => g.Sum(p => p.Mentions)).ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Key).ToArray();
    }

    /// <summary>The prefix of the tracker projects the user mostly works in.</summary>
    string? TopIssuePrefix() => IssuePrefixes().FirstOrDefault();

    /// <summary>A real issue key of the project, when the history has one. Used only to confirm access.</summary>
    string? SampleFor(string project)
    {
        return _digest?.Model.Projects.SelectMany(p => p.IssuePrefixes)
            .Where(p => string.Equals(p.Prefix, project, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => p.Mentions)
            .Select(p => p.Sample)
            .FirstOrDefault();
    }

    /// <summary>Hosts for multi-account matching: the Jira hosts the history mentions.</summary>
    IReadOnlyList<string> DigestJiraHosts()
    {
        var hosts = _digest?.Model.Systems.FirstOrDefault(s => s.System == "jira")?.Hosts;
        return hosts is { IsDefault: false } found ? found : ImmutableArray<string>.Empty;
    }

    /// <summary>Keeps the excerpt the quote was matched against, not the model's own words.</summary>
    SetupEvidence Resolve(SetupModelEvidence evidence)
    {
        HistoryExample? example = null;
        // Evidence keeps the digest's own excerpt for a known example id. An unknown id keeps the
        // observation with no example text.
        if (!string.IsNullOrEmpty(evidence.ExampleId) && _digest?.Examples.TryGetValue(evidence.ExampleId!, out var found) == true)
        {
            example = found;
        }

        return new SetupEvidence(
            evidence.Observation,
            evidence.ExampleId,
            example?.Text,
            example?.ProjectName,
            evidence.Scope);
    }

    /// <summary>
    /// The local elements the proposal uses and that do not exist yet, offered now or before. One
    /// confirmed before with the same definition stays confirmed.
    /// </summary>
    ImmutableArray<SetupProposedElement> ElementsNeeded(
        WorkflowDocument document,
        ImmutableArray<SetupProposedElement> offered,
        SetupProposal? previous)
    {
        // Action nodes whose uses is "local.<id>" give the ids. u[6..] cuts the six characters of
        // "local.".
        var used = document.Graph.Nodes
            .Where(n => n.Type == WorkflowNodeType.Action)
            .Select(n => n.GetText("uses")?.Trim())
            .OfType<string>()
            .Where(u => u.StartsWith("local.", StringComparison.Ordinal))
            .Select(u => u[6..])
            .ToHashSet(StringComparer.Ordinal);
        // An element is kept only if the workflow uses it, it has no problem, and it does not
        // exist in the store. Elements offered now come first, so for a duplicate id the new
        // definition wins over the previous one.
        return offered.OrEmpty()
            .Concat(previous?.Elements ?? ImmutableArray<SetupProposedElement>.Empty)
            .Where(e => used.Contains(e.Id)
                && LocalElementStore.Problem(e.ToElement()) == null
                && _elements.Find(e.Id) == null)
            .GroupBy(e => e.Id, StringComparer.Ordinal)
            .Select(g =>
            {
                var element = g.First();
                // The same element already confirmed stays confirmed across a new proposal.
                var unchanged = previous?.Elements.Any(p => p.Confirmed && SameDefinition(p, element)) == true;
                return element with { Confirmed = unchanged };
            })
            .ToArray()
            .ToImmutableArray();
    }

    static bool SameDefinition(SetupProposedElement a, SetupProposedElement b)
    {
        return string.Equals(a.Id, b.Id, StringComparison.Ordinal)
            && string.Equals(a.Title, b.Title, StringComparison.Ordinal)
            && a.Argv.SequenceEqual(b.Argv, StringComparer.Ordinal)
            && a.Inputs.SequenceEqual(b.Inputs, StringComparer.Ordinal)
            && a.TimeoutSeconds == b.TimeoutSeconds
            && a.ReadOnly == b.ReadOnly;
    }

    bool IsLocalElement(string uses, ImmutableArray<SetupProposedElement> offered)
    {
        if (!uses.StartsWith("local.", StringComparison.Ordinal))
        {
            return false;
        }

        var id = uses["local.".Length..];
        // offered may be default when the model sent no elements. The IsDefault check avoids
        // enumerating a default array, which would throw.
        return (offered.IsDefault == false && offered.Any(e => e.Id == id && LocalElementStore.Problem(e.ToElement()) == null))
            || Snapshot.Proposal?.Elements.Any(e => e.Id == id) == true
            || _elements.Find(id) != null;
    }

    SetupQuestion ElementQuestion(SetupProposedElement element)
    {
        return new SetupQuestion(
            ElementSource + ":" + element.Id,
            Texts.ElementQuestion(element),
            [
                new SetupOption(CreateOption, Texts.CreateElement),
                new SetupOption(AgentOption, Texts.UseAgentInstead),
            ],
            Multi: false,
            AllowFreeText: true,
            ElementSource);
    }

    static SetupQuestion ModelQuestion(SetupModelQuestion question)
    {
        return new SetupQuestion(
            ModelSource + ":" + question.Id,
            question.Text,
            question.Options,
            question.Multi,
            question.AllowFreeText,
            ModelSource);
    }

    static SetupRulesDraft? RulesOf(SetupModelRules? rules)
    {
        if (rules == null)
        {
            return null;
        }

        var statuses = new RuleStatuses(rules.InProgress, rules.Testing, rules.Returned, rules.Done);
        var body = new ProjectRuleBody(
            statuses,
            OnReturn: string.IsNullOrEmpty(rules.OnReturn)
                ? null
                : new RuleOnReturn(rules.OnReturn!, rules.ReturnHarness, false),
            Merge: string.IsNullOrEmpty(rules.MergeMode)
                ? null
                : new RuleMerge(rules.MergeMode!, rules.MergeStrategy),
            MayComment: rules.MayComment,
            MayTransition: rules.MayTransition);
        // The project key is upper-cased so it matches probe keys and digest prefixes, whichever
        // case the model wrote.
        return new SetupRulesDraft(rules.Project.ToUpperInvariant(), rules.Connection, body);
    }

    static string ProposalName(SetupModelProposal proposal, WorkflowDocument document)
    {
        if (!string.IsNullOrEmpty(proposal.Name))
        {
            return proposal.Name!;
        }

        return string.IsNullOrEmpty(document.Graph.Name) ? "Workflow" : document.Graph.Name!;
    }

    /// <summary>
    /// The YAML carries the name the model gave the proposal, so the checked text is rendered and
    /// checked again only when the names differ.
    /// </summary>
    ProposalCheck Named(ProposalCheck check, string name)
    {
        var document = check.Document;
        // The document is re-rendered only when the model's name differs from the name in the
        // YAML. The re-check keeps the text and its document consistent.
        if (!check.Accepted || string.IsNullOrWhiteSpace(name) || document == null
            || string.Equals(document.Graph.Name, name.Trim(), StringComparison.Ordinal))
        {
            return check;
        }

        return WorkflowProposalValidator.Check(WorkflowDocuments.Render(WorkflowCopies.Duplicate(document, name.Trim())), _catalog);
    }

    /// <summary>The project of the first watch, for a connection the model named without one.</summary>
    static string? ProjectKeyOf(WorkflowDocument document, SetupRulesDraft? rules)
    {
        if (rules != null)
        {
            return rules.Project;
        }

        foreach (var node in document.Graph.Nodes.Where(n => n.Type == WorkflowNodeType.Trigger))
        {
            // Only a trigger with a "with" mapping holding a jql scalar is read. The first trigger
            // that matches wins.
            if (node.Get("with") is YamlMapping args && args.Get("jql") is YamlScalar jql)
            {
                var match = JqlProject().Match(jql.Value);
                if (match.Success)
                {
                    return match.Groups[1].Value.ToUpperInvariant();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// This matches "project = KEY", "project in (KEY" or a quoted key: a letter followed by 1 to 9
    /// letters or digits, in any case.
    /// </summary>
    [GeneratedRegex("project\\s*(?:=|in)\\s*\\(?\\s*\"?([A-Za-z][A-Za-z0-9]{1,9})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex JqlProject();

    static string? HostOf(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : null;
    }

    /// <summary>Runs one operation at a time. A second request is ignored while the first works.</summary>
    async Task Exclusive(Func<Task> operation)
    {
        // WaitAsync(0) does not queue. A request made while another runs returns at once without
        // doing anything, so a double click runs only once.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            await operation().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    void Reset(SetupMode mode, bool keepDigest = false)
    {
        if (!keepDigest)
        {
            _digest = null;
        }

        _shrinkNext = false;
        // Reset replaces the whole state, including the template answers, verified checks and
        // message counter, and persists it.
        Set(_ => SetupSessionState.Empty with { Snapshot = SetupSnapshot.Empty with { Mode = mode } });
    }

    void Busy(SetupPhase phase, string text, string? pending)
    {
        Set(state => state with
        {
            PendingText = pending,
            ResumePhase = state.Snapshot.IsBusy ? state.ResumePhase : StablePhase(state.Snapshot),
            Snapshot = state.Snapshot with { Phase = phase, IsBusy = true, BusyText = text, Failure = null },
        });
    }

    void Settle(SetupPhase phase)
    {
        Set(state => state with
        {
            PendingText = null,
            Snapshot = state.Snapshot with { Phase = phase, IsBusy = false, BusyText = null },
        });
    }

    void Cancelled(SetupSnapshot before)
    {
        Set(state => state with
        {
            PendingText = null,
            Snapshot = state.Snapshot with
            {
                Phase = StablePhase(before),
                Question = before.Question,
                IsBusy = false,
                BusyText = null,
            },
        });
        AddMessage(SetupMessageKind.Local, Texts.Cancelled);
    }

    void Fail(SetupFailureKind kind, string message, string? pending, SetupSnapshot before)
    {
        _logger.LogInformation("Setup assistant turn failed: {Kind}", kind);
        Set(state => state with
        {
            PendingText = pending,
            ResumePhase = StablePhase(before),
            Snapshot = state.Snapshot with
            {
                Phase = SetupPhase.Failed,
                Failure = new SetupFailure(kind, message),
                IsBusy = false,
                BusyText = null,
            },
        });
    }

    static SetupPhase StablePhase(SetupSnapshot snapshot)
    {
        // Transient phases are never a place to resume to. They map to Proposing when there is a
        // proposal, otherwise to Idle.
        return snapshot.Phase is SetupPhase.Analyzing or SetupPhase.Refining or SetupPhase.Failed
            ? snapshot.Proposal == null ? SetupPhase.Idle : SetupPhase.Proposing
            : snapshot.Phase;
    }

    void AddMessage(SetupMessageKind kind, string text)
    {
        // Message ids are m1, m2 and so on from Counter. Restore continues the same counter, so
        // ids stay unique across restarts.
        Set(state => state with
        {
            Counter = state.Counter + 1,
            Snapshot = state.Snapshot with
            {
                Messages = state.Snapshot.Messages.Add(
                    new SetupMessage($"m{state.Counter + 1}", kind, text, _time.GetUtcNow())),
            },
        });
    }

    /// <summary>
    /// Every change is written to the store unless persist is false. Those transient busy-text
    /// swaps are never saved.
    /// </summary>
    void Set(Func<SetupSessionState, SetupSessionState> change, bool persist = true)
    {
        var next = change(_state);
        Volatile.Write(ref _state, next);
        if (persist)
        {
            _store.Save(next);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A conversation that was open when the app closed. The digest is not saved, so the history
    /// is read again; a question is asked again; a proposal stays as proposed. A conversation
    /// that was mid-answer is shown as interrupted, with the answer available to send again.
    /// </summary>
    SetupSessionState Restore(SetupSessionState? saved)
    {
        if (saved == null)
        {
            return SetupSessionState.Empty;
        }

        // Busy state and the digest text are never restored, because no work survives the restart.
        var restored = saved.Snapshot with { IsBusy = false, BusyText = null, DigestText = null };
        if (restored.Phase is SetupPhase.Analyzing or SetupPhase.Refining)
        {
            var texts = SetupTexts.For(restored.Language);
            // The interruption message takes the next counter value, and the counter is saved with
            // it, so the next AddMessage does not reuse the id.
            var counter = saved.Counter + 1;
            restored = restored with
            {
                Phase = SetupPhase.Failed,
                Failure = new SetupFailure(
                    SetupFailureKind.Interrupted,
                    "Zensavex was closed while the model was working."),
                Messages = restored.Messages.Add(new SetupMessage(
                    "m" + counter.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    SetupMessageKind.Local,
                    texts.Interrupted,
                    _time.GetUtcNow())),
            };
            return saved with
            {
                Snapshot = restored,
                Counter = counter,
                ResumePhase = saved.ResumePhase ?? (restored.Proposal == null ? SetupPhase.Idle : SetupPhase.Proposing),
            };
        }

        return saved with { Snapshot = restored };
    }

    /// <summary>
    /// The timeout tells whether a timeout is retryable. Everything else a model says is about how
    /// it was asked, which is broken whether or not the user retries, so it is never offered as a
    /// status to retry here.
    /// </summary>
    static SetupFailureKind Map(Model.HeadlessModelFailure failure)
    {
        // Only Timeout is treated as retryable in this sense. Unmapped failures become Failed.
        return failure switch
        {
            Model.HeadlessModelFailure.CliMissing => SetupFailureKind.CliMissing,
            Model.HeadlessModelFailure.NotLoggedIn => SetupFailureKind.NotLoggedIn,
            Model.HeadlessModelFailure.Timeout => SetupFailureKind.Timeout,
            Model.HeadlessModelFailure.BadOutput => SetupFailureKind.BadOutput,
            _ => SetupFailureKind.Failed,
        };
    }

    /// <summary>A fixed sentence per kind, for the rare model failure without its own detail.</summary>
    static string DefaultDetail(Model.HeadlessModelFailure failure)
    {
        return failure switch
        {
            Model.HeadlessModelFailure.CliMissing => "Claude Code or Codex isn't installed.",
            Model.HeadlessModelFailure.NotLoggedIn => "Run claude in a terminal and sign in.",
            Model.HeadlessModelFailure.Timeout => "The model took too long to answer.",
            Model.HeadlessModelFailure.BadOutput => "The model's answer is not the JSON Zensavex asked for.",
            _ => "The model call failed.",
        };
    }

    /// <summary>What Save found before anything was written. The question stays in place.</summary>
    WorkflowCreationResult Refuse(string reason)
    {
        // A refusal returns to proposing, so the user can fix the cause and confirm again.
        Set(state => state with { Snapshot = state.Snapshot with { Phase = SetupPhase.Proposing } });
        AddMessage(SetupMessageKind.Local, Texts.SaveRefused(reason));
        return WorkflowCreationResult.Refused(reason);
    }

    /// <summary>What a check of a proposal's statuses produced.</summary>
    private sealed record Verification(SetupStatusCheck? Check, ImmutableArray<string> Unknown);

    /// <summary>One integration account, as the setup cares about it.</summary>
    sealed record SetupAccount(Guid Id, string Kind, string Name, string? BaseUrl);

    /// <summary>What the machine has, read fresh before each model call so nothing is stale.</summary>
    sealed record SetupEnvironment(
        ImmutableArray<SetupAccount> Accounts,
        bool TelegramConnected,
        string? TelegramName,
        ImmutableArray<RepositoryListItem> Repositories,
        bool RepositoriesListed,
        ImmutableArray<string> Skills)
    {
        /// <summary>
        /// Telegram is connected through settings. Every other kind is connected through an
        /// integration account.
        /// </summary>
        public bool IsConnected(string kind) =>
            kind == "telegram"
                ? TelegramConnected
                : Accounts.Any(a => a.Kind == kind);

        /// <summary>Repositories the workflow names but the machine does not know. Not checked while the list itself could not be read.</summary>
        public ImmutableArray<string> RepositoryWarnings(WorkflowDocument document)
        {
            return RepositoriesListed
                ? WorkflowProposalValidator.RepositoryWarnings(document, Repositories)
                : ImmutableArray<string>.Empty;
        }

        /// <summary>
        /// The Jira account a resolved URL belongs to, or the only one there is. Two accounts is
        /// the rare case and a guess among them is acceptable.
        /// </summary>
        public SetupAccount? Jira(IReadOnlyList<string> hosts)
        {
            var jiras = Accounts.Where(a => a.Kind == "jira").ToList();
            // With no Jira account this is null. With exactly one, that account is used whatever
            // the hosts are.
            if (jiras.Count <= 1)
            {
                return jiras.FirstOrDefault();
            }

            return jiras.FirstOrDefault(a => hosts.Any(h =>
                       HostOf(a.BaseUrl) is { } host && string.Equals(host, h, StringComparison.OrdinalIgnoreCase)))
                   ?? jiras[0];
        }
    }
}
