using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Zensavex.App.Services;
using Zensavex.App.Services.Actions;
using Zensavex.Application;
using Zensavex.Application.Dto.Maintainability;
using Zensavex.Application.Services.Auth;
using Zensavex.Application.Services.Cli;
using Zensavex.Application.Services.Cli.Installation;
using Zensavex.Application.Services.Features;
using Zensavex.Domain.Actions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Zensavex.App.Services.Projects;
using Zensavex.Application.Git;
using Zensavex.Application.Services.Git;
using Zensavex.Application.Services.Projects;
using Zensavex.Application.Services.Installers;
using Zensavex.Application.Services.Pty;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.App.Services.UpdatePrerequisites;
using Zensavex.Application.Agents;
using Zensavex.Domain.FolderSessions;
using Zensavex.Domain.Projects;
using Serilog;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Threading;
using Zensavex.App.Views.Dialogs;
using Avalonia.Controls;
using Zensavex.Application.Dto.FolderSessions;
using System.Diagnostics.CodeAnalysis;
using Zensavex.Application.Dto;

namespace Zensavex.App.ViewModels;

/// <summary>
/// View model for the AI panel on the right side of the main window. Displays the terminal
/// emulator tabs, the plain vs. worktree terminal tabs and the Git tab.
/// </summary>
public partial class AiPanelViewModel : ViewModelBase
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoWorkspaceOpen))]
    [NotifyPropertyChangedFor(nameof(ShowGenericLaunching))]
    private bool isLaunching;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTerminalDirectory))]
    [NotifyPropertyChangedFor(nameof(IsTerminalVisible))]
    [NotifyPropertyChangedFor(nameof(IsTabbedPanelVisible))]
    [NotifyPropertyChangedFor(nameof(HasNoWorkspaceOpen))]
    [NotifyPropertyChangedFor(nameof(CurrentSessionKey))]
    [NotifyPropertyChangedFor(nameof(CurrentWorkspaceTabs))]
    [NotifyPropertyChangedFor(nameof(AiTabTitle))]
    [NotifyPropertyChangedFor(nameof(AiTabHarnessKind))]
    [NotifyPropertyChangedFor(nameof(AiTabBrandIcon))]
    [NotifyPropertyChangedFor(nameof(AiTabGlyph))]
    private string? selectedWorkspacePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAiTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsGitTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsWorktreeGitTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsFolderReviewTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsSkillsTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsTerminalHostVisible))]
    private WorkspaceTab selectedWorkspaceTab;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTerminalHostVisible))]
    private bool areTerminalsSuppressed;

    [ObservableProperty]
    private WorktreeDetailViewModel? gitDetail;

    [ObservableProperty]
    private bool showBranchSwitcher;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTabbedPanelVisible))]
    [NotifyPropertyChangedFor(nameof(HasNoWorkspaceOpen))]
    [NotifyPropertyChangedFor(nameof(CurrentWorkspaceTabs))]
    private bool gitTabOpened;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTabbedPanelVisible))]
    [NotifyPropertyChangedFor(nameof(HasNoWorkspaceOpen))]
    [NotifyPropertyChangedFor(nameof(CurrentWorkspaceTabs))]
    private bool skillsTabOpened;

    [ObservableProperty]
    private double gitPanelWidth;

    [ObservableProperty]
    private bool isClaudeTabOffered;

    [ObservableProperty]
    private bool isCodexTabOffered;

    [ObservableProperty]
    private bool isOpenCodeTabOffered;

    [ObservableProperty]
    private bool isCustomTabOffered;

    [ObservableProperty]
    private bool hasEnabledHarnesses;

    [ObservableProperty]
    private string customTabHeader;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClaudeTabHeader))]
    private bool isClaudeTabMissing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CodexTabHeader))]
    private bool isCodexTabMissing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenCodeTabHeader))]
    private bool isOpenCodeTabMissing;

    /// <summary>
    /// Asks the folder session's owned agent to come up — reconciles first so the decision rests on
    /// the session's current state — and hands back the outcome the caller reacts to. Any surprise
    /// degrades to "no agent" rather than escaping to the caller.
    /// </summary>
    /// <remarks>
    /// A refusal is logged and raised through <c>FolderSessionLaunchRefused</c>, and carried in the
    /// outcome for the caller.
    /// </remarks>
    private async Task<FolderSessionAgentStart> BeginFolderSessionAgentAsync(Guid sessionId, string root)
    {
        FolderSessionAgentStart outcome;
        try
        {
            // The scope is disposed when this block exits, so the service must not be kept beyond
            // this call.
            using var scope = _scopeFactory?.CreateScope();
            var service = scope?.ServiceProvider.GetService<IFolderSessionService>();
            if (service is not null)
            {
                // Reconcile failure is only logged; the start request still goes ahead on whatever
                // state the session already has.
                try { await service.ReconcileAsync(sessionId); }
                catch (Exception ex) { Log.Warning(ex, "Reconciling folder session {SessionId} on open failed", sessionId); }

                outcome = await service.TryBeginAgentAsync(sessionId);
            }
            else
            {
                // With no scope factory or no registered service, the result reads as not started,
                // so the refusal event below still fires.
                outcome = new FolderSessionAgentStart(Started: false, Refusal: null, Message: "Folder sessions are unavailable in this build.");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Asking folder session {SessionId} to start its agent failed", sessionId);
            outcome = new FolderSessionAgentStart(Started: false, Refusal: null, Message: "Zensavex couldn't start this session's agent. Try again.");
        }

        // Every non-start raises the refusal event, including build and exception failures where
        // Refusal is null, not just explicit refusals.
        if (!outcome.Started)
        {
            Log.Information("Folder session {SessionId}: its agent may not start ({Refusal})", sessionId, outcome.Refusal);
            // A null message falls back to generic text, so handlers always receive a non-null
            // message.
            FolderSessionLaunchRefused?.Invoke(this, new FolderSessionLaunchRefusal(sessionId, root, outcome.Message ?? "This session can't start its agent right now."));
        }
        return outcome;
    }

    /// <summary>
    /// Marks the agent of the folder session whose root is <paramref name="dir"/> as ended, via
    /// <see cref="IFolderSessionService.MarkAgentEndedAsync"/>. Does nothing when the directory isn't a
    /// folder session. Never throws.
    /// </summary>
    private async Task EndFolderSessionAgentAtAsync(string dir)
    {
        Guid sessionIdTemp;
        var sessionId = FolderSessionIdFor(dir);

        // Directories that map to no folder session are ignored, so ordinary workspaces pass
        // through untouched.
        if (sessionId is not null)
        {
            sessionIdTemp = sessionId.Value;
            await EndFolderSessionAgentAsync(sessionIdTemp);
        }
    }

    private async Task EndFolderSessionAgentAsync(Guid sessionId)
    {
        // Errors are swallowed and logged so exit handling never faults on a failed write.
        try
        {
            using var scope = _scopeFactory?.CreateScope();
            var service = scope?.ServiceProvider.GetService<IFolderSessionService>();
            if (service is not null)
                await service.MarkAgentEndedAsync(sessionId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Ending the agent of folder session {SessionId} failed", sessionId);
        }
    }

    /// <summary>
    /// Exit path for folder sessions' terminals. Unless the session is being discarded, its agent is
    /// marked as ended, and the pending write is recorded by session id.
    /// </summary>
    private void OnFolderSessionTerminalsExited(string dir)
    {
        var sessionId = FolderSessionIdFor(dir);

        // Sessions being discarded are skipped so their agent isn't marked ended while the discard
        // is underway.
        if (sessionId is not null && !_folderDiscardsInFlight.Contains(sessionId.Value))
            _folderAgentEndsInFlight[sessionId.Value] = EndFolderSessionAgentAsync(sessionId.Value);
    }

    /// <summary>
    /// Claims a deferred first launch for the folder, removing it from the defer map so it isn't
    /// launched twice. Returns null when none is waiting.
    /// </summary>
    private TerminalStartup? TakeDeferredFirstLaunch(string dir)
    {
        // Remove both reads and clears the entry, so a second call for the same folder returns
        // null and the launch can run only once.
        if (!_pendingFirstLaunchByDir.Remove(dir, out var deferred))
            return null;

        return deferred;
    }

    /// <summary>
    /// Puts back a deferred first launch claimed by <see cref="TakeDeferredFirstLaunch"/>, unless one is
    /// already waiting for the folder.
    /// </summary>
    private void ReturnDeferredFirstLaunch(string dir, TerminalStartup? deferred)
    {
        // TryAdd keeps any launch deferred since it was taken; the returned one is dropped in that
        // case.
        if (deferred is not null)
            _pendingFirstLaunchByDir.TryAdd(dir, deferred.Value);
    }

    /// <summary>
    /// Swaps the panel onto the folder session preparation. A different preparation already shown is
    /// detached first; the leaving workspace's tab is captured, the repository context clears, the
    /// Git and skills tabs close and the AI tab is selected.
    /// </summary>
    private void AttachPreparation(FolderSessionPreparationViewModel preparation, string folderRoot)
    {
        // Re-attaching the preparation already shown skips detaching, so its ready launch isn't
        // moved into the defer map.
        if (!ReferenceEquals(FolderPreparation, preparation))
            DetachFolderPreparation();

        // The leaving workspace's tab must be captured before the selected path is cleared below,
        // or the wrong workspace would be recorded.
        CaptureWorkspaceTab();
        _axisOwnerPath = null;
        _pendingShowPath = null;
        _repositoryId = null;
        _repoPath = folderRoot;
        // Clearing the path after the repository fields means its dependent notifications see the
        // cleared repository state.
        SelectedWorkspacePath = null;
        GitTabOpened = false;
        SkillsTabOpened = false;

        SelectedWorkspaceTab = WorkspaceTab.Ai;
        // The properties pane drops its context because no repository is selected while a folder
        // is being prepared.
        Properties.SetContext(null);
        FolderPreparation = preparation;
        IsLaunching = true;

        // These computed properties depend on plain fields set above that raise no notifications,
        // so they are announced by hand.
        OnPropertyChanged(nameof(HasRepository));
        OnPropertyChanged(nameof(HasNoRepository));
        OnPropertyChanged(nameof(ShowSelectRepoEmptyState));
        OnPropertyChanged(nameof(HasNoWorkspaceOpen));
    }

    /// <summary>
    /// Drops the preparation state. When the preparation's launch is ready and
    /// <paramref name="holdFirstLaunch"/> is true, its startup is kept as the folder's deferred first
    /// launch; otherwise it is left to the preparation.
    /// </summary>
    private void DetachFolderPreparation(bool holdFirstLaunch = true)
    {
        var preparation = FolderPreparation;
        if (preparation is null)
            return;

        // Only a ready launch belonging to this exact preparation is taken; one from a different
        // preparation stays in place.
        var prepared = _readyFolderLaunch;
        if (prepared is not null && ReferenceEquals(prepared.Preparation, preparation))
        {
            _readyFolderLaunch = null;
            if (holdFirstLaunch)
                _pendingFirstLaunchByDir[prepared.Created.WorkspaceRoot] = prepared.Startup;
        }

        FolderPreparation = null;
        // IsLaunching is cleared even when no ready launch was found, since the preparation view
        // is no longer shown.
        IsLaunching = false;
    }
}
