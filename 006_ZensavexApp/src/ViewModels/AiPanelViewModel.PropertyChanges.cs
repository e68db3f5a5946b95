using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Application.Services;
using Zensavex.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The agent host for the tabbed right panel: it keeps the Claude, Codex, OpenCode, custom,
/// and Terminal agent tabs, the review, document, file, skills, setup, add-ons, and Settings
/// scratch tabs, and the added tabs and the state that carries between workspaces, while the
/// panel itself builds, closes, reorders, and selects those tabs.
/// </summary>
public partial class AiPanelViewModel : ViewModelBase
{
    /// <summary>
    /// Empty ordinal set, shared wherever no catalog kinds apply.
    /// </summary>
    private static readonly IReadOnlySet<string> NoCatalogKinds = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Upper bound on waiting for a session lookup before giving up.
    /// </summary>
    internal static readonly TimeSpan SessionLookupTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Upper bound on reading a session's state.
    /// </summary>
    internal static readonly TimeSpan SessionStateReadTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// How often AI-made tab titles are refreshed.
    /// </summary>
    internal static readonly TimeSpan AiTitleRefreshInterval = TimeSpan.FromSeconds(3);

    // Where folder sessions live; holds the configured root and, when it differs, the data root's default one too.
    private static readonly Lazy<IReadOnlyList<string>> AppFolderSessionsRoots = new Lazy<IReadOnlyList<string>>(() =>
    {
        string dataRoot = PlatformPaths.GetDefaultDataRoot();
        string defaultSessionsRoot = DataRootLayout.FolderSessions(dataRoot);
        string sessionsRoot;
        try
        {
            sessionsRoot = AgentGitEnvironment.SessionsRootFor(dataRoot);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Resolving where folder sessions live failed; using the data root as given");
            // On failure the default root is used, so the list always holds at least one entry.
            sessionsRoot = defaultSessionsRoot;
        }

        // Ordinal comparison, so paths that differ only by case or separator style count as two
        // roots and both are searched.
        if (!string.Equals(sessionsRoot, defaultSessionsRoot, StringComparison.Ordinal))
        {
            // The configured root comes first, so it is searched before the default one.
            return [sessionsRoot, defaultSessionsRoot];
        }

        return [sessionsRoot];
    });

    /// <summary>
    /// How long a folder launch waits on the folder trust step.
    /// </summary>
    private static readonly TimeSpan FolderTrustWait = TimeSpan.FromSeconds(3);




    // The git tab's width, shared across switches; a user drag carries into the next workspace.
    [ObservableProperty]
    private double gitPanelWidth = 600;


    // First-launch onboarding strip; while one is set the panel and its properties are watched for it.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFirstLaunchStrip))]
    private FirstLaunchStripViewModel? firstLaunchStrip;


    // Folder launch that still needs a visible name or confirmation before sessions can start; the workspace screen shows a launching notice until it lands.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGenericLaunching))]
    private FolderSessionPreparationViewModel? folderPreparation;

    // Finished folder launch that is showing its review instead of the live terminals.
    [ObservableProperty]
    private FolderSessionReviewViewModel? folderReview;




    /// <summary>
    /// Only a non-null path resets the switcher and the ended-session flag; clearing the selection
    /// leaves both as they were.
    /// </summary>
    partial void OnSelectedWorkspacePathChanged(string? value)
    {
        if (value is not null)
        {
            ShowBranchSwitcher = false;
            StandaloneSessionEnded = false;
        }
    }

    partial void OnSelectedWorkspaceTabChanged(WorkspaceTab value)
    {
        RaiseTabSelectionChanged();
        if (value == WorkspaceTab.Git)
        {
            RefreshGitTabContent();
        }

        if (value == WorkspaceTab.Skills)
        {
            // The activation task is discarded, so any failure in it is not seen here.
            _ = WorkspaceSkills.ActivateAsync();
        }

        if (value == WorkspaceTab.Document)
        {
            // Fire-and-forget as well; the document is reread only if it changed since it was last
            // shown.
            _ = WorkspaceDocument.RefreshIfChangedAsync();
        }
    }

    partial void OnAreTerminalsSuppressedChanged(bool value)
    {
        // Lifting the suppression is the moment a held folder launch may run; turning suppression
        // on never cancels one.
        if (!value)
        {
            TryRunHeldFolderLaunch();
        }
    }

    partial void OnGitDetailChanged(WorktreeDetailViewModel? value)
    {
        // A worktree detail replaces any folder review.
        if (value is not null && FolderReview is not null)
        {
            // Clearing the review runs its own change handler, which raises the git tab's flags
            // again.
            FolderReview = null;
        }

        ShowBranchSwitcher = false;
        _gitTab?.RaiseGitDetailChanged();
    }

    partial void OnGitTabOpenedChanged(bool value)
    {
        if (!value)
        {
            ShowBranchSwitcher = false;
        }
    }

    partial void OnDocumentTabOpenedChanged(bool value)
    {
        if (!value)
        {
            // Closing the tab drops the loaded document; a field never created is skipped.
            _workspaceDocument?.Close();
        }
    }

    partial void OnFirstLaunchStripChanged(FirstLaunchStripViewModel? oldValue, FirstLaunchStripViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.PropertyChanged -= OnFirstLaunchStripPropertyChanged;
        }

        if (newValue is not null)
        {
            newValue.PropertyChanged += OnFirstLaunchStripPropertyChanged;
        }

        // The panel and properties handlers are attached once for the life of this view model,
        // even if the strip is later cleared or replaced; only the strip's own handler is swapped
        // here.
        if (_firstLaunchStripWatching)
        {
            return;
        }

        _firstLaunchStripWatching = true;
        PropertyChanged += OnPanelChangedForFirstLaunchStrip;
        Properties.PropertyChanged += OnPropertiesChangedForFirstLaunchStrip;
        WatchFirstLaunchStripTips(Properties.Onboarding);
    }

    /// <summary>
    /// Notified after <see cref="IsWorkspaceScreenShown"/> changes. A folder launch held in
    /// <see cref="_readyFolderLaunch"/> runs once the screen is actually presented.
    /// </summary>
    partial void OnIsWorkspaceScreenShownChanged(bool value)
    {
        // A held launch waits for the screen to appear; hiding the screen does nothing, so the
        // launch stays held until the next show.
        if (value && _readyFolderLaunch is not null)
        {
            HeldFolderLaunch = RunHeldFolderLaunchAfterNavigationAsync();
        }
    }

    /// <summary>
    /// Notified after <see cref="FolderReview"/> changes. A folder review replaces any worktree
    /// detail, and the git tab's selection flags are raised again.
    /// </summary>
    partial void OnFolderReviewChanged(FolderSessionReviewViewModel? value)
    {
        // Clear Git detail when switching back.
        if (value is not null && GitDetail is not null)
        {
            // Clearing the detail runs its own handler in turn; the other field is already null,
            // so the two handlers stop there.
            GitDetail = null;
        }

        ShowBranchSwitcher = false;
        _gitTab?.RaiseGitDetailChanged();
        // Both selection flags are raised because they depend on which of detail or review is set.
        OnPropertyChanged(nameof(IsWorktreeGitTabSelected));
        OnPropertyChanged(nameof(IsFolderReviewTabSelected));
    }

    // Tab state remembered per workspace across switches.
    private readonly record struct WorkspaceTabMemory(WorkspaceTab Tab, bool GitOpened, bool SkillsOpened, string? DocumentPath = null);
}
