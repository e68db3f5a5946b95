using System.Collections.Immutable;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;

using Zensavex.App.Services;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The automation page: the workflow library with its run history, and the one page shown over
/// it at a time (the setup assistant, a workflow's editor, or one run). Written from what the
/// main window, <c>AutomationView</c> and the setup start card ask of it.
/// </summary>
public sealed partial class AutomationViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory? _scopeFactory;
    private bool _runsLoaded;

    /// <summary>An empty page with no services: every load and command is a no-op.</summary>
    public AutomationViewModel()
    {
        Library = new WorkflowLibraryViewModel();
        Runs = new WorkflowRunsViewModel();
        Wire();
    }

    public AutomationViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        Library = new WorkflowLibraryViewModel(scopeFactory);
        using (var scope = scopeFactory.CreateScope())
        {
            Runs = new WorkflowRunsViewModel(WorkflowRunPorts.Resolve(scope.ServiceProvider));
        }
        Wire();
    }

    /// <summary>The transient notices of the app; passed on to the library and the editor.</summary>
    public IToastService? Toasts
    {
        get => Library.Toasts;
        set
        {
            Library.Toasts = value;
            if (Editor is { } editor)
            {
                editor.Toasts = value;
            }
        }
    }

    /// <summary>Opens a terminal on an agent's interrupted step; returns null, else a message to show.</summary>
    public Func<WorkflowRunAgentRef, Task<string?>>? ContinueAgentInTerminal { get; set; }

    /// <summary>Opens the integrations settings (setup's missing connection).</summary>
    public Func<Task>? OpenIntegrationsAction { get; set; }

    /// <summary>Opens the automation settings at a named connection ("telegram", ...).</summary>
    public Func<string?, Task>? OpenAutomationSettingsAction { get; set; }

    /// <summary>Opens the update check (a webhook that needs a newer app).</summary>
    public Func<Task>? CheckForUpdatesAction { get; set; }

    public WorkflowLibraryViewModel Library { get; }

    public WorkflowRunsViewModel Runs { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEditor), nameof(HasLibrary))]
    private WorkflowEditorViewModel? _editor;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRun), nameof(HasLibrary))]
    private WorkflowRunViewModel? _run;

    /// <summary>Whether the page is on screen (between <see cref="ActivateAsync"/> and <see cref="NotifyHidden"/>).</summary>
    [ObservableProperty]
    private bool _isActive;

    public bool HasEditor => Editor is not null;

    public bool HasRun => Run is not null;

    /// <summary>The library shows when nothing is shown over it.</summary>
    public bool HasLibrary => !_setupShown && !HasEditor && !HasRun;

    /// <summary>Whether an open editor holds changes not saved yet.</summary>
    public bool HasUnsavedWorkflows => Editor?.NeedsSaving == true;

    /// <summary>The names of the workflows with unsaved changes, for the close prompt.</summary>
    public IReadOnlyList<string> UnsavedWorkflowNames =>
        Editor is { NeedsSaving: true } editor ? [editor.Name] : [];

    /// <summary>Applies YAML typed but not parsed yet, so the unsaved list is current.</summary>
    public void FlushPendingParses() => Editor?.Yaml.FlushParse();

    /// <summary>Whether the setup assistant is over the library (kept by the setup part).</summary>
    private bool _setupShown;

    private void Wire()
    {
        Library.Runs = Runs;
        Library.OpenRequested += (_, id) => _ = OpenWorkflowAsync(id);
        Library.WorkflowRemoved += (_, id) =>
        {
            if (Editor?.Id == id)
            {
                CloseEditor();
            }
        };
        Library.RunNowRequested += (_, id) => _ = Runs.StartWorkflowAsync(id, issueKey: null);
        Library.RunsFilterRequested += (_, id) => Runs.FilterTo(id);
        Library.HasUnsavedEdits = id => Editor is { } editor && editor.Id == id && editor.NeedsSaving;
        Runs.OpenRequested += (_, runId) => _ = OpenRunAsync(runId);
        WireSetup();
    }

    /// <summary>The setup assistant's part wires the library's setup offers and its start card.</summary>
    partial void WireSetup();

    /// <summary>The setup part shows the assistant where it stands.</summary>
    partial void ShowSetupPage();

    /// <summary>The setup part takes its page off the screen.</summary>
    partial void HideSetupPage();

    /// <summary>The setup part reads the session into the start card.</summary>
    partial void RefreshStartCard();

    /// <summary>Opens the setup assistant where it stands (the main window's checklist).</summary>
    [RelayCommand]
    private void OpenSetupStart() => ShowSetupPage();

    /// <summary>The page came on screen: the library, its history and the start card are read.</summary>
    public async Task ActivateAsync()
    {
        IsActive = true;
        if (!Library.HasLoaded)
        {
            await Library.LoadAsync();
        }
        else
        {
            await Library.RefreshQuietlyAsync();
        }
        await RefreshRunsAsync();
        RefreshStartCard();
    }

    /// <summary>The page left the screen.</summary>
    public void NotifyHidden() => IsActive = false;

    /// <summary>
    /// The shell's periodic look: the open editor checks its file on disk, the shown page reads
    /// its rows again.
    /// </summary>
    public async Task ProbeAsync()
    {
        if (!IsActive)
        {
            return;
        }
        if (Editor is { } editor)
        {
            await editor.CheckDiskAsync();
        }
        else if (Run is { } run)
        {
            await run.RefreshAsync();
        }
        else if (HasLibrary)
        {
            await Library.RefreshQuietlyAsync();
            await RefreshRunsAsync();
        }
    }

    private async Task RefreshRunsAsync()
    {
        Runs.SetStartChoices(Library.Rows
            .Where(r => r.State == WorkflowListState.Ok && !r.IsMissing)
            .Select(r => new WorkflowStartChoice(r.Id, r.Name)));
        await Runs.RefreshAsync();
        _runsLoaded = true;
        Library.NotifyRunsSection();
    }

    // ----- The editor --------------------------------------------------------

    /// <summary>Opens a workflow's editor over the library.</summary>
    public async Task OpenWorkflowAsync(string id)
    {
        if (_scopeFactory is null)
        {
            return;
        }
        using var scope = _scopeFactory.CreateScope();
        var library = scope.ServiceProvider.GetRequiredService<IWorkflowLibrary>();
        var opened = await WorkflowEditorSession.OpenAsync(library, id);
        if (opened.Session is not { } session)
        {
            Toasts?.Show(opened.Outcome == WorkflowOpenOutcome.NotFound
                ? "That workflow is gone."
                : "Zensavex could not read that workflow.");
            return;
        }
        var editor = new WorkflowEditorViewModel(
            _scopeFactory, session, Library.RunSettingsOf(id) ?? WorkflowRunSettings.Default)
        {
            Toasts = Toasts,
        };
        editor.BackRequested += (_, _) => CloseEditor();
        editor.CloseRequested += (_, _) => CloseEditor();
        editor.CopySaved += (_, copy) => _ = OpenWorkflowAsync(copy.Id);
        editor.StateChanged += (_, _) => Library.RefreshUnsaved();
        HideSetupPage();
        Run = null;
        Editor = editor;
    }

    private void CloseEditor()
    {
        Editor = null;
        Library.RefreshUnsaved();
        _ = Library.RefreshQuietlyAsync();
    }

    // ----- Runs --------------------------------------------------------------

    /// <summary>Opens one run's page over the library.</summary>
    public async Task OpenRunAsync(string runId)
    {
        if (string.IsNullOrWhiteSpace(runId))
        {
            return;
        }
        WorkflowRunPorts ports;
        Zensavex.App.Services.Automation.AgentFeedWindows? feeds = null;
        if (_scopeFactory is null)
        {
            ports = WorkflowRunPorts.None;
        }
        else
        {
            using var scope = _scopeFactory.CreateScope();
            ports = WorkflowRunPorts.Resolve(scope.ServiceProvider);
            feeds = scope.ServiceProvider.GetService<Zensavex.App.Services.Automation.AgentFeedWindows>();
        }
        var run = new WorkflowRunViewModel(runId, ports, scopeFactory: _scopeFactory);
        // An agent stage's "Open" button shows its feed in the one window per attempt.
        if (feeds is not null)
        {
            run.OpenAgentFeed = agent => feeds.ShowOrActivate(agent.Key, () => new AgentFeedViewModel(agent, ports));
        }
        run.BackRequested += (_, _) =>
        {
            Run = null;
            _ = RefreshRunsAsync();
        };
        Editor = null;
        HideSetupPage();
        Run = run;
        await run.RefreshAsync();
    }
}
