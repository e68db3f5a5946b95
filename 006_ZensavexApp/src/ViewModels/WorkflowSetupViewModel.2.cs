/*
 * Presents a conversational workflow-setup session and forwards the user's actions to it. Every
 * session change, and every local operation's start and end, funnels into Apply, which reads the
 * session's current snapshot and copies it into observable properties and collections. Child view
 * models are rebuilt only when the matching snapshot object changes. User actions go through
 * RunAsync, which allows one operation at a time and owns the cancellation source that Cancel
 * triggers. Session Changed events are merged into a single pass that is posted to the UI thread.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Setup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The conversational workflow setup screen. This is a projection of the setup session: it owns
/// no setup state of its own, so what it shows never drifts away from the session.
/// </summary>
public sealed partial class WorkflowSetupViewModel : ViewModelBase
{
    /// <summary>
    /// The session is the only source of setup state, and Apply reads it through Snapshot each time
    /// it runs.
    /// </summary>
    private readonly WorkflowSetupSession _session;
    /// <summary>
    /// Optional. Without it, links cannot be opened and errors fall back to ErrorMessage instead of
    /// a dialog.
    /// </summary>
    private readonly IServiceScopeFactory? _scopes;
    /// <summary>
    /// Schedules work on the UI thread. It is injectable, so a caller can run the posted action
    /// some other way.
    /// </summary>
    private readonly Action<Action> _post;
    /// <summary>
    /// Cancellation source of the operation RunAsync is running. It is non-null only while that
    /// operation is in flight, and Apply reads it to decide busy and enabled states.
    /// </summary>
    private CancellationTokenSource? _call;
    /// <summary>
    /// Set to 1 while a projection pass is posted but has not yet run, so repeated Changed events
    /// post only one pass.
    /// </summary>
    private int _applyQueued;

    /// <summary>The snapshot last projected into the view, compared by reference.</summary>
    private SetupSnapshot? _shown;

    public WorkflowSetupViewModel(
        WorkflowSetupSession session,
        IServiceScopeFactory? scopes = null,
        Action<Action>? post = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _scopes = scopes;
        // By default, callbacks go to the Avalonia UI thread, because Apply touches bound
        // collections and properties.
        _post = post ?? (a => Dispatcher.UIThread.Post(a));
        Templates = WorkflowBuiltInTemplates.All;
        _session.Changed += OnSessionChanged;
        // Projects the session's current state right away, so a screen opened on a session already
        // in progress shows it without waiting for a Changed event.
        Apply();
    }

    /// <summary>The setup transcript as shown in the view.</summary>
    public ObservableCollection<WorkflowSetupMessageViewModel> Messages { get; } = [];

    /// <summary>The choices a structured question offers.</summary>
    public ObservableCollection<WorkflowSetupOptionViewModel> Options { get; } = [];

    /// <summary>The built-in templates offered as starting points.</summary>
    public ImmutableArray<WorkflowBuiltInTemplate> Templates { get; }

    /// <summary>Raised to return to the workflows list.</summary>
    public event EventHandler? BackRequested;

    /// <summary>Raised to open the editor on a workflow the assistant just saved.</summary>
    public event EventHandler<string>? OpenWorkflowRequested;

    /// <summary>Raised when the assistant saves a workflow, for the library to pick the new one up.</summary>
    public event EventHandler<string>? WorkflowSaved;

    /// <summary>Opens integration settings, where sign-in lives. Set by the shell.</summary>
    public Func<Task>? OpenIntegrationsAction { get; set; }

    /// <summary>Whether a session has started and has not been saved yet.</summary>
    public static bool IsInProgress(SetupSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A saved session counts as finished, even though its phase is not Idle and it still has
        // messages.
        if (snapshot.Phase == SetupPhase.Saved)
        {
            return false;
        }

        // Idle with no messages means nothing has started. Idle with messages, or any other phase,
        // counts as in progress.
        return snapshot.Phase != SetupPhase.Idle || !snapshot.Messages.IsDefaultOrEmpty;
    }

    /// <summary>The session snapshot being projected.</summary>
    public SetupSnapshot Snapshot => _session.Snapshot;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(IsSaved), nameof(IsConfirming),
        nameof(ComposerWatermark), nameof(CanType), nameof(CanSend), nameof(CanStartOver))]
    public partial SetupPhase Phase { get; set; }

    [ObservableProperty]
    public partial bool IsThinking { get; set; }

    [ObservableProperty]
    public partial string? BusyText { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEngine))]
    public partial string? EngineLabel { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQuestion))]
    public partial string? QuestionText { get; set; }

    [ObservableProperty]
    public partial bool IsMultiQuestion { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProposal))]
    public partial WorkflowSetupProposalViewModel? Proposal { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConnection))]
    public partial WorkflowSetupConnectionViewModel? Connection { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailure))]
    public partial WorkflowSetupFailureViewModel? Failure { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDigest))]
    public partial string? DigestText { get; set; }

    [ObservableProperty]
    public partial bool CanConfirm { get; set; }

    [ObservableProperty]
    public partial bool CanSave { get; set; }

    [ObservableProperty]
    public partial bool CanSaveAsCopy { get; set; }

    [ObservableProperty]
    public partial string? SavedId { get; set; }

    [ObservableProperty]
    public partial string? SavedName { get; set; }

    /// <summary>
    /// Each edit re-evaluates whether Send is enabled, because CanSend depends on the draft being
    /// non-blank.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    [NotifyPropertyChangedFor(nameof(CanSend))]
    public partial string Draft { get; set; } = string.Empty;

    public bool HasEngine => EngineLabel is not null;

    public bool HasQuestion => QuestionText is not null;

    public bool HasProposal => Proposal is not null;

    public bool HasConnection => Connection is not null;

    public bool HasFailure => Failure is not null;

    public bool HasDigest => !string.IsNullOrEmpty(DigestText);

    /// <summary>True before anything has happened yet: the entry point is showing.</summary>
    public bool IsIdle => Phase == SetupPhase.Idle && Messages.Count == 0 && !IsBusy;

    public bool IsSaved => Phase == SetupPhase.Saved;

    public bool IsConfirming => Phase == SetupPhase.Confirming;

    /// <summary>Whether the confirmation control is offered. Hidden once a proposal is saved.</summary>
    public bool ShowConfirmButton => HasProposal && !IsConfirming && !IsSaved;

    /// <summary>Whether a multi-selection question can be submitted.</summary>
    public bool CanFinishChoice =>
        IsMultiQuestion && !IsBusy && Options.Any(o => o.IsSelected);

    /// <summary>A saved session is read-only: there is nothing left to say.</summary>
    public bool CanType => Phase != SetupPhase.Saved;

    /// <summary>
    /// Whitespace-only drafts cannot be sent. SendAsync trims the text before passing it on.
    /// </summary>
    public bool CanSend => CanType && !IsBusy && !string.IsNullOrWhiteSpace(Draft);

    public bool CanStart => !IsBusy;

    /// <summary>
    /// Starting from a template or description is only offered when no proposal exists yet.
    /// </summary>
    public bool CanStartAfresh => CanStart && Proposal is null;

    /// <summary>
    /// Offered once a scan has come up empty. Sign-in has its own route into the assistant, so
    /// describing the process is only invited when nothing is blocking it.
    /// </summary>
    public bool CanDescribe => CanStartAfresh && Failure is not { OffersInstall: true };

    /// <summary>
    /// Available once anything has happened, meaning a non-Idle phase or a non-empty transcript,
    /// and nothing is running.
    /// </summary>
    public bool CanStartOver => !IsBusy && (Phase != SetupPhase.Idle || Messages.Count > 0);

    public bool CanChoose => !IsBusy;

    /// <summary>
    /// Cancel is offered only for a local call the assistant is visibly working on. Session-only
    /// busy states cannot be cancelled from here.
    /// </summary>
    public bool CanCancel => IsThinking && _call is not null;

    /// <summary>The composer prompt, which changes with what the assistant is asking for.</summary>
    public string ComposerWatermark => Phase switch
    {
        SetupPhase.Discovering => "Describe the process in your own words…",
        SetupPhase.Asking or SetupPhase.NeedsAccess => "Answer in your own words…",
        SetupPhase.Proposed or SetupPhase.Revising or SetupPhase.Confirming =>
            "Correct the proposal in your own words…",
        _ => "Write a message…",
    };

    /// <summary>Unhooks from the session. Call when the screen is torn down.</summary>
    public void Detach() => _session.Changed -= OnSessionChanged;

    [RelayCommand(CanExecute = nameof(CanStart))]
    public Task StartFromHistoryAsync() => RunAsync(ct => _session.StartFromHistoryAsync(ct));

    [RelayCommand(CanExecute = nameof(CanDescribe))]
    private Task DescribeAsync() =>
        CanDescribe ? RunAsync(ct => _session.StartManualAsync(ct)) : Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanStartAfresh))]
    private Task StartTemplateAsync(string? templateId) =>
        !string.IsNullOrWhiteSpace(templateId) && CanStartAfresh
            ? RunAsync(ct => _session.StartFromTemplateAsync(templateId!, ct))
            : Task.CompletedTask;

    /// <summary>Opens an existing workflow for editing in the assistant.</summary>
    public Task StartEditingAsync(string workflowId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);
        return RunAsync(ct => _session.StartEditingAsync(workflowId, ct));
    }

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // The check is repeated because the state may have changed since the button was enabled.
        if (!CanSend)
        {
            return;
        }

        var text = Draft.Trim();
        // The draft is cleared before awaiting, so the composer empties at once and the same text
        // cannot be sent twice.
        Draft = string.Empty;
        await RunAsync(ct => _session.SendAsync(text, ct)).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanChoose))]
    private async Task ChooseAsync(WorkflowSetupOptionViewModel? option)
    {
        // The question comes from the last projected snapshot, and the option must be in the
        // current list. A click on an option from a replaced question is ignored.
        if (option is null || IsBusy || _shown?.Question is not { } question || !Options.Contains(option))
        {
            return;
        }

        // In a multi-select question, clicking only toggles the option here. Nothing is sent until
        // FinishChoice. A single-select option is sent immediately as a one-element list.
        if (option.IsMulti)
        {
            option.IsSelected = !option.IsSelected;
            OnPropertyChanged(nameof(CanFinishChoice));
            FinishChoiceCommand.NotifyCanExecuteChanged();
            return;
        }

        await RunAsync(ct => _session.ChooseAsync(question.Id, [option.Id], ct)).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanFinishChoice))]
    private async Task FinishChoiceAsync()
    {
        // Sends the ids of all selected options, in list order. Nothing is sent unless at least
        // one option is selected.
        if (!CanFinishChoice || _shown?.Question is not { } question)
        {
            return;
        }

        var picked = Options.Where(o => o.IsSelected).Select(o => o.Id).ToList();
        await RunAsync(ct => _session.ChooseAsync(question.Id, picked, ct)).ConfigureAwait(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // An ObjectDisposedException from a source that RunAsync has already disposed is
        // swallowed.
        try
        {
            _call?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task RetryAsync() => RunAsync(ct => _session.RetryAsync(ct));

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task ConnectedAsync() => RunAsync(ct => _session.ConnectionChangedAsync(ct));

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        if (OpenIntegrationsAction is not null)
        {
            await OpenIntegrationsAction().ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private Task OpenTokenPageAsync() =>
        Connection?.TokenPageUrl is { Length: > 0 } url ? OpenUrlAsync(url) : Task.CompletedTask;

    [RelayCommand]
    private Task OpenInstallPageAsync() => OpenUrlAsync(WorkflowSetupFailureViewModel.InstallUrl);

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        if (!CanConfirm)
        {
            return;
        }

        _session.RequestConfirm();
        // The screen is updated right away instead of waiting for the posted update from the
        // Changed event.
        Apply();
    }

    [RelayCommand]
    private void KeepEditing()
    {
        _session.KeepEditing();
        // As with Confirm, the new state is applied synchronously.
        Apply();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAsync() => SaveCoreAsync(asCopy: false);

    [RelayCommand(CanExecute = nameof(CanSaveAsCopy))]
    private Task SaveAsCopyAsync() => SaveCoreAsync(asCopy: true);

    private async Task SaveCoreAsync(bool asCopy)
    {
        // Each save mode checks its own enabled flag.
        if (asCopy ? !CanSaveAsCopy : !CanSave)
        {
            return;
        }

        WorkflowCreationResult? result = null;
        // The result is captured through the closure, because RunAsync returns no value. The token
        // is ignored, so Cancel cannot stop a save. If the save throws, RunAsync shows an error
        // and the result stays null.
        await RunAsync(async _ => result = asCopy ? await _session.SaveAsCopyAsync() : await _session.SaveAsync()).ConfigureAwait(true);
        // The library is told about the workflow only when the result says it was created and
        // carries an id.
        if (result is { IsCreated: true, Id: { } id })
        {
            WorkflowSaved?.Invoke(this, id);
        }
    }

    [RelayCommand]
    private void OpenWorkflow()
    {
        // SavedId is set only in the Saved phase, so before that the command does nothing.
        if (SavedId is { } id)
        {
            OpenWorkflowRequested?.Invoke(this, id);
        }
    }

    [RelayCommand(CanExecute = nameof(CanStartOver))]
    private void StartOver()
    {
        // The check is repeated here, because the command can run while a call is in flight.
        if (!CanStartOver)
        {
            return;
        }

        _session.StartOver();
        // The draft is cleared as well, so text typed for the old session does not carry over.
        Draft = string.Empty;
        Apply();
    }

    [RelayCommand]
    private void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Runs one operation against the assistant, surfaced as a cancellable busy state. A second
    /// call while one is running is a no-op, so a doubled click cannot race the session.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> operation)
    {
        // Only one operation runs at a time. A call that arrives while another is running is
        // dropped, not queued.
        if (_call is not null)
        {
            return;
        }

        using var call = new CancellationTokenSource();
        _call = call;
        // Applying after _call is set lets busy state and disabled commands appear before the
        // first await.
        Apply();
        try
        {
            // The await resumes on the captured context, so the finally block's Apply runs where
            // the binding updates are expected.
            await operation(call.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // The user chose to stop. The session is back to a state they can act on.
        }
        catch (Exception)
        {
            // The exception is neither rethrown nor logged. The user sees a generic dialog, or
            // ErrorMessage as a fallback.
            await ShowErrorAsync(
                "The setup assistant stopped",
                "Zensavex could not finish that step. Try again, or start over.").ConfigureAwait(true);
        }
        finally
        {
            // _call is cleared before the final Apply, so commands are re-enabled. The source
            // itself is disposed when the method's scope ends, after this block.
            _call = null;
            Apply();
        }
    }

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // Exchange returns the previous flag. A 1 means a pass is already queued, and that pass
        // will read the newest snapshot anyway.
        if (Interlocked.Exchange(ref _applyQueued, 1) == 1)
        {
            return;
        }

        _post(() =>
        {
            // The flag is reset before Apply runs. A change raised during or after this pass then
            // queues another pass instead of being lost.
            Volatile.Write(ref _applyQueued, 0);
            Apply();
        });
    }

    /// <summary>Projects the session snapshot into the presentation.</summary>
    private void Apply()
    {
        // The previous snapshot is kept so SyncQuestion and the failure check can tell a new
        // object from the one already shown.
        var snapshot = _session.Snapshot;
        var before = _shown;
        _shown = snapshot;

        // The screen is busy if either the session reports work or a local call is running.
        IsBusy = snapshot.IsBusy || _call is not null;
        // During a local call, the thinking indicator appears only when the session supplies busy
        // text. The session's own busy flag always shows it.
        IsThinking = snapshot.IsBusy || (_call is not null && snapshot.BusyText is not null);
        // If the session is busy but gives no text, a generic label is shown.
        BusyText = IsThinking ? snapshot.BusyText ?? "Working…" : null;
        // Engine values other than these two give null, which hides the engine label through
        // HasEngine.
        EngineLabel = snapshot.Engine switch
        {
            "claude" => "Claude",
            "codex" => "Codex",
            _ => null,
        };

        SyncMessages(snapshot.Messages);
        SyncQuestion(before?.Question, snapshot.Question);
        // The proposal view model is rebuilt when the snapshot's proposal is a different object,
        // or when its nullness disagrees with what is shown.
        if (!ReferenceEquals(before?.Proposal, snapshot.Proposal) || (Proposal is null) != (snapshot.Proposal is null))
        {
            Proposal = snapshot.Proposal is null ? null : new WorkflowSetupProposalViewModel(snapshot.Proposal);
        }

        // The shown connection view model wraps a session object as Help, so comparing references
        // detects when the session offers different connection help.
        if (!ReferenceEquals(Connection?.Help, snapshot.Connection))
        {
            Connection = snapshot.Connection is null ? null : new WorkflowSetupConnectionViewModel(snapshot.Connection);
        }

        if (snapshot.Failure is null)
        {
            Failure = null;
        }
        else if (Failure is null
                 || !ReferenceEquals(before?.Failure, snapshot.Failure)
                 || Failure.OffersTemplates != (snapshot.Proposal is null))
        {
            Failure = new WorkflowSetupFailureViewModel(snapshot.Failure, snapshot.Proposal is null);
        }

        DigestText = snapshot.DigestText;
        // The saved id and name are exposed only in the Saved phase, so OpenWorkflow does nothing
        // earlier.
        SavedId = snapshot.Phase == SetupPhase.Saved ? snapshot.SavedId : null;
        SavedName = snapshot.Phase == SetupPhase.Saved ? snapshot.Proposal?.Name : null;
        // Phase is assigned after the properties its change notifications depend on, so dependents
        // read the new values.
        Phase = snapshot.Phase;

        var idle = _call is null;
        // While a local call runs, confirm and save stay disabled, whatever the session allows.
        CanConfirm = idle && snapshot.CanConfirm;
        CanSave = idle && snapshot.CanSave;
        CanSaveAsCopy = idle && !snapshot.IsBusy && snapshot.CanSaveAsCopy && snapshot.Proposal is not null;

        // These computed properties depend on IsBusy, Messages, Failure, Options and _call. The
        // generated notifications do not cover them, so each one is announced by hand after every
        // projection.
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(ShowConfirmButton));
        OnPropertyChanged(nameof(CanType));
        OnPropertyChanged(nameof(CanSend));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanStartAfresh));
        OnPropertyChanged(nameof(CanDescribe));
        OnPropertyChanged(nameof(CanStartOver));
        OnPropertyChanged(nameof(CanChoose));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(CanFinishChoice));
        StartFromHistoryCommand.NotifyCanExecuteChanged();
        DescribeCommand.NotifyCanExecuteChanged();
        StartTemplateCommand.NotifyCanExecuteChanged();
        SendCommand.NotifyCanExecuteChanged();
        ChooseCommand.NotifyCanExecuteChanged();
        FinishChoiceCommand.NotifyCanExecuteChanged();
        RetryCommand.NotifyCanExecuteChanged();
        ConnectedCommand.NotifyCanExecuteChanged();
        ConfirmCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        SaveAsCopyCommand.NotifyCanExecuteChanged();
        StartOverCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Keeps the shared start of the transcript and rebuilds the rest from the snapshot.</summary>
    private void SyncMessages(ImmutableArray<SetupMessage> messages)
    {
        // Counts how many leading messages match, using SetupMessage equality. For example, shown
        // [a,b,c] against snapshot [a,b,d,e] gives 2, so c is removed and d and e are appended.
        var common = 0;
        while (common < Messages.Count && common < messages.Length && Messages[common].Message == messages[common])
        {
            common++;
        }

        // Removing from the end keeps indices stable and leaves the shared start untouched, so the
        // view does not redraw it.
        while (Messages.Count > common)
        {
            Messages.RemoveAt(Messages.Count - 1);
        }

        for (var i = common; i < messages.Length; i++)
        {
            Messages.Add(new WorkflowSetupMessageViewModel(messages[i]));
        }
    }

    /// <summary>Resets the option list when a different question appears.</summary>
    private void SyncQuestion(SetupQuestion? before, SetupQuestion? question)
    {
        // When there is no question, the text, the multi flag and the options are all cleared.
        if (question is null)
        {
            QuestionText = null;
            IsMultiQuestion = false;
            Options.Clear();
            return;
        }

        // If it is the same question object and the option count still matches, the existing
        // options are kept, so multi-select choices survive further updates.
        if (ReferenceEquals(before, question) && Options.Count == question.Options.Length)
        {
            return;
        }

        QuestionText = question.Text;
        IsMultiQuestion = question.Multi;
        // A different question rebuilds the option list, which drops any earlier selections.
        Options.Clear();
        foreach (var option in question.Options)
        {
            Options.Add(new WorkflowSetupOptionViewModel(option, question.Multi));
        }
    }

    private async Task OpenUrlAsync(string url)
    {
        // Without a scope factory, opening a link silently does nothing.
        if (_scopes is null)
        {
            return;
        }

        try
        {
            // A fresh scope is created for each call and disposed after the open completes.
            using var scope = _scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>()
                .OpenUrlAsync(url).ConfigureAwait(true);
        }
        catch (Exception)
        {
            await ShowErrorAsync("Couldn't open the page", "Zensavex could not open the page in your browser.").ConfigureAwait(true);
        }
    }

    private async Task ShowErrorAsync(string title, string message)
    {
        try
        {
            // If a dialog service is available, the error is shown there. Otherwise, or if the
            // dialog itself throws, the message goes to ErrorMessage instead.
            if (_scopes is not null)
            {
                using var scope = _scopes.CreateScope();
                if (scope.ServiceProvider.GetService<IDialogService>() is { } dialogService)
                {
                    await dialogService.ShowDialogAsync(new ErrorDialogViewModel(title, message)).ConfigureAwait(true);
                    return;
                }
            }

            ErrorMessage = message;
        }
        catch (Exception)
        {
            ErrorMessage = message;
        }
    }
}
