using System;
using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.App.Utilities;
using Zensavex.Application.Dto;
using Zensavex.Application.Interfaces;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class WorktreeDetailViewModel : ViewModelBase
{
    private readonly IServiceScopeFactory _scopeFactory;

    private const int HistoryPageSize = 100;
    private int _historyOffset;
    private int _fileHistoryLimit;
    private int _graphLimit;

    [ObservableProperty]
    private string fileFilter;

    [ObservableProperty]
    private string historyFilter;

    /// <summary>
    /// Every derived property that reads the tab index is listed here. A new one must be added too,
    /// or its bindings keep the previous tab's value after a switch.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("IsChangesTabSelected", "IsHistoryTabSelected", "IsStashTabSelected", "IsReviewTabSelected", "IsChangesTabAndDrillDown", "IsChangesTabAndNotDrillDown", "EffectiveDiffHeader", "EffectiveDiffLines", "EffectiveDiffDocument", "ShowCombinedDiffNote")]
    private int selectedTabIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor("ShowCombinedDiffNote")]
    private bool isCombinedChangesDiff;

    [ObservableProperty]
    private IntegrationAccountListItem selectedPrAccount;

    [ObservableProperty]
    private PrFilter selectedPrFilter;

    [ObservableProperty]
    private bool isLoadingPrs;

    [ObservableProperty]
    private bool isSyncingPrs;

    [ObservableProperty]
    private string prListError;

    [ObservableProperty]
    private bool isCreatingPr;

    [ObservableProperty]
    private string createPrMessage;

    [ObservableProperty]
    private bool createPrIsError;

    [ObservableProperty]
    private bool createPrNeedsAccount;

    [ObservableProperty]
    [NotifyPropertyChangedFor("HasLivePr", "BranchPrLabel", "BranchPrStateText", "BranchPrTooltip")]
    private WorkspacePrInfo branchPr;

    [ObservableProperty]
    private bool isHeadOnDefaultBranch;

    private string _repoDefaultBranch;
    private bool _repoDefaultBranchResolved;
    private string _liveHeadBranch;
    private Guid _branchPrChecksPrId;
    private DateTime _lastBranchPrChecksFetchUtc;
    private int _branchPrChecksLoadSequence;

    [ObservableProperty]
    [NotifyPropertyChangedFor("HasBranchPrChecks", "BranchPrChecksGlyph", "BranchPrChecksColorKey", "BranchPrChecksTooltip")]
    private PrChecksAggregate branchPrChecks;

    /// <summary>
    /// Changing the selected pull request switches drill-down mode and the diff source. The
    /// drill-down and diff properties must therefore be re-raised here along with the tab flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("IsInPrDrillDown", "EffectiveDiffHeader", "IsChangesTabAndDrillDown", "IsChangesTabAndNotDrillDown", "EffectiveDiffDocument", "ShowCombinedDiffNote")]
    private PrListItemViewModel selectedPr;

    [ObservableProperty]
    [NotifyPropertyChangedFor("EffectiveDiffHeader", "EffectiveDiffDocument")]
    private PrChangedFileViewModel selectedPrFile;

    [ObservableProperty]
    [NotifyPropertyChangedFor("HasNoPrChangedFiles")]
    private bool isLoadingPrFiles;

    [ObservableProperty]
    private string prFilesError;

    [ObservableProperty]
    private CommitListItemViewModel selectedHistoryItem;

    [ObservableProperty]
    [NotifyPropertyChangedFor("EffectiveDiffHeader", "EffectiveDiffLines", "EffectiveDiffDocument")]
    private PrChangedFileViewModel selectedCommitFile;

    [ObservableProperty]
    [NotifyPropertyChangedFor("HasNoCommitChangedFiles")]
    private bool isLoadingCommitFiles;

    [ObservableProperty]
    private string commitFilesError;

    [ObservableProperty]
    [NotifyPropertyChangedFor("EffectiveDiffHeader", "EffectiveDiffLines", "EffectiveDiffDocument")]
    private ReviewFileRowViewModel selectedReviewFile;

    [ObservableProperty]
    [NotifyPropertyChangedFor("HasNoReviewFiles")]
    private bool isLoadingReview;

    [ObservableProperty]
    private string reviewError;

    [ObservableProperty]
    private string reviewHeaderText;

    /// <summary>
    /// The review diff document only notifies EffectiveDiffDocument. The header and line properties
    /// follow the selected review file instead.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("EffectiveDiffDocument")]
    private DiffDocument reviewDiffDocument;

    private string _reviewDiffBase;
    private int _reviewLoadSequence;

    /// <summary>
    /// The stash selection also notifies CanActOnSelectedStash, which likewise depends on the
    /// loading and busy flags below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("EffectiveDiffHeader", "EffectiveDiffLines", "EffectiveDiffDocument", "CanActOnSelectedStash")]
    private StashItemViewModel selectedStashItem;

    [ObservableProperty]
    [NotifyPropertyChangedFor("HasNoStashRows", "CanActOnSelectedStash")]
    private bool isLoadingStash;

    [ObservableProperty]
    [NotifyPropertyChangedFor("CanActOnSelectedStash")]
    private bool isStashBusy;

    [ObservableProperty]
    private string stashError;

    [ObservableProperty]
    [NotifyPropertyChangedFor("EffectiveDiffDocument")]
    private DiffDocument stashDiffDocument;

    /// <summary>
    /// These collections are readonly, so each instance is fixed after construction. Views bound to
    /// one see changes only through in-place edits to its contents.
    /// </summary>
    private readonly ObservableCollection<DiffLineViewModel> _prDiffLines;
    private readonly ObservableCollection<DiffLineViewModel> _commitDiffLines;
    private readonly ObservableCollection<DiffLineViewModel> _stashDiffLines;
    private readonly ObservableCollection<DiffLineViewModel> _reviewDiffLines;

    /// <summary>
    /// Every DiffDocument source notifies EffectiveDiffDocument, so the shown document refreshes
    /// whichever source changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("EffectiveDiffDocument")]
    private DiffDocument selectedDiffDocument;

    [ObservableProperty]
    [NotifyPropertyChangedFor("EffectiveDiffDocument")]
    private DiffDocument commitDiffDocument;

    [ObservableProperty]
    [NotifyPropertyChangedFor("EffectiveDiffDocument")]
    private DiffDocument prDiffDocument;

    [ObservableProperty]
    private bool isSideBySide;

    [ObservableProperty]
    private bool ignoreWhitespace;

    [ObservableProperty]
    [NotifyPropertyChangedFor("ShowStatusLoadingPlaceholder")]
    private bool isLoadingStatus;

    [ObservableProperty]
    private string statusError;

    [ObservableProperty]
    [NotifyPropertyChangedFor("HasNoHistoryRows")]
    private bool isLoadingHistory;

    [ObservableProperty]
    private string historyError;

    [ObservableProperty]
    private bool isUndoingLastCommit;

    [ObservableProperty]
    private string undoCommitError;

    [ObservableProperty]
    private bool isGraphHistoryEnabled;

    /// <summary>
    /// Separate NotifyPropertyChangedFor attributes have the same effect as one attribute listing
    /// all three names.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("HasHistoryFileScope")]
    [NotifyPropertyChangedFor("CanShowGraphToggle")]
    [NotifyPropertyChangedFor("NoHistoryRowsMessage")]
    private string historyFileScope;

    [ObservableProperty]
    [NotifyPropertyChangedFor("IsBlameVisible")]
    private string blameFilePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor("HasNoBlameLines")]
    private bool isLoadingBlame;

    [ObservableProperty]
    private string blameError;

    [ObservableProperty]
    private bool isGraphModeActive;

    [ObservableProperty]
    private bool canLoadMoreHistory;

    [ObservableProperty]
    private int selectedGraphIndex;

    [ObservableProperty]
    private string commitSummary;

    [ObservableProperty]
    private string commitDescription;

    [ObservableProperty]
    private bool isAmending;

    [ObservableProperty]
    private bool isCommitting;

    [ObservableProperty]
    private string commitError;

    /// <summary>
    /// IsSyncing combines the push, pull and fetch flags. Each of the three must notify it, or the
    /// combined flag can stay stale while one of them changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("IsSyncing")]
    private bool isPushing;

    [ObservableProperty]
    [NotifyPropertyChangedFor("IsSyncing")]
    private bool isPulling;

    [ObservableProperty]
    [NotifyPropertyChangedFor("IsSyncing")]
    private bool isFetching;

    /// <summary>
    /// The ahead count, behind count and upstream flag each drive a different set of sync display
    /// properties. A new property reading any of them must be added to that field's list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("SyncPrimaryText", "SyncSecondaryText", "ShowPushBadge", "PushBadge", "CanForcePush")]
    private int aheadCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor("SyncPrimaryText", "SyncSecondaryText", "ShowPull", "ShowFetch", "PullBadge", "CanForcePush")]
    private int behindCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor("SyncPrimaryText", "SyncSecondaryText", "ShowPull", "ShowFetch", "PushLabel", "ShowPushBadge", "CanForcePush")]
    private bool hasUpstream;

    [ObservableProperty]
    [NotifyPropertyChangedFor("HasReviewBaseRef", "ReviewTabTooltip")]
    private string reviewBaseRef;

    [ObservableProperty]
    [NotifyPropertyChangedFor("SyncSecondaryText")]
    private DateTimeOffset? lastFetchedAt;

    [ObservableProperty]
    private PullStrategy pullStrategy;

    private bool _pullStrategyLoaded;

    [ObservableProperty]
    private string networkError;

    [ObservableProperty]
    private string selectedDiff;

    [ObservableProperty]
    private bool isLoadingDiff;

    [ObservableProperty]
    private FileStatusRowViewModel selectedFile;

    [ObservableProperty]
    private bool isDeleting;

    [ObservableProperty]
    private bool isLocking;

    [ObservableProperty]
    private bool isUnlocking;

    [ObservableProperty]
    private bool isGeneratingMessage;

    [ObservableProperty]
    private bool deleteLocalBranch;

    [ObservableProperty]
    private string worktreeError;

    [ObservableProperty]
    [NotifyPropertyChangedFor("HasInProgressOperation", "InProgressOperationLabel")]
    private InProgressOperation currentOperation;

    [ObservableProperty]
    [NotifyPropertyChangedFor("InProgressOperationLabel")]
    private int inProgressConflictCount;

    [ObservableProperty]
    private bool coauthorsEnabled;

    [ObservableProperty]
    private string coauthorInput;

    [ObservableProperty]
    private string coauthorError;

    [ObservableProperty]
    private bool isLoadingContributors;

    private DateTime _lastPeriodicReviewUtc;
    private bool _statusRefreshPending;
    private bool _reviewRefreshPending;
    private bool _reviewLoadInFlight;
    private bool _reviewFactsInFlight;
    private ReviewFactsSignature? _reviewFactsSignature;
    private DateTime _lastReviewFactsAttemptUtc;
    private ReviewDiffViewKey _lastReviewDiffKey;
    private string _lastReviewDiffText;
    private int _historyLoadSequence;
    private bool _suppressHistoryReload;
    private int _statusLoadSequence;
    private string _syncProbeError;
    private DiffViewKey _lastDiffKey;

    /// <summary>
    /// Toasts is nullable and set from outside after construction, so every use must allow for it
    /// being null.
    /// </summary>
    internal IToastService? Toasts { get; set; }
}
