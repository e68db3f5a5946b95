using Avalonia.Media;
using Zensavex.App.Services;
using Zensavex.Application;
using Zensavex.Application.Dto;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Domain;

namespace Zensavex.App.ViewModels;

public partial class CreateWorkspaceDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Each row list is built once per dialog instance from its static builder.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> _codexModelRows = BuildCodexModelRows();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> _codexEffortRows = BuildCodexEffortRows();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> _codexSandboxRows = BuildCodexSandboxRows();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> _codexApprovalRows = BuildCodexApprovalRows();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> _openCodeModelRows = BuildOpenCodeModelRows();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> _openCodeAgentRows = BuildOpenCodeAgentRows();

    /// <summary>
    /// Starts on the catalog's default model and its visible subset.
    /// </summary>
    [ObservableProperty]
    private AiModelOption _selectedModel = AiModelCatalog.Default.DefaultModel;

    [ObservableProperty]
    private IReadOnlyList<AiModelOption> _visibleModels = AiModelCatalog.Default.VisibleModels;

    [ObservableProperty]
    private bool _showMoreModels;

    [ObservableProperty]
    private IReadOnlyList<ClaudeProfile> _claudeProfiles = [Zensavex.Application.ClaudeProfiles.Default];

    [ObservableProperty]
    private ClaudeProfile _selectedClaudeProfile = Zensavex.Application.ClaudeProfiles.Default;

    /// <summary>
    /// ShowProfileChip depends on this flag and is refreshed with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowProfileChip))]
    private bool _showClaudeProfilePicker = true;

    /// <summary>
    /// EffortBars is computed from the selected effort, so it is notified alongside it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EffortBars))]
    private AiEffortOption _selectedEffort = AiEffortOption.High;

    [ObservableProperty]
    private bool _isUltracode;

    /// <summary>
    /// PermissionTone is derived from this mode and is re-raised whenever it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PermissionTone))]
    private AiPermissionModeOption _selectedPermissionMode = AiPermissionModeOption.BypassAll;

    /// <summary>
    /// CustomCommand, SelectedBranch and Prompt each raise CanCreate, so editing any of them
    /// re-evaluates whether the dialog can submit.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))]
    private string _customCommand = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))]
    private string? _selectedBranch;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate))]
    private string _prompt = "";

    /// <summary>
    /// Loading drives CanCreate, the branch chip, the project picker and the no-commits state, so
    /// flipping it refreshes all four bindings at once.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate), nameof(HasNoCommitsYet), nameof(ShowBranchChip), nameof(IsProjectPickerEnabled))]
    private bool _isLoading;

    /// <summary>
    /// User's toggle state for "run this worktree in Zensavex Cloud". While
    /// <see cref="IsCloudAvailable"/> is off this state is preserved but
    /// inert — the visible toggle stays disabled-and-off until the host
    /// reports the target project has a cloud provider connected.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCreate), nameof(EffectiveRunInCloud), nameof(ShowCloudAttachmentNotice), nameof(PromptWatermark))]
    private bool _runInCloud;

    /// <summary>
    /// True while the target project has at least one cloud environment
    /// configured. Defaults to false.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EffectiveRunInCloud), nameof(ShowCloudAttachmentNotice), nameof(PromptWatermark))]
    private bool _isCloudAvailable;

    /// <summary>
    /// Real provider error message to surface on the disabled cloud
    /// toggle. Populated only when the error is genuine (e.g. catalog
    /// fetch failed) — leave null when the project simply has no cloud
    /// environment so the row can show its friendlier "no connected
    /// environments" notice.
    /// </summary>
    [ObservableProperty]
    private string? _cloudUnavailableReason;

    /// <summary>
    /// A branch listing failure feeds HasNoCommitsYet and ShowBranchChip, so setting or clearing it
    /// updates both without a separate refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoCommitsYet), nameof(ShowBranchChip))]
    private string? _branchesUnavailableReason;

    /// <summary>
    /// Besides the label and picker, this re-queries CreateInitialCommitCommand's CanExecute, so
    /// the command's enabled state tracks an in-flight commit.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InitialCommitButtonLabel), nameof(IsProjectPickerEnabled)), NotifyCanExecuteChangedFor(nameof(CreateInitialCommitCommand))]
    private bool _isCreatingInitialCommit;

    [ObservableProperty]
    private string? _initialCommitError;
}
