using Zensavex.App;
using CommunityToolkit.Mvvm.ComponentModel;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

public partial class WorktreeDetailViewModel
{
    /// <summary>
    /// Plain flag with no dependent notifications. Anything in the view that should react to it
    /// must bind to it directly, because no computed property is re-raised when it changes.
    /// </summary>
    [ObservableProperty]
    private bool createPrNeedsAccount;

    /// <summary>
    /// The existing (or last-known) PR for this worktree's branch, or null when
    /// there isn't one. Drives the create-vs-status button.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLivePr))]
    [NotifyPropertyChangedFor(nameof(BranchPrLabel))]
    [NotifyPropertyChangedFor(nameof(BranchPrStateText))]
    [NotifyPropertyChangedFor(nameof(BranchPrTooltip))]
    private WorkspacePrInfo? branchPr;

    /// <summary>True when this worktree's branch is the repo's default branch.</summary>
    [ObservableProperty]
    private bool isHeadOnDefaultBranch;

    /// <summary>
    /// The branch PR's CI rollup — drives the checks glyph, colour and tooltip.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBranchPrChecks))]
    [NotifyPropertyChangedFor(nameof(BranchPrChecksGlyph))]
    [NotifyPropertyChangedFor(nameof(BranchPrChecksColorKey))]
    [NotifyPropertyChangedFor(nameof(BranchPrChecksTooltip))]
    private PrChecksAggregate branchPrChecks;

    /// <summary>The currently open pull request in the PR drill-down, or null when none is selected.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInPrDrillDown))]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffHeader))]
    [NotifyPropertyChangedFor(nameof(IsChangesTabAndDrillDown))]
    [NotifyPropertyChangedFor(nameof(IsChangesTabAndNotDrillDown))]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
    [NotifyPropertyChangedFor(nameof(ShowCombinedDiffNote))]
    [NotifyPropertyChangedFor(nameof(HasDiscardableHunks))]
    private PrListItemViewModel? selectedPr;

    /// <summary>The selected changed file of the open pull request, or null when none is selected.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffHeader))]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
    private PrChangedFileViewModel? selectedPrFile;

    /// <summary>True while loading the selected pull request's changed files.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoPrChangedFiles))]
    private bool isLoadingPrFiles;

    /// <summary>Error from loading the pull request's changed files, or null on success.</summary>
    [ObservableProperty]
    private string? prFilesError;

    /// <summary>The commit whose changed files are displayed, or null when none is selected.</summary>
    [ObservableProperty]
    private CommitListItemViewModel? selectedHistoryItem;

    /// <summary>
    /// The changed file shown from the selected commit. Changing it re-raises EffectiveDiffHeader,
    /// EffectiveDiffLines and EffectiveDiffDocument. Those computed properties read this field, so
    /// a view bound to them only updates through these notifications. If you add another computed
    /// property that reads this file, add a matching NotifyPropertyChangedFor here, or the view
    /// keeps showing the previous file.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffHeader))]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffLines))]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
    private PrChangedFileViewModel? selectedCommitFile;

    /// <summary>True while loading the selected commit's changed files.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoCommitChangedFiles))]
    private bool isLoadingCommitFiles;

    /// <summary>Error from loading the commit's changed files, or null on success.</summary>
    [ObservableProperty]
    private string? commitFilesError;

    /// <summary>
    /// The selected working-copy file in the review list. It raises the same three notifications as
    /// the commit and stash selections, so the shared diff viewer refreshes whichever source is
    /// active. Setting it to null still raises the notifications, which lets the effective
    /// properties fall back to another source or to empty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffHeader))]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffLines))]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
    private ReviewFileRowViewModel? selectedReviewFile;

    /// <summary>True while loading the currently selected worktree's pending changes for code review.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoReviewFiles))]
    private bool isLoadingReview;

    /// <summary>Error from loading the working-copy changed-file view, or null on success.</summary>
    [ObservableProperty]
    private string? reviewError;

    /// <summary>Header text for the working-copy viewer.</summary>
    [ObservableProperty]
    private string reviewHeaderText = "Changes";

    /// <summary>
    /// The working-copy diff, kept apart from the selected review row so it can be replaced while
    /// the row stays the same. It notifies only EffectiveDiffDocument, not the header or lines. A
    /// new document therefore leaves EffectiveDiffHeader and EffectiveDiffLines unchanged until the
    /// selection itself changes or some other property raises them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
    private DiffDocument? reviewDiffDocument;

    /// <summary>The currently selected stash entry, or null when none is selected.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffHeader))]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffLines))]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
    [NotifyPropertyChangedFor(nameof(CanActOnSelectedStash))]
    private StashItemViewModel? selectedStashItem;

    /// <summary>True while loading the currently selected worktree's stash entries.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoStashRows))]
    [NotifyPropertyChangedFor(nameof(CanActOnSelectedStash))]
    private bool isLoadingStash;

    /// <summary>True while a stash operation is executing — guards against double-fires.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanActOnSelectedStash))]
    private bool isStashBusy;

    /// <summary>Error from loading the worktree's stash, or null on success.</summary>
    [ObservableProperty]
    private string? stashError;

    /// <summary>
    /// The diff of the selected stash entry, or null when no stash row is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveDiffDocument))]
    private DiffDocument? stashDiffDocument;
}
