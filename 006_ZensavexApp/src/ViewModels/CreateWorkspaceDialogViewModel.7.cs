/*
 * Holds the observable state of the new-workspace dialog, with one [ObservableProperty] field per
 * piece of UI state from which CommunityToolkit generates a property that raises change
 * notifications. Attributes on each field also re-raise notifications for dependent computed
 * properties such as CanCreate and BaseBranchBehindText, and re-query command availability, so
 * bindings stay current without hand-written setters. Changing the harness triggers one hook that
 * runs four refresh steps.
 */
using Zensavex.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// View model for the new-workspace modal.
/// </summary>
public partial class CreateWorkspaceDialogViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool isCheckingBaseBranch;

    /// <summary>
    /// Setting this count refreshes IsBaseBranchBehind and the behind text, and re-queries whether
    /// PullBaseBranchCommand can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBaseBranchBehind))]
    [NotifyPropertyChangedFor(nameof(BaseBranchBehindText))]
    [NotifyCanExecuteChangedFor(nameof(PullBaseBranchCommand))]
    private int baseBranchBehindCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BaseBranchBehindText))]
    private string? baseBranchUpstream;

    /// <summary>
    /// While a pull runs, this flag re-raises CanCreate, both picker-enabled flags and the behind
    /// text, and re-queries PullBaseBranchCommand, so every dependent binding updates together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    [NotifyPropertyChangedFor(nameof(IsBaseBranchPickerEnabled))]
    [NotifyPropertyChangedFor(nameof(IsProjectPickerEnabled))]
    [NotifyPropertyChangedFor(nameof(BaseBranchBehindText))]
    [NotifyCanExecuteChangedFor(nameof(PullBaseBranchCommand))]
    private bool isPullingBaseBranch;

    [ObservableProperty]
    private string? baseBranchPullError;

    /// <summary>
    /// Flipping auto-update changes both the behind text and whether the manual pull button is
    /// shown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BaseBranchBehindText))]
    [NotifyPropertyChangedFor(nameof(ShowBaseBranchPullButton))]
    private bool autoUpdateBaseBranch;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CreateButtonLabel))]
    [NotifyPropertyChangedFor(nameof(ShowBaseBranchPullButton))]
    private bool baseBranchAutoPullFailed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    [NotifyPropertyChangedFor(nameof(IsProjectPickerEnabled))]
    private bool isCreatingCloud;

    [ObservableProperty]
    private string? cloudError;

    [ObservableProperty]
    private string? attachmentError;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckHarnessInstalledCommand))]
    private bool isCheckingHarnessInstall;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAntigravityEffortChip))]
    private AiModelOption selectedAntigravityModel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AntigravityEffortBars))]
    [NotifyPropertyChangedFor(nameof(ShowAntigravityEffortChip))]
    private AiEffortOption selectedAntigravityEffort;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AntigravityModeTone))]
    private AiPermissionModeOption selectedAntigravityMode;

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> antigravityModelRows;

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> antigravityEffortRows;

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> antigravityModeRows;

    [ObservableProperty]
    private StarterTask? selectedStarter;

    [ObservableProperty]
    private bool showReplacedTextUndo;

    /// <summary>
    /// Confirmation state feeds CanCreate and CanCloseNow and re-queries CancelCommand, so
    /// cancelling is re-evaluated whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    [NotifyPropertyChangedFor(nameof(CanCloseNow))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool isConfirming;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConfirmError))]
    private string? confirmError;

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> projectRows;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProjectPickerEnabled))]
    private bool isConfirmingCreate;

    /// <summary>
    /// Branch loading affects the no-commits flag, branch chip visibility and label, and whether
    /// the base-branch picker is enabled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoCommitsYet))]
    [NotifyPropertyChangedFor(nameof(ShowBranchChip))]
    [NotifyPropertyChangedFor(nameof(IsBaseBranchPickerEnabled))]
    [NotifyPropertyChangedFor(nameof(BranchChipLabel))]
    private bool isLoadingBranches;

    /// <summary>
    /// Refreshes the onboarding notes, catalogue, Work in fields and
    /// install state whenever the developer picks another harness.
    /// </summary>
    partial void OnSelectedHarnessChanged(AiHarnessOption value)
    {
        // The generated SelectedHarness setter calls this hook after storing the new value, and
        // the four refresh steps run in the order written.
        RaiseOnboardingNotes();
        EnsureCatalogueLoaded();
        RefreshWorkIn();
        RefreshInstallState();
    }
}
