using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Domain;
using Serilog;

namespace Zensavex.App.ViewModels;

/// <summary>
/// ViewModel for the workspace AI panel: terminal tabs, session creation, and AI chat.
/// </summary>
public partial class AiPanelViewModel : ViewModelBase
{
    /// <summary>
    /// Remembers which tab was selected and whether the Git and Skills tabs were open.
    /// </summary>
    private readonly record struct WorkspaceTabMemory(
        WorkspaceTab Tab,
        bool GitOpened,
        bool SkillsOpened);

    partial void OnSelectedWorkspacePathChanged(string? value)
    {
        // Reset the branch switcher whenever a path is selected; a cleared path leaves
        // the flag alone.
        if (value is not null)
        {
            ShowBranchSwitcher = false;
        }
    }

    partial void OnSelectedWorkspaceTabChanged(WorkspaceTab value)
    {
        RaiseTabSelectionChanged();

        // Re-check Git state each time the Git tab comes to the front.
        if (value == WorkspaceTab.Git)
        {
            RefreshGitTabContent();
        }

        if (value == WorkspaceTab.Skills)
        {
            // Not awaited; the tab change completes without waiting for skills to activate.
            _ = WorkspaceSkills.ActivateAsync();
        }
    }

    partial void OnAreTerminalsSuppressedChanged(bool value)
    {
        // Launches held while terminals were suppressed run only once suppression is lifted.
        if (!value)
        {
            TryRunHeldFolderLaunch();
        }
    }
    /// <summary>
    /// Tracks one worktree created ahead of time: the settings it was started with, the pending
    /// creation task, and the worktree once that task finishes.
    /// </summary>
    private sealed class SpeculationHandle
    {
        public string? BaseBranch { get; init; }
        public Guid? ClaudeProfileId { get; init; }
        public string? ClaudeConfigDir { get; init; }
        public required Task<SpeculativeTerminalWorktree> Creation { get; init; }
        public SpeculativeTerminalWorktree? Worktree { get; set; }
        public SpeculationStatus Status { get; set; }
    }

    internal static readonly TimeSpan SessionLookupTimeout = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan AiTitleRefreshInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Candidate folders where folder sessions may live, computed once on first use. Holds one
    /// entry when both resolutions agree, otherwise the resolved root first and the configured root
    /// second.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> AppFolderSessionsRoots = new(() =>
    {
        var dataRoot = PlatformPaths.GetDefaultDataRoot();
        var configuredRoot = DataRootLayout.FolderSessions(dataRoot);

        string forkedRoot;
        try
        {
            forkedRoot = AgentGitEnvironment.SessionsRootFor(dataRoot);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Resolving where folder sessions live failed; using the data root as given");
            forkedRoot = configuredRoot;
        }

        // Ordinal comparison, so paths differing only in case count as distinct and both are kept.
        return string.Equals(forkedRoot, configuredRoot, StringComparison.Ordinal)
            ? [configuredRoot]
            : [forkedRoot, configuredRoot];
    });

    partial void OnGitDetailChanged(WorktreeDetailViewModel? value)
    {
        // Opening a Git detail ends an open review.
        if (value is not null && FolderReview is not null)
        {
            FolderReview = null;
        }

        // Runs even when the detail is cleared, so any change of detail hides the branch switcher.
        ShowBranchSwitcher = false;
        // The Git tab may not exist yet, so the notification is skipped when it is null.
        _gitTab?.RaiseGitDetailChanged();
    }

    partial void OnGitTabOpenedChanged(bool value)
    {
        if (!value)
        {
            // Closing the Git tab resets the branch switcher as well.
            ShowBranchSwitcher = false;
        }
    }

    partial void OnIsWorkspaceScreenShownChanged(bool value)
    {
        // Only runs when a prepared launch is waiting; showing the screen with nothing held does
        // nothing.
        if (value && _readyFolderLaunch is not null)
        {
            // Stored so the pending launch can be observed instead of being fire-and-forget.
            HeldFolderLaunch = RunHeldFolderLaunchAfterNavigationAsync();
        }
    }

    partial void OnFolderReviewChanged(FolderSessionReviewViewModel? value)
    {
        // Opening a review ends the Git detail being viewed.
        if (value is not null && GitDetail is not null)
        {
            GitDetail = null;
        }

        ShowBranchSwitcher = false;
        _gitTab?.RaiseGitDetailChanged();
        // Both selection flags depend on the review, so they are raised on every change, including
        // when it is cleared.
        OnPropertyChanged(nameof(IsWorktreeGitTabSelected));
        OnPropertyChanged(nameof(IsFolderReviewTabSelected));
    }

    private sealed record AgentStepSession(string HarnessKind, string ClaudeConfigDir);

    /// <summary>
    /// Raised when a terminal tab's process exits, carrying the tab's working directory,
    /// its per-tab key, and whether the exited tab was the workspace's primary tab.
    /// </summary>
    public sealed record TerminalTabExit(string Directory, string TabKey, bool IsPrimary = false);

    /// <summary>
    /// Identifies an agent interrupt by the tab it was made on and when.
    /// </summary>
    public sealed record AgentInterruptKey(string TabKey, DateTime AtUtc);

    /// <summary>
    /// A startup command and prompt to deliver to the terminal for a directory.
    /// </summary>
    public sealed record StartupDeliveryRequest(
        string Directory,
        string Command,
        string Prompt,
        string? PromptLaunchId = null,
        string? ArgumentCommand = null,
        bool SubmitTypedPrompt = false)
    {
        /// <summary>
        /// Mutable so the record can be flagged once its command and prompt have been sent.
        /// </summary>
        public bool Delivered { get; set; }
    }

    /// <summary>
    /// A queued Enter keypress for a terminal tab.
    /// </summary>
    public sealed class EnterDeliveryRequest
    {
        public EnterDeliveryRequest(string directory, string tabKey)
        {
            Directory = directory;
            TabKey = tabKey;
        }

        public string Directory { get; }
        public string TabKey { get; }
        /// <summary>
        /// Set after the Enter keypress has been sent to the tab.
        /// </summary>
        public bool Delivered { get; set; }
    }

    /// <summary>
    /// One queued command for a terminal tab.
    /// </summary>
    public sealed class CommandDeliveryRequest
    {
        public CommandDeliveryRequest(string directory, string tabKey, string command)
        {
            Directory = directory;
            TabKey = tabKey;
            Command = command;
        }

        public string Directory { get; }
        public string TabKey { get; }
        public string Command { get; }
        /// <summary>
        /// Set after the command has been sent to the tab.
        /// </summary>
        public bool Delivered { get; set; }
    }
    private sealed partial record PreparedFolderLaunch(
        FolderSessionPreparationViewModel Preparation,
        FolderSessionCreated Created,
        CreateWorkspaceDialogResult Request,
        TerminalStartup Startup);
}
