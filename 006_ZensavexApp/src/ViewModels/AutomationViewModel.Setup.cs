using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;

using Zensavex.App.Services;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The automation page's setup assistant: the page over the library, the library's start card and
/// the offers that start or replace a setup draft.
/// </summary>
public sealed partial class AutomationViewModel
{
    private WorkflowSetupSession? _session;

    /// <summary>The library's cold-start card: suggest from history, continue a setup, or a template.</summary>
    public WorkflowSetupStartCardViewModel StartCard => _startCard ??= new WorkflowSetupStartCardViewModel(this, _scopeFactory);

    private WorkflowSetupStartCardViewModel? _startCard;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSetup), nameof(HasLibrary))]
    private WorkflowSetupViewModel? _setup;

    public bool HasSetup => Setup is not null;

    partial void OnSetupChanged(WorkflowSetupViewModel? value) => _setupShown = value is not null;

    /// <summary>
    /// What starting over would lose: the draft's title, the answers given and an open question.
    /// Null when the conversation has nothing of its own.
    /// </summary>
    public static SetupDraftLoss? DraftLoss(SetupSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!WorkflowSetupViewModel.IsInProgress(snapshot))
        {
            return null;
        }
        var answers = snapshot.Messages.IsDefault ? 0 : snapshot.Messages.Count(m => m.Kind == SetupMessageKind.User);
        var title = snapshot.Proposal?.Name is { Length: > 0 } name ? name : "Untitled draft";
        return new SetupDraftLoss(title, answers, snapshot.Question is not null);
    }

    partial void WireSetup()
    {
        Library.StartCard = StartCard;
        // The library's setup section shows while the card reads a setup in progress.
        StartCard.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WorkflowSetupStartCardViewModel.Mode)) Library.HasSetupInProgress = StartCard.IsInProgressMode;
        };
        Library.EditWithAssistantRequested += (_, id) => _ = EditWithAssistantAsync(id);
        Library.StartTemplate = choice => StartNamedTemplateAsync(choice.Id, choice.Name);
        Library.ContinueSetup = () => { ContinueSetup(); return Task.CompletedTask; };
        Library.SuggestFromHistory = SuggestFromCardAsync;
    }

    partial void ShowSetupPage() => ShowSetup();

    partial void HideSetupPage()
    {
        Setup?.Detach();
        Setup = null;
    }

    partial void RefreshStartCard()
    {
        StartCard.Apply(_scopeFactory is null ? null : SetupSession()?.Snapshot);
        _ = StartCard.LoadChoicesAsync();
    }

    // ----- The setup assistant -------------------------------------------------

    private WorkflowSetupSession? SetupSession()
    {
        if (_session is null && _scopeFactory is not null)
        {
            using var scope = _scopeFactory.CreateScope();
            _session = scope.ServiceProvider.GetService<WorkflowSetupSession>();
        }
        return _session;
    }

    /// <summary>Shows the setup assistant over the library (made on first use).</summary>
    private WorkflowSetupViewModel? ShowSetup()
    {
        if (Setup is { } shown)
        {
            return shown;
        }
        if (SetupSession() is not { } session)
        {
            return null;
        }
        var setup = new WorkflowSetupViewModel(session, _scopeFactory)
        {
            OpenIntegrationsAction = OpenIntegrationsAction,
            OpenAutomationSettingsAction = OpenAutomationSettingsAction is { } open ? key => open(key) : null,
            PreviewSummaryAction = PreviewSummaryAsync,
            StartPolicyOf = id => Library.RunSettingsOf(id)?.Start,
        };
        setup.BackRequested += (_, _) => CloseSetup();
        setup.OpenWorkflowRequested += (_, id) => _ = OpenWorkflowAsync(id);
        setup.WorkflowSaved += (_, _) => _ = Library.RefreshQuietlyAsync();
        Editor = null;
        Run = null;
        Setup = setup;
        _ = setup.LoadChoicesAsync();
        return setup;
    }

    private void CloseSetup()
    {
        Setup?.Detach();
        Setup = null;
        StartCard.Apply(_session?.Snapshot);
        _ = Library.RefreshQuietlyAsync();
    }

    /// <summary>Returns to the setup in progress.</summary>
    [RelayCommand]
    private void ContinueSetup() => ShowSetup();

    /// <summary>Starts the setup over: the session forgets its draft.</summary>
    [RelayCommand]
    private async Task StartOverSetupAsync()
    {
        if (SetupSession() is not { } session)
        {
            return;
        }
        if (DraftLoss(session.Snapshot) is { } loss && !await ConfirmAsync(d => d.ConfirmStartOverSetupAsync(loss)))
        {
            return;
        }
        session.StartOver();
        StartCard.Apply(session.Snapshot);
    }

    /// <summary>Describe the routine in one's own words: one description question.</summary>
    [RelayCommand]
    private async Task DescribeItAsync()
    {
        if (SetupSession() is { } session && DraftLoss(session.Snapshot) is { } loss &&
            !await ConfirmAsync(d => d.ConfirmReplaceSetupAsync(SetupReplacement.Description, loss)))
        {
            return;
        }
        if (ShowSetup() is { } setup)
        {
            await setup.ReplaceWithDescriptionAsync();
        }
    }

    /// <summary>Starts a setup from a named built-in template.</summary>
    public async Task StartNamedTemplateAsync(string templateId, string title)
    {
        if (SetupSession() is { } session && DraftLoss(session.Snapshot) is { } loss &&
            !await ConfirmAsync(d => d.ConfirmReplaceSetupAsync(SetupReplacement.Template(title), loss)))
        {
            return;
        }
        if (ShowSetup() is { } setup)
        {
            await setup.ReplaceWithTemplateAsync(templateId);
        }
    }

    /// <summary>The start card's "Suggest": the history summary is previewed, then sent.</summary>
    [RelayCommand]
    private Task SuggestFromCardAsync() => PreviewSummaryAsync();

    /// <summary>
    /// Shows the history summary sheet built on this computer. Send starts the suggestion from it
    /// in the setup assistant; Change opens the card's analyzer chooser.
    /// </summary>
    [RelayCommand]
    private async Task PreviewSummaryAsync()
    {
        if (_scopeFactory is null || SetupSession() is not { } session)
        {
            return;
        }
        await StartCard.EnsureChoicesAsync();
        var preview = await session.BuildPreviewAsync(CancellationToken.None);
        using var scope = _scopeFactory.CreateScope();
        if (scope.ServiceProvider.GetService<IDialogService>() is not { } dialogs)
        {
            return;
        }
        var analyzer = StartCard.Analyzer;
        var sheet = new WorkflowSetupSummaryDialogViewModel(preview, analyzer, StartCard.Choices, _scopeFactory);
        var choice = await dialogs.ShowDialogAsync<WorkflowSetupSummaryChoice>(sheet);
        if (choice == WorkflowSetupSummaryChoice.Change)
        {
            StartCard.RequestChooser();
            return;
        }
        if (choice != WorkflowSetupSummaryChoice.Send)
        {
            return;
        }
        if (DraftLoss(session.Snapshot) is { } loss &&
            !await ConfirmAsync(d => d.ConfirmReplaceSetupAsync(SetupReplacement.FromHistory, loss)))
        {
            return;
        }
        if (ShowSetup() is { } setup)
        {
            await setup.ReplaceWithHistoryAsync(analyzer, preview);
        }
    }

    /// <summary>The library's "Edit with assistant": a setup draft that edits the chosen workflow.</summary>
    private async Task EditWithAssistantAsync(string workflowId)
    {
        if (SetupSession() is { } session && DraftLoss(session.Snapshot) is { } loss &&
            !await ConfirmAsync(d => d.ConfirmStartOverSetupAsync(loss)))
        {
            return;
        }
        if (ShowSetup() is { } setup)
        {
            await setup.StartEditingAsync(workflowId);
        }
    }

    /// <summary>Asks the user; with no dialog host the draft is kept.</summary>
    private async Task<bool> ConfirmAsync(Func<IConfirmDialogService, Task<bool>> ask)
    {
        if (_scopeFactory is null)
        {
            return false;
        }
        using var scope = _scopeFactory.CreateScope();
        return scope.ServiceProvider.GetService<IConfirmDialogService>() is { } dialogs && await ask(dialogs);
    }
}
