using System.Collections.ObjectModel;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class CreateWorkspaceDialogViewModel : ViewModelBase
{
    private readonly Guid _repositoryId;
    private readonly IServiceScopeFactory _scopeFactory;
    [ObservableProperty] private bool isCodexPlanMode;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(OpenCodeModelChipLabel), nameof(ShowOpenCodeCustomModelBox))] private bool isOpenCodeModelCustom;
    private CodexCliSurface? _codexSurface;
    private OpenCodeCatalog? _openCodeCatalog;
    private bool _codexSurfaceRequested;
    private bool _openCodeCatalogRequested;
    private HarnessDefaultHints? _hints;
    private bool _claudeModelAuto;
    private bool _claudeEffortAuto;
    private bool _codexModelAuto;
    private bool _codexEffortAuto;

    public string? RepositoryName { get; set; }
    public bool HasRepositoryName => !string.IsNullOrEmpty(RepositoryName);
    public string? PrBranchLabel { get; set; }
    public bool IsPrLaunch => PrBranchLabel is not null;

    public IReadOnlyList<AiEffortOption> Efforts => AiHarness.Efforts;
    public IReadOnlyList<AiPermissionModeOption> PermissionModes => AiHarness.PermissionModes;

    public CreateWorkspaceDialogResult? Result { get; private set; }
    public Action<bool>? RequestClose { get; set; }

    /// <summary>The selected repo has no commits yet, so there is no base branch to
    /// pick: show a first-commit action instead of a branch picker.</summary>
    public bool HasNoCommitsYet => _defaultsApplied
        && !HasNoBaseBranchPicker
        && !IsLoading
        && AvailableBranches.Count == 0
        && BranchesUnavailableReason is null;

    public string InitialCommitButtonLabel => IsCreatingInitialCommit ? "Making first commit…" : "Make first commit";

    private string? _defaultBranch;

    private bool _defaultsApplied;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasNoCommitsYet), nameof(ShowBranchChip))] private string? branchesUnavailableReason;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(InitialCommitButtonLabel))] [NotifyCanExecuteChangedFor(nameof(CreateInitialCommitCommand))] private bool isCreatingInitialCommit;
    [ObservableProperty] private string? initialCommitError;
    [ObservableProperty] private bool isCheckingBaseBranch;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsBaseBranchBehind), nameof(BaseBranchBehindText))] [NotifyCanExecuteChangedFor(nameof(PullBaseBranchCommand))] private int baseBranchBehindCount;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(BaseBranchBehindText))] private string? baseBranchUpstream;

    public bool IsBaseBranchBehind => BaseBranchBehindCount > 0;

    public string BaseBranchBehindText
    {
        get
        {
            if (IsPullingBaseBranch)
            {
                return $"Pulling {SelectedBranch}…";
            }

            var behind = $"{BaseBranchBehindCount} new commit{(BaseBranchBehindCount == 1 ? "" : "s")} on {BaseBranchUpstream}";
            return AutoUpdateBaseBranch && !BaseBranchAutoPullFailed
                ? behind + ". Will be pulled when you create the workspace."
                : behind;
        }
    }

    public bool ShowBaseBranchPullButton => !AutoUpdateBaseBranch || BaseBranchAutoPullFailed;

    public string CreateButtonLabel => IsFolderLaunch
        ? "Start session"
        : BaseBranchAutoPullFailed ? "Create anyway" : "Create workspace";

    public bool CanPullBaseBranch => IsBaseBranchBehind && !IsPullingBaseBranch && !IsCreatingCloud;

    public bool IsBaseBranchPickerEnabled => !IsLoading && !IsCreatingCloud && !IsPullingBaseBranch;

    private void ApplyDefaultsCore(WorkspaceDefaults defaults)
    {
        // The branch list is replaced, not merged, so defaults applied twice do not duplicate
        // branches.
        AvailableBranches.Clear();
        foreach (var b in defaults.Branches)
        {
            AvailableBranches.Add(b);
        }

        SelectedBranch = defaults.SelectedBranch;
        CustomCommand = defaults.CustomCommand;
        // A null install state is treated as unknown, which blocks nothing.
        _installed = defaults.Installed ?? InstalledHarnesses.Unknown;
        RefreshInstallState();
        Harnesses = AiHarness.WithCustomName(
            (defaults.Enabled ?? EnabledHarnesses.All).Filter(AiHarness.All),
            defaults.CustomHarnessName);
        var rememberedKind = AiHarness.ForKind(defaults.HarnessKind).Kind;
        // A remembered harness that is no longer enabled falls back to the first enabled one; this
        // indexes Harnesses[0], so the filtered list must not be empty.
        SelectedHarness = Harnesses.FirstOrDefault(h =>
                              string.Equals(h.Kind, rememberedKind, StringComparison.Ordinal))
                          ?? Harnesses[0];
        // The auto flags come from the hints; with no hints every pick counts as the user's own
        // and is never re-resolved.
        _hints = defaults.Hints;
        _claudeModelAuto = _hints?.ClaudeModelAuto ?? false;
        _claudeEffortAuto = _hints?.ClaudeEffortAuto ?? false;
        _codexModelAuto = _hints?.CodexModelAuto ?? false;
        _codexEffortAuto = _hints?.CodexEffortAuto ?? false;
        SelectedModel = AiHarness.ModelForId(defaults.Model);
        AutoUpdateBaseBranch = defaults.AutoUpdateBaseBranch;
        // Reveal the rest of the line when its remembered answer needs a row present
        // — whether picked now or carried over from the last submit.
        ShowMoreModels = SelectedModel.IsRevealed;
        // ShowMoreModels is set before rebuilding; its change handler rebuilds too, so the list
        // always matches the picked model.
        RebuildVisibleModels();
        SelectedEffort = AiHarness.EffortForId(defaults.Effort);
        IsUltracode = defaults.Ultracode;
        SelectedPermissionMode = AiHarness.PermissionModeForId(defaults.PermissionMode);
        _ultracodeSettingsPath = defaults.UltracodeSettingsPath;
        _defaultBranch = defaults.DefaultBranch;
        BranchesUnavailableReason = defaults.BranchesUnavailableReason;
        InitialCommitError = null;
        // HasNoCommitsYet is false until defaults arrive, so an empty list during loading is not
        // read as a repository with no commits.
        _defaultsApplied = true;
        OnPropertyChanged(nameof(HasNoCommitsYet));
        OnPropertyChanged(nameof(ShowBranchChip));

        IsCloudAvailable = defaults.CloudAvailable;
        CloudUnavailableReason = defaults.CloudUnavailableReason;
        RunInCloud = defaults.RunInCloud;
        ApplyClaudeProfiles(defaults);

        _codexSurface = defaults.CodexSurface;
        // Catalogues supplied with the defaults count as already requested, so selecting that
        // harness never reads them again.
        _codexSurfaceRequested = defaults.CodexSurface is not null;
        _openCodeCatalog = defaults.OpenCodeCatalog;
        _openCodeCatalogRequested = defaults.OpenCodeCatalog is not null;

        var codex = defaults.CodexLaunch ?? CodexLaunchOptions.None;
        SelectedCodexModel = AiHarness.ModelRowForId(CodexModels.Rows(_codexSurface), codex.Model);
        SelectedCodexEffort = AiHarness.CodexEffortForId(codex.Effort);
        SelectedCodexSandbox = AiHarness.CodexSandboxForId(codex.Sandbox);
        SelectedCodexApproval = AiHarness.CodexApprovalForId(codex.Approval);
        IsCodexPlanMode = string.Equals(codex.Mode, "plan", StringComparison.Ordinal);

        var opencode = defaults.OpenCodeLaunch ?? OpenCodeLaunchOptions.None;
        SelectedOpenCodeModel = AiHarness.ModelRowForId(OpenCodeModels.Rows(_openCodeCatalog), opencode.Model);
        // A custom OpenCode model is never carried over; the remembered id is resolved against the
        // rows instead.
        IsOpenCodeModelCustom = false;
        OpenCodeCustomModel = string.Empty;
        SelectedOpenCodeAgent = AiHarness.OpenCodeAgentForId(opencode.Agent);

        // Change handlers may have rebuilt some rows while defaults were applied; rebuilding all
        // makes every menu match the final picks.
        RebuildAllRows();
    }

    public bool IsCustom => string.Equals(SelectedHarness?.Kind, "custom", StringComparison.Ordinal);
    public bool IsClaude => string.Equals(SelectedHarness?.Kind, "claude", StringComparison.Ordinal);
    public bool IsCodex => string.Equals(SelectedHarness?.Kind, "codex", StringComparison.Ordinal);
    public bool IsOpenCode => string.Equals(SelectedHarness?.Kind, "opencode", StringComparison.Ordinal);

    public bool ShowProfileChip => IsClaude && ShowClaudeProfilePicker;
    public bool ShowOpenCodeCustomModelBox => IsOpenCode && IsOpenCodeModelCustom;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanCreate), nameof(HasNoCommitsYet), nameof(ShowBranchChip))] private bool isLoading;
    [ObservableProperty] private IReadOnlyList<AiHarnessOption> harnesses = AiHarness.All;
    public ObservableCollection<string> AvailableBranches { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom), nameof(IsClaude), nameof(IsCodex), nameof(IsOpenCode))]
    [NotifyPropertyChangedFor(nameof(ShowProfileChip), nameof(ShowOpenCodeCustomModelBox), nameof(CanCreate))]
    [NotifyPropertyChangedFor(nameof(EffectiveRunInCloud), nameof(ShowCloudAttachmentNotice), nameof(PromptWatermark))]
    private AiHarnessOption selectedHarness = AiHarness.All[0];

    [ObservableProperty] private AiModelOption selectedCodexModel = AiHarness.DefaultModelRow;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CodexEffortBars))] private AiEffortOption selectedCodexEffort = AiHarness.CodexEfforts[0];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CodexSandboxTone))] private AiCodexSandboxOption selectedCodexSandbox = AiHarness.CodexSandboxModes[0];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsCodexSandboxEnabled), nameof(CodexApprovalTone))] private AiCodexApprovalOption selectedCodexApproval = AiHarness.CodexApprovalPolicies[0];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(OpenCodeModelChipLabel))] private AiModelOption selectedOpenCodeModel = OpenCodeModels.AutoRow;
    [ObservableProperty] private string openCodeCustomModel = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(OpenCodeAgentTone))] private AiOpenCodeAgentOption selectedOpenCodeAgent = AiHarness.OpenCodeAgents[0];

    private string _ultracodeSettingsPath = string.Empty;

    /// <summary>
    /// Tracks the first-party catalogues' in-flight load so a quick Create continuation
    /// (or test) can observe completion. Fire-and-forget from the caller's perspective.
    /// </summary>
    internal Task CatalogueLoad { get; private set; } = Task.CompletedTask;

    public bool IsCodexSandboxEnabled => SelectedCodexApproval is not { ReplacesSandbox: true };
    public int EffortBars => SelectedEffort?.Bars ?? 0;
    public int CodexEffortBars => SelectedCodexEffort?.Bars ?? 0;

    public AiOptionTone PermissionTone => SelectedPermissionMode?.Tone ?? AiOptionTone.Neutral;
    public AiOptionTone CodexSandboxTone => SelectedCodexSandbox?.Tone ?? AiOptionTone.Neutral;
    public AiOptionTone CodexApprovalTone => SelectedCodexApproval?.Tone ?? AiOptionTone.Neutral;
    public AiOptionTone OpenCodeAgentTone => SelectedOpenCodeAgent?.Tone ?? AiOptionTone.Neutral;
    public string OpenCodeModelChipLabel => IsOpenCodeModelCustom
        ? "Custom"
        : SelectedOpenCodeModel?.DisplayName ?? OpenCodeModels.AutoRow.DisplayName;

    public string OpenCodeModelId => IsOpenCodeModelCustom
        ? AiHarness.NormalizeModelId(OpenCodeCustomModel)
        : SelectedOpenCodeModel?.Id ?? string.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanCreate))] [NotifyPropertyChangedFor(nameof(EffectiveRunInCloud))] [NotifyPropertyChangedFor(nameof(ShowCloudAttachmentNotice))] [NotifyPropertyChangedFor(nameof(PromptWatermark))]
    private bool runInCloud;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EffectiveRunInCloud))] [NotifyPropertyChangedFor(nameof(ShowCloudAttachmentNotice))] [NotifyPropertyChangedFor(nameof(PromptWatermark))]
    private bool isCloudAvailable;
    [ObservableProperty] private string? cloudUnavailableReason;
    public Func<string, string?, CancellationToken, Task<CloudSessionRef>>? CloudSessionFactory { get; set; }

    public string PromptWatermark => EffectiveRunInCloud
        ? "Describe the task for Claude (required)"
        : "What should the agent do? For example: find a TODO comment and fix it.";

    public bool EffectiveRunInCloud => RunInCloud && IsClaude && IsCloudAvailable && !IsPrLaunch && !IsFolderLaunch;

    [ObservableProperty] private bool isUltracode;

    public bool CanUseClaudeCloud => IsClaude && IsCloudAvailable && !IsPrLaunch && !IsFolderLaunch;

    public string WorkInLabel => EffectiveRunInCloud ? "Cloud" : "This computer";
    public LucideIconKind WorkInIcon => EffectiveRunInCloud ? LucideIconKind.Cloud : LucideIconKind.Laptop;

    private string CloudChoiceDescription
    {
        get
        {
            if (IsFolderLaunch) return "Cloud isn't available for folder sessions.";
            if (IsPrLaunch) return "Cloud is unavailable when opening a pull request.";
            if (!IsClaude) return "Cloud is available with Claude.";
            if (!IsCloudAvailable) return CloudUnavailableReason ?? "Claude CLI is required for cloud sessions.";
            return "Run the agent on claude.ai.";
        }
    }

    public IReadOnlyList<ChipMenuRow> WorkInRows =>
    [
        new(ChipAxis.WorkIn, "local", "This computer", "Run the agent in the local workspace.", !EffectiveRunInCloud, false, false, AiOptionTone.Neutral, true, true, LucideIconKind.Laptop),
        new(ChipAxis.WorkIn, "cloud", "Cloud", CloudChoiceDescription, EffectiveRunInCloud, false, false, AiOptionTone.Neutral, CanUseClaudeCloud, true, LucideIconKind.Cloud),
    ];

    private void RefreshWorkIn()
    {
        OnPropertyChanged(nameof(CanUseClaudeCloud));
        OnPropertyChanged(nameof(WorkInLabel));
        OnPropertyChanged(nameof(WorkInIcon));
        OnPropertyChanged(nameof(WorkInRows));
    }

    private const string CodexReadOnlyPreset = "read-only";
    private const string CodexAskPreset = "ask";

    /// <summary>
    /// Maps the two raw settings back to a named preset; any other pairing is null and is shown as
    /// custom permissions.
    /// </summary>
    private string? CodexPermissionPreset => SelectedCodexApproval.Id switch
    {
        "bypass-all" => "bypass-all",
        "approve-for-me" => "approve-for-me",
        "on-request" when SelectedCodexSandbox.Id == "workspace-write" => CodexAskPreset,
        "on-request" when SelectedCodexSandbox.Id == CodexReadOnlyPreset => CodexReadOnlyPreset,
        _ => null,
    };

    public string CodexPermissionsLabel => CodexPermissionPreset switch
    {
        CodexReadOnlyPreset => "Read only",
        CodexAskPreset => "Ask for approval",
        "approve-for-me" => "Approve for me",
        "bypass-all" => "Full access",
        _ => SelectedCodexSandbox.Id.Length == 0 && SelectedCodexApproval.Id.Length == 0
            ? "CLI default"
            : "Custom permissions",
    };

    public string? CodexPermissionsNote
    {
        get
        {
            if (CodexPermissionPreset is not null)
            {
                return null;
            }

            // Both ids empty means no override: the CLI's own configuration applies.
            if (SelectedCodexSandbox.Id.Length == 0 && SelectedCodexApproval.Id.Length == 0)
            {
                return "Using Codex's configured permissions. Choose a mode to override them.";
            }

            return $"Current settings: {SelectedCodexSandbox.DisplayName} · {SelectedCodexApproval.DisplayName}. Choose a mode to replace them.";
        }
    }

    public AiOptionTone CodexPermissionsTone => CodexPermissionPreset switch
    {
        "bypass-all" => AiOptionTone.Danger,
        "approve-for-me" => AiOptionTone.Neutral,
        CodexReadOnlyPreset => AiOptionTone.Safe,
        _ => CodexSandboxTone == AiOptionTone.Danger || CodexApprovalTone == AiOptionTone.Danger
            ? AiOptionTone.Danger
            : AiOptionTone.Neutral,
    };

    public IReadOnlyList<ChipMenuRow> CodexPermissionRows
    {
        get
        {
            // Without an imported surface, the fallback decides which presets can be offered.
            var surface = _codexSurface ?? CodexCliSurface.Fallback;
            var onRequest = surface.ApprovalPolicies.Contains("on-request", StringComparer.Ordinal);
            var canReadOnly = onRequest && surface.SandboxModes.Contains(CodexReadOnlyPreset, StringComparer.Ordinal);
            var canAsk = onRequest && surface.SandboxModes.Contains("workspace-write", StringComparer.Ordinal);
            return
            [
                new(ChipAxis.CodexPermissions, CodexReadOnlyPreset, "Read only",
                    canReadOnly
                        ? "Read workspace files, with approval required for edits or internet access"
                        : "This Codex CLI does not support read-only with on-request approvals.",
                    CodexPermissionPreset == CodexReadOnlyPreset, false, false, AiOptionTone.Safe, canReadOnly, true, LucideIconKind.Eye),
                new(ChipAxis.CodexPermissions, CodexAskPreset, "Ask for approval",
                    canAsk
                        ? "Read and edit workspace files and run commands, with approval required for internet access or edits outside the workspace"
                        : "This Codex CLI does not support workspace-write with on-request approvals.",
                    CodexPermissionPreset == CodexAskPreset, false, false, AiOptionTone.Neutral, canAsk, true, LucideIconKind.FolderPen),
                new(ChipAxis.CodexPermissions, "approve-for-me", "Approve for me",
                    "Only ask for actions detected as potentially unsafe",
                    CodexPermissionPreset == "approve-for-me", false, false, AiOptionTone.Neutral, true, true),
                new(ChipAxis.CodexPermissions, "bypass-all", "Full access",
                    "Use with caution: Codex can edit files outside this workspace and access the internet without approval",
                    CodexPermissionPreset == "bypass-all", false, false, AiOptionTone.Danger, true, true, LucideIconKind.ShieldAlert),
            ];
        }
    }

    private void SelectCodexPermissions(string id)
    {
        // Unknown or disabled presets are ignored, so a preset this CLI cannot run is never
        // written.
        if (!CodexPermissionRows.Any(r => r.Id == id && r.IsEnabled))
        {
            return;
        }

        var (sandbox, approval) = id switch
        {
            CodexAskPreset => ("workspace-write", "on-request"),
            CodexReadOnlyPreset => (CodexReadOnlyPreset, "on-request"),
            _ => (string.Empty, id),
        };
        // Both fields are written before any notification so the change handlers cannot rebuild
        // rows from a half-applied pair; one rebuild follows.
        selectedCodexSandbox = AiHarness.CodexSandboxForId(sandbox);
        selectedCodexApproval = AiHarness.CodexApprovalForId(approval);
        OnPropertyChanged(nameof(SelectedCodexSandbox));
        OnPropertyChanged(nameof(SelectedCodexApproval));
        OnPropertyChanged(nameof(IsCodexSandboxEnabled));
        OnPropertyChanged(nameof(CodexSandboxTone));
        OnPropertyChanged(nameof(CodexApprovalTone));
        RebuildCodexRows();
    }

    private void RefreshCodexPermissions()
    {
        OnPropertyChanged(nameof(CodexPermissionsLabel));
        OnPropertyChanged(nameof(CodexPermissionsNote));
        OnPropertyChanged(nameof(CodexPermissionsTone));
        OnPropertyChanged(nameof(CodexPermissionRows));
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EffortBars))] private AiEffortOption selectedEffort = AiHarness.Efforts[0];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PermissionTone))] private AiPermissionModeOption selectedPermissionMode = AiHarness.PermissionModes[0];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanCreate))] private string customCommand = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanCreate))] private string? selectedBranch;
    private readonly HashSet<string> _pulledBranches = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _checkCts = new();
    private readonly CancellationTokenSource _cloudCts = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanCreate))] private string prompt = string.Empty;
    /// <summary>Screenshots and pasted material to deliver to the agent with the
    /// prompt. Each owned image is deleted again if the dialog goes away without a
    /// workspace being created ( <see cref="DeleteOwnedFiles"/> ). The collection is
    /// only ever edited on the UI thread — pastes capture the image bytes there and
    /// write the file in the background — so the count the Create gate reads is a
    /// settled value, not a racing one.</summary>
    public ObservableCollection<PromptAttachment> Attachments { get; } = new();
    private readonly List<Task> _pendingPastes = [];
    [ObservableProperty] private AiModelOption selectedModel = AiModels.Headline[0];
    [ObservableProperty] private IReadOnlyList<ChipMenuRow> modelRows = [];
    [ObservableProperty] private IReadOnlyList<AiModelOption> visibleModels = [.. AiModels.Visible(false, AiModels.Headline[0]), AiModels.MoreVersions];
    [ObservableProperty] private bool showMoreModels;
    [ObservableProperty] private IReadOnlyList<ClaudeProfile> claudeProfiles = [ClaudeProfile.CreateDefault()];
    [ObservableProperty] private ClaudeProfile? selectedClaudeProfile;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowProfileChip))] private bool showClaudeProfilePicker;
    [ObservableProperty] private IReadOnlyList<ChipMenuRow> effortRows = [];
    [ObservableProperty] private IReadOnlyList<ChipMenuRow> permissionRows = [];
    [ObservableProperty] private IReadOnlyList<ChipMenuRow> profileRows = [];
    [ObservableProperty] private IReadOnlyList<ChipMenuRow> branchRows = [];
    [ObservableProperty] private IReadOnlyList<ChipMenuRow> codexModelRows = [];
    [ObservableProperty] private IReadOnlyList<ChipMenuRow> codexEffortRows = [];
    [ObservableProperty] private IReadOnlyList<ChipMenuRow> codexSandboxRows = [];
    [ObservableProperty] private IReadOnlyList<ChipMenuRow> codexApprovalRows = [];
    [ObservableProperty] private IReadOnlyList<ChipMenuRow> openCodeModelRows = [];
    [ObservableProperty] private IReadOnlyList<ChipMenuRow> openCodeAgentRows = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanCreate), nameof(IsBaseBranchPickerEnabled), nameof(BaseBranchBehindText))] [NotifyCanExecuteChangedFor(nameof(PullBaseBranchCommand))] private bool isPullingBaseBranch;
    [ObservableProperty] private string? baseBranchPullError;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(BaseBranchBehindText), nameof(ShowBaseBranchPullButton))] private bool autoUpdateBaseBranch;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CreateButtonLabel), nameof(ShowBaseBranchPullButton))] private bool baseBranchAutoPullFailed;
    private int _baseBranchCheckSeq;
    private bool _applyingDefaults;
    private bool _isClosed;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanCreate))] private bool isCreatingCloud;
    [ObservableProperty] private string? cloudError;
    [ObservableProperty] private string? attachmentError;
    public bool HasAttachments => Attachments.Count > 0;
    public bool ShowCloudAttachmentNotice => EffectiveRunInCloud && HasAttachments;

    internal const string OpenCodeCustomModelRowId = "# CUSTOM MODEL";

    /// <summary>Select one of the pill's rows by id — the single mutation path behind
    /// every press, so the chips, the menu, and a keyboard pick can never disagree
    /// about what "Extra high" does to what follows.</summary>
    [RelayCommand]
    private void SelectRow(ChipMenuRow? row)
    {
        if (row is null || !row.IsEnabled)
        {
            return;
        }

        switch (row.Axis)
        {
            case ChipAxis.Model:
                // The action row reveals the full list and keeps the current pick instead of
                // selecting itself.
                if (row.IsAction)
                {
                    ExpandMoreModels(SelectedModel);
                    return;
                }

                // An explicit pick wins over the line's own advice from now on.
                _claudeModelAuto = false;
                SelectedModel = AiHarness.ModelForId(row.Id);
                return;
            case ChipAxis.ClaudeProfile:
                // An id that matches no profile keeps the current one.
                SelectedClaudeProfile = ClaudeProfiles.FirstOrDefault(p => p.Id.ToString() == row.Id)
                                    ?? SelectedClaudeProfile;
                return;
            case ChipAxis.Effort:
                _claudeEffortAuto = false;
                SelectedEffort = AiHarness.EffortForId(row.Id);
                return;
            case ChipAxis.PermissionMode:
                SelectedPermissionMode = AiHarness.PermissionModeForId(row.Id);
                return;
            case ChipAxis.Branch:
                SelectedBranch = row.Id;
                return;
            case ChipAxis.CodexModel:
                _codexModelAuto = false;
                SelectedCodexModel = AiHarness.ModelRowForId(CodexModels.Rows(_codexSurface), row.Id);
                return;
            case ChipAxis.CodexEffort:
                _codexEffortAuto = false;
                SelectedCodexEffort = AiHarness.CodexEffortForId(row.Id);
                return;
            case ChipAxis.CodexSandbox:
                SelectedCodexSandbox = AiHarness.CodexSandboxForId(row.Id);
                return;
            case ChipAxis.CodexApproval:
                SelectedCodexApproval = AiHarness.CodexApprovalForId(row.Id);
                return;
            case ChipAxis.CodexPermissions:
                SelectCodexPermissions(row.Id);
                return;
            case ChipAxis.WorkIn:
                if (row.Id == "local")
                {
                    RunInCloud = false;
                    return;
                }

                // Cloud is chosen only when it is usable now; otherwise the press does nothing.
                if (row.Id == "cloud" && CanUseClaudeCloud)
                {
                    RunInCloud = true;
                }

                return;
            case ChipAxis.OpenCodeModel:
                if (row.IsAction)
                {
                    IsOpenCodeModelCustom = true;
                    return;
                }

                IsOpenCodeModelCustom = false;
                SelectedOpenCodeModel = AiHarness.ModelRowForId(OpenCodeModels.Rows(_openCodeCatalog), row.Id);
                return;
            case ChipAxis.OpenCodeAgent:
                SelectedOpenCodeAgent = AiHarness.OpenCodeAgentForId(row.Id);
                return;
            default:
                return;
        }
    }

    private void RebuildAllRows()
    {
        RebuildModelRows();
        RebuildEffortRows();
        RebuildPermissionRows();
        RebuildProfileRows();
        RebuildBranchRows();
        RebuildCodexRows();
        RebuildOpenCodeRows();
    }

    private void RebuildModelRows()
    {
        ModelRows = VisibleModels.Select(o =>
                new ChipMenuRow(ChipAxis.Model, o.Id, o.DisplayName, o.Detail,
                    !o.IsHeader && !o.IsAction && o.Equals(SelectedModel), o.IsHeader, o.IsAction))
            .ToList();
    }

    private void RebuildEffortRows()
    {
        EffortRows = AiHarness.Efforts
            .Where(e => e.Id.Length > 0 || string.Equals(e.Id, SelectedEffort?.Id, StringComparison.Ordinal))
            .Select(e => new ChipMenuRow(ChipAxis.Effort, e.Id, e.DisplayName, e.Description,
                string.Equals(e.Id, SelectedEffort?.Id, StringComparison.Ordinal)))
            .ToList();
    }

    private void RebuildPermissionRows()
    {
        PermissionRows = AiHarness.PermissionModes.Select(p => new ChipMenuRow(ChipAxis.PermissionMode,
            p.Id, p.DisplayName, p.Description,
            string.Equals(p.Id, SelectedPermissionMode?.Id, StringComparison.Ordinal), false, false, p.Tone)).ToList();
    }

    private void RebuildProfileRows()
    {
        ProfileRows = ClaudeProfiles.Select(p => new ChipMenuRow(ChipAxis.ClaudeProfile,
                p.Id.ToString(),
                p.Name,
                p.IsDefault ? "Same Claude as in your terminal (~/.claude)" : p.AccountText ?? string.Empty,
                p.Id == SelectedClaudeProfile?.Id))
            .ToList();
    }

    private void RebuildBranchRows()
    {
        BranchRows = AvailableBranches
            .Select(b => new ChipMenuRow(ChipAxis.Branch, b, b,
                string.Equals(b, _defaultBranch, StringComparison.Ordinal) ? "Default branch" : string.Empty,
                string.Equals(b, SelectedBranch, StringComparison.Ordinal)))
            .ToList();
    }

    private void RebuildCodexRows()
    {
        CodexModelRows = CodexModels.Rows(_codexSurface, SelectedCodexModel)
            .Where(o => o.Id.Length > 0 || o.Equals(SelectedCodexModel))
            .Select(o => new ChipMenuRow(ChipAxis.CodexModel, o.Id, o.DisplayName, o.Detail,
                o.Equals(SelectedCodexModel)))
            .ToList();
        CodexEffortRows = CodexModels
            .EffortRowsFor(_codexSurface, SelectedCodexModel?.Id, SelectedCodexEffort)
            .Where(e => e.Id.Length > 0 || string.Equals(e.Id, SelectedCodexEffort?.Id, StringComparison.Ordinal))
            .Select(e => new ChipMenuRow(ChipAxis.CodexEffort, e.Id, e.DisplayName, e.Description,
                string.Equals(e.Id, SelectedCodexEffort?.Id, StringComparison.Ordinal)))
            .ToList();
        CodexSandboxRows = CodexModels.SandboxRows(_codexSurface, SelectedCodexSandbox)
            .Select(s => new ChipMenuRow(ChipAxis.CodexSandbox, s.Id, s.DisplayName, s.Description,
                string.Equals(s.Id, SelectedCodexSandbox?.Id, StringComparison.Ordinal),
                false, false, s.Tone))
            .ToList();
        CodexApprovalRows = CodexModels.ApprovalRows(_codexSurface, SelectedCodexApproval)
            .Select(a => new ChipMenuRow(ChipAxis.CodexApproval, a.Id, a.DisplayName, a.Description,
                string.Equals(a.Id, SelectedCodexApproval?.Id, StringComparison.Ordinal),
                false, false, a.Tone))
            .ToList();
        RefreshCodexPermissions();
    }

    private void RebuildOpenCodeRows()
    {
        // While a custom model is typed, no catalogue row is marked or kept as selected.
        var models = OpenCodeModels.Rows(_openCodeCatalog, IsOpenCodeModelCustom ? null : SelectedOpenCodeModel)
            .Select(o => new ChipMenuRow(ChipAxis.OpenCodeModel, o.Id, o.DisplayName, o.Detail,
                !IsOpenCodeModelCustom && o.Equals(SelectedOpenCodeModel)))
            .ToList();
        models.Add(new ChipMenuRow(ChipAxis.OpenCodeModel, OpenCodeCustomModelRowId, "Custom model…",
            string.Empty, IsOpenCodeModelCustom, false, true));
        OpenCodeModelRows = models;
        OpenCodeAgentRows = OpenCodeModels.AgentRows(SelectedOpenCodeAgent)
            .Select(a => new ChipMenuRow(ChipAxis.OpenCodeAgent, a.Id, a.DisplayName, a.Description,
                string.Equals(a.Id, SelectedOpenCodeAgent?.Id, StringComparison.Ordinal),
                false, false, a.Tone))
            .ToList();
    }

    /// <summary>
    /// Codex and OpenCode collections import their version list only when their
    /// harness is actually selected, surviving a switch away and back. The load is
    /// exposed through <see cref="CatalogueLoad"/>; inert while defaults are being applied.
    /// </summary>
    private void EnsureCatalogueLoaded()
    {
        // Applying defaults sets the harness before the saved surface is known; the load is
        // started once afterwards from ApplyDefaults instead.
        if (_isClosed || _applyingDefaults)
        {
            return;
        }

        // The requested flag is set before the load begins, so switching away and back never
        // starts a second read; defaults that already carry a catalogue mark it as requested.
        if (IsCodex && !_codexSurfaceRequested)
        {
            _codexSurfaceRequested = true;
            CatalogueLoad = LoadCodexSurfaceAsync();
        }
        else if (IsOpenCode && !_openCodeCatalogRequested)
        {
            _openCodeCatalogRequested = true;
            CatalogueLoad = LoadOpenCodeCatalogAsync();
        }
    }

    private async Task LoadCodexSurfaceAsync()
    {
        CodexCliSurface? surface = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var reader = scope.ServiceProvider.GetService<CodexCliSurfaceReader>();
            if (reader is not null)
            {
                surface = await reader.LoadAsync(_checkCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the dialog closed; nothing is applied.
            return;
        }
        catch (Exception)
        {
            // A failed read leaves the curated catalogue in place.
        }

        // A missing reader, failed read or closed dialog leaves the curated rows and current picks
        // unchanged.
        if (_isClosed || surface is null)
        {
            return;
        }

        _codexSurface = surface;
        // Sandbox and approval are normalized against what this CLI supports, so a remembered
        // value it lacks is not launched.
        var normalized = CodexCliSurface.Normalize(
            new CodexLaunchOptions(
                SelectedCodexModel?.Id ?? string.Empty,
                SelectedCodexEffort?.Id ?? string.Empty,
                SelectedCodexSandbox?.Id ?? string.Empty,
                SelectedCodexApproval?.Id ?? string.Empty,
                string.Empty),
            surface);
        SelectedCodexSandbox = AiHarness.CodexSandboxForId(normalized.Sandbox);
        SelectedCodexApproval = AiHarness.CodexApprovalForId(normalized.Approval);
        // A prefilled model or effort is re-resolved against the imported lists —
        // nobody picked anything here.
        if (_codexModelAuto && _hints is not null)
        {
            var model = _hints.CodexModelFor(surface);
            if (!string.Equals(model, SelectedCodexModel?.Id, StringComparison.Ordinal))
            {
                SelectedCodexModel = AiHarness.ModelRowForId(CodexModels.Rows(surface), model);
                return;
            }
        }

        // Reached when the hinted model is unchanged; the effort still follows the hint for this
        // surface.
        if (_codexEffortAuto && _hints is not null)
        {
            SelectedCodexEffort = AiHarness.CodexEffortForId(
                _hints.CodexEffortFor(SelectedCodexModel?.Id, surface));
        }

        // Reassigning the current model post-load is intentional: the resolved row
        // now comes from the imported CLI catalogue instead of the curated list.
        selectedCodexModel = AiHarness.ModelRowForId(CodexModels.Rows(surface), SelectedCodexModel?.Id);
        OnPropertyChanged(nameof(SelectedCodexModel));
        RebuildCodexRows();
    }

    private async Task LoadOpenCodeCatalogAsync()
    {
        OpenCodeCatalog? catalog = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var reader = scope.ServiceProvider.GetService<OpenCodeCatalogReader>();
            if (reader is not null)
            {
                catalog = await reader.LoadAsync(_checkCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            // A failed read leaves the built-in catalogue in place.
        }

        if (_isClosed || catalog is null)
        {
            return;
        }

        _openCodeCatalog = catalog;
        // Re-resolve the current model against the imported catalogue — a catalogue
        // that did not arrive leaves the chip exactly as it was.
        selectedOpenCodeModel = AiHarness.ModelRowForId(OpenCodeModels.Rows(catalog), SelectedOpenCodeModel?.Id);
        OnPropertyChanged(nameof(SelectedOpenCodeModel));
        OnPropertyChanged(nameof(OpenCodeModelChipLabel));
        RebuildOpenCodeRows();
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        try
        {
            // Any exception from the loader escapes to the caller; IsLoading is still cleared.
            ApplyDefaults(await WorkspaceDefaultsLoader.LoadAsync(_repositoryId, _scopeFactory, cancellationToken));
        }
        finally
        {
            IsLoading = false;
        }
    }

    public void ApplyDefaults(WorkspaceDefaults defaults)
    {
        // The flag silences change handlers that would otherwise start branch checks, catalogue
        // loads and hinted re-picks while each default is set one by one.
        _applyingDefaults = true;
        try
        {
            ApplyDefaultsCore(defaults);
        }
        finally
        {
            _applyingDefaults = false;
        }

        // Run after the flag is cleared so it sees the final branch; true also fetches from the
        // remote for the first check.
        StartBaseBranchCheck(true);
        EnsureCatalogueLoaded();
    }

    public CreateWorkspaceDialogViewModel(Guid repositoryId, IServiceScopeFactory scopeFactory)
    {
        _repositoryId = repositoryId;
        _scopeFactory = scopeFactory;
        Attachments.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasAttachments));
            OnPropertyChanged(nameof(ShowCloudAttachmentNotice));
        };
        AvailableBranches.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasNoCommitsYet));
            OnPropertyChanged(nameof(ShowBranchChip));
        };
    }
    private void StartBaseBranchCheck(bool refreshFromRemote)
    {
        if (_isClosed || HasNoBaseBranchPicker)
        {
            return;
        }

        BaseBranchCheck = RunBaseBranchCheckAsync(refreshFromRemote);
    }

    internal Task BaseBranchCheck { get; private set; } = Task.CompletedTask;

    private async Task RunBaseBranchCheckAsync(bool refreshFromRemote)
    {
        // Each run takes a new ticket; any later check bumps the sequence, so every await below
        // re-checks the ticket and a stale check never writes the behind count of a branch no
        // longer selected.
        var ticket = ++_baseBranchCheckSeq;
        var branch = SelectedBranch;
        if (string.IsNullOrWhiteSpace(branch))
        {
            ClearBaseBranchState();
            return;
        }

        // Measure against the local upstream first so the banner shows at once, then fetch and
        // measure again only when asked to refresh from the remote.
        await MeasureBaseBranchAsync(branch, ticket);

        // A newer check, or a closed dialog, makes the fetch pointless; only the latest ticket may
        // go on to the network.
        if (!refreshFromRemote || ticket != _baseBranchCheckSeq || _isClosed)
        {
            return;
        }

        IsCheckingBaseBranch = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            await svc.FetchAsync(_repositoryId);
        }
        catch
        {
            // Offline or no remote: the last upstream position stands.
        }
        finally
        {
            // Only the latest check may clear the spinner, or an older check finishing late would
            // hide the one still running.
            if (ticket == _baseBranchCheckSeq)
            {
                IsCheckingBaseBranch = false;
            }
        }

        if (ticket == _baseBranchCheckSeq && !_isClosed)
        {
            await MeasureBaseBranchAsync(branch, ticket);
        }
    }

    private async Task MeasureBaseBranchAsync(string branch, int ticket)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var state = await svc.GetBranchSyncStateAsync(_repositoryId, branch, _checkCts.Token);
            // The sync state can arrive after the branch changed or the dialog closed; dropping it
            // keeps the banner tied to the current branch.
            if (ticket != _baseBranchCheckSeq || _isClosed)
            {
                return;
            }

            BaseBranchUpstream = state.UpstreamRef;
            BaseBranchBehindCount = state.IsBehind ? state.Behind : 0;
        }
        catch
        {
            // A failed read clears the banner rather than leaving counts that belong to an earlier
            // branch, but only for the current ticket.
            if (ticket == _baseBranchCheckSeq && !_isClosed)
            {
                ClearBaseBranchState();
            }
        }
    }

    private void ClearBaseBranchState()
    {
        BaseBranchBehindCount = 0;
        BaseBranchUpstream = null;
    }

    /// <summary>Dialog closed (Create or Cancel): pending checks and any cloud launch
    /// are cancelled, and pasted images are deleted unless a workspace was created.</summary>
    public void NotifyClosing()
    {
        // Set first so every async continuation that resumes after this sees the dialog as closed
        // before touching state.
        _isClosed = true;
        try
        {
            // One token stops branch checks, catalogue reads and the folder scan together.
            _checkCts.Cancel();
        }
        catch
        {
            // Already disposed.
        }

        CancelPendingCloudCreate();
        // A created workspace takes over its pasted images; only an abandoned dialog deletes them.
        if (Result is null)
        {
            DeleteOwnedFiles();
        }
    }

    public void CancelPendingCloudCreate()
    {
        try
        {
            _cloudCts.Cancel();
        }
        catch
        {
            // Already disposed.
        }
    }

    /// <summary>Open the platform's file picker and attach whatever is chosen. Any
    /// failure is shown in place rather than thrown.</summary>
    [RelayCommand]
    private async Task AttachFilesAsync()
    {
        if (IsCreatingCloud || _isClosed)
        {
            return;
        }

        IReadOnlyList<string> picked;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            picked = await scope.ServiceProvider.GetRequiredService<IFilePicker>()
                .PickFilesAsync("Attach files", null);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not open the file picker");
            AttachmentError = $"Couldn't open the file picker: {ex.Message}";
            return;
        }

        // The picker is modal and can return after the dialog closed; adding then would attach to
        // a dialog that is gone.
        if (_isClosed)
        {
            return;
        }
        AddAttachments(picked);
    }

    [RelayCommand]
    private void RemoveAttachment(PromptAttachment? item)
    {
        // Nothing is deleted unless the item was really in the list, so a stray call never removes
        // a file.
        if (item is null || !Attachments.Remove(item))
        {
            return;
        }
        // Only owned files are deleted; a file the user browsed to is only detached.
        if (item.IsOwned)
        {
            DeleteOwnedFile(item.FullPath);
        }
    }

    private void DeleteOwnedFiles()
    {
        // Copied first because the loop removes from the collection it would otherwise be
        // enumerating.
        var owned = Attachments.Where(a => a.IsOwned).ToList();
        if (owned.Count == 0)
        {
            return;
        }
        foreach (var item in owned)
        {
            Attachments.Remove(item);
            DeleteOwnedFile(item.FullPath);
        }
    }

    /// <summary>Only ever called with a path the store put there (pastes) — never
    /// a file the user browsed to.</summary>
    private void DeleteOwnedFile(string path)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var store = scope.ServiceProvider.GetService<IPromptAttachmentStore>();
            // A missing store skips deletion quietly; a store that reports failure is logged,
            // never thrown, so closing always completes.
            if (store is not null && !store.TryDelete(path))
            {
                Serilog.Log.Warning("Could not delete the pasted image {Path}", path);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not delete the pasted image {Path}", path);
        }
    }

    public void AddAttachments(IReadOnlyList<string> paths)
    {
        if (IsCreatingCloud || _isClosed)
        {
            return;
        }

        var added = false;
        foreach (var raw in paths)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            // A trailing separator is trimmed so a folder picked two ways compares equal and is
            // attached only once; a path that trims to nothing is skipped.
            var path = Path.TrimEndingDirectorySeparator(raw);
            // Duplicates are compared ordinally, so paths differing only in case both attach.
            if (path.Length == 0 || Attachments.Any(a => string.Equals(a.FullPath, path, StringComparison.Ordinal)))
            {
                continue;
            }

            Attachments.Add(PromptAttachment.ForPath(path));
            added = true;
        }

        // The error is cleared only when something was really added; a list of blanks or
        // duplicates leaves a shown error in place.
        if (added)
        {
            AttachmentError = null;
        }
    }

    /// <summary>
    /// Hand a screenshot that was copied <b>on the UI thread</b> to the store — the
    /// caller has already read the clipboard there, because the moment it yields to
    /// await work the clipboard's owner can change it and take the picture with it.
    /// If the dialog goes away first, the file is deleted again instead of appended.
    /// <para/>While the save is in flight its completion is registered, so Create can
    /// wait for it rather than launching with the attachment missing (see
    /// <see cref="CreateAsync"/>). The set is only ever touched on the UI thread.
    /// </summary>
    public async Task AttachPastedImageAsync(Stream png, CancellationToken cancellationToken = default)
    {
        // Registered before awaiting so a Create started during the save sees it in the set.
        var paste = AttachPastedImageCoreAsync(png, cancellationToken);
        _pendingPastes.Add(paste);
        try
        {
            await paste;
        }
        finally
        {
            // Removed however the save ends, so a failed or cancelled paste never holds up a later
            // Create.
            _pendingPastes.Remove(paste);
        }
    }

    private async Task AttachPastedImageCoreAsync(Stream png, CancellationToken cancellationToken)
    {
        // No new files once a cloud launch is running or the dialog is gone; the cloud launch
        // already took the attachment list.
        if (IsCreatingCloud || _isClosed)
        {
            return;
        }

        using var scope = _scopeFactory.CreateScope();
        var store = scope.ServiceProvider.GetService<IPromptAttachmentStore>();
        if (store is null)
        {
            // Without a store there is nowhere to write the image; the paste is reported and
            // dropped.
            AttachmentError = "Pasted images are unavailable in this build.";
            return;
        }

        string path;
        try
        {
            path = await store.SavePngAsync(png, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not save a pasted image");
            AttachmentError = $"Couldn't save the pasted image: {ex.Message}";
            return;
        }

        // The dialog closed during the save; the file has no owner left to delete it, so it goes
        // now instead of being added.
        if (_isClosed)
        {
            store.TryDelete(path);
            return;
        }

        // Marked as owned, so it is deleted on removal or when the dialog closes without a
        // workspace.
        Attachments.Add(PromptAttachment.ForPath(path, true));
        AttachmentError = null;
    }

    /// <summary>Wait out every paste still writing its image.</summary>
    private async Task WaitForPendingPastesAsync()
    {
        while (true)
        {
            // New pastes can start while waiting, so the loop re-reads the set until no task is
            // still running, rather than awaiting one snapshot.
            var inFlight = _pendingPastes.Where(t => !t.IsCompleted).ToArray();
            if (inFlight.Length == 0)
            {
                return;
            }

            try
            {
                await Task.WhenAll(inFlight);
            }
            catch
            {
                // Each paste handles and surfaces its own failure.
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanPullBaseBranch))]
    private async Task PullBaseBranchAsync()
    {
        var branch = SelectedBranch;
        if (!CanPullBaseBranch || string.IsNullOrWhiteSpace(branch))
        {
            return;
        }

        // Taken before the pull, so the branch is recorded as pulled only when there was something
        // to bring in; a pull of an up-to-date branch does not mark it.
        var behindBefore = BaseBranchBehindCount;
        IsPullingBaseBranch = true;
        BaseBranchPullError = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            var state = await svc.FastForwardBranchAsync(_repositoryId, branch);
            if (behindBefore > 0)
            {
                _pulledBranches.Add(branch);
            }

            // The pull can finish after the user moved to another branch; its result is then not
            // shown against the new one.
            if (!_isClosed && string.Equals(SelectedBranch, branch, StringComparison.Ordinal))
            {
                BaseBranchUpstream = state.UpstreamRef;
                BaseBranchBehindCount = state.IsBehind ? state.Behind : 0;
            }
        }
        catch (Exception ex)
        {
            if (!_isClosed && string.Equals(SelectedBranch, branch, StringComparison.Ordinal))
            {
                BaseBranchPullError = DescribeBaseBranchPullFailure(ex, branch);
            }
        }
        finally
        {
            // Always cleared, even after closing, so the Create gate and the picker are never left
            // disabled.
            IsPullingBaseBranch = false;
        }
    }

    private bool CanCreateInitialCommit => !IsCreatingInitialCommit;

    [RelayCommand(CanExecute = nameof(CanCreateInitialCommit))]
    private async Task CreateInitialCommitAsync()
    {
        // Rechecked here because the command stays enabled in states where there is nothing to
        // commit, such as during a cloud launch.
        if (!HasNoCommitsYet || IsCreatingInitialCommit || IsCreatingCloud)
        {
            return;
        }

        IsCreatingInitialCommit = true;
        InitialCommitError = null;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            // A failed commit is not always a failed first commit: a concurrent git
            // process (an FS watcher refreshing) can race ours on the index lock. Re-read
            // the branches either way and only cry failure if one is still missing.
            Exception? failure = null;
            try
            {
                await svc.CreateInitialCommitAsync(_repositoryId);
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            if (_isClosed)
            {
                return;
            }

            // The branches are re-read even after a failed commit, since a lost index-lock race
            // can still leave the commit in place.
            IReadOnlyList<string> branches;
            try
            {
                branches = await svc.ListBranchesAsync(_repositoryId);
            }
            catch (Exception ex) when (failure is null)
            {
                // The commit succeeded but the re-read failed: report it rather than
                // leaving the "Creating…" button stuck until the dialog restarts.
                if (!_isClosed)
                {
                    BranchesUnavailableReason = ex.Message;
                }
                return;
            }
            catch (Exception) when (failure is not null)
            {
                branches = [];
            }

            if (_isClosed)
            {
                return;
            }

            // Success is judged by the branches that exist; a failed call with a branch present
            // counts as done.
            if (branches.Count == 0)
            {
                InitialCommitError = failure is null
                    ? "The first commit was made, but no branch appeared. Close this dialog and open it again."
                    : $"Couldn't make the first commit: {failure.Message}";
                return;
            }

            foreach (var b in branches)
            {
                AvailableBranches.Add(b);
            }

            // The default branch wins when it exists, else the first listed.
            SelectedBranch = _defaultBranch is not null && branches.Contains(_defaultBranch)
                ? _defaultBranch
                : branches[0];
        }
        finally
        {
            IsCreatingInitialCommit = false;
        }
    }

    // Explains the two failures that need a human: a credential that cannot be used,
    // and a base branch that cannot fast-forward because the user published work by
    // hand. A non-fast-forward is deliberately NOT fixed by pulling the checkout: that
    // would move whatever the user has active. Exposed internal so tests pin the wording.
    internal static string DescribeBaseBranchPullFailure(Exception ex, string branch)
    {
        if (ex is GitAuthException)
        {
            return $"Couldn't pull {branch}. Check Settings > Git > Authentication. {ex.Message}";
        }

        if (IsNonFastForward(ex))
        {
            return $"{branch} has diverged from its upstream. Create the workspace anyway, or choose Rebase or Merge under Settings > Git > Behavior and pull {branch} in the Git tab of the checkout that has it.";
        }

        return $"Couldn't pull {branch}: {ex.Message}";
    }

    // Detected from git's own output. Matching the message is fragile, but a signal
    // derived from exit codes is worse: --ff-only cannot advance a diverged branch by
    // construction, so every real instance of this failure looks identical at the
    // process level and only the sentence tells the two apart.
    private static bool IsNonFastForward(Exception ex) =>
        ex.Message.StartsWith("Fast-forward pull is not possible", StringComparison.Ordinal)
        || ex.Message.Contains("non-fast-forward", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("[rejected]", StringComparison.Ordinal);

    /// <summary>Show the whole line. <paramref name="restore"/> is the model the user
    /// had picked, handed back exactly — after an intervening smart recommendation it
    /// can differ from what is displayed, and putting the display back would let a
    /// later rebuild and launch resolve to a different model than was chosen.</summary>
    internal void ExpandMoreModels(AiModelOption? restore)
    {
        // Bring the current pick back verbatim, or the hinted model when there is none.
        SelectedModel = restore ?? AiHarness.ModelForId(_hints?.ClaudeModelFor(SelectedClaudeProfile?.Id) ?? string.Empty);
        ShowMoreModels = true;
    }

    private void RebuildVisibleModels()
    {
        var keep = SelectedModel;
        // Visible depends on ShowMoreModels and the kept pick, so a picked model hidden in the
        // collapsed view still shows.
        var rows = new List<AiModelOption>(AiModels.Visible(ShowMoreModels, keep));
        // Rows without an id are shown only while they are what is chosen.
        rows.RemoveAll(r => r.Id.Length == 0 && !r.Equals(keep));
        // The "more versions" row appears only while the line is collapsed.
        if (!ShowMoreModels)
        {
            rows.Add(AiModels.MoreVersions);
        }

        VisibleModels = rows;
        // Reassigned after the list changes so a selector bound to VisibleModels does not drop the
        // pick when its item leaves the list.
        if (keep is not null)
        {
            SelectedModel = keep;
        }
        RebuildModelRows();
    }

    private async Task<bool> EnsureBaseBranchFreshAsync()
    {
        // Nothing to do when auto-update is off, there is no base branch to pull, or an earlier
        // auto-pull already failed; the last case lets "Create anyway" go ahead without retrying.
        if (!AutoUpdateBaseBranch || HasNoBaseBranchPicker || BaseBranchAutoPullFailed)
        {
            return true;
        }

        // Waits for the check in flight so the behind count read next is settled rather than from
        // the branch picked before.
        await BaseBranchCheck;
        if (_isClosed || !IsBaseBranchBehind)
        {
            return true;
        }

        await PullBaseBranchAsync();
        if (BaseBranchPullError is null)
        {
            return true;
        }

        // Marks the failure so the button reads "Create anyway" and the pull button reappears; the
        // next Create skips the pull and proceeds.
        BaseBranchAutoPullFailed = true;
        return false;
    }

    /// <summary>
    /// A PR or folder launch needs no branch; a folder needs its scan to allow going on; a custom
    /// harness needs a command; a cloud run needs a prompt.
    /// </summary>
    public bool CanCreate => !IsLoading && !IsCreatingCloud && !IsPullingBaseBranch
                              && !IsSelectedHarnessCertainlyMissing
                              && (IsPrLaunch || IsFolderLaunch || SelectedBranch is not null)
                              && (!IsFolderLaunch || Folder!.CanProceed)
                              && (!IsCustom || !string.IsNullOrWhiteSpace(CustomCommand))
                              && (!EffectiveRunInCloud || !string.IsNullOrWhiteSpace(Prompt));

    [RelayCommand]
    private async Task CreateAsync()
    {
        if (!CanCreate)
        {
            return;
        }

        // A paste still writing its file would otherwise launch without it. Let it
        // settle first.
        if (_pendingPastes.Any(t => !t.IsCompleted))
        {
            await WaitForPendingPastesAsync();
            // The dialog can close while waiting; continuing would build a result no one receives.
            if (_isClosed)
            {
                return;
            }
        }

        // Returns false only when the auto-pull failed, leaving the dialog open so the error can
        // be read before creating anyway.
        if (!await EnsureBaseBranchFreshAsync())
        {
            return;
        }

        CloudSessionRef? cloudSession = null;
        if (EffectiveRunInCloud)
        {
            // Read once so a factory swapped during the await cannot differ from the one checked
            // for null.
            var factory = CloudSessionFactory;
            if (factory is null)
            {
                CloudError = "Cloud launch is unavailable. Create a local workspace instead.";
                return;
            }

            CloudError = null;
            IsCreatingCloud = true;
            try
            {
                // Cancelled through its own token, so closing the dialog stops a launch still in
                // flight without touching the other checks.
                cloudSession = await factory(Prompt.Trim(), SelectedClaudeProfile?.ConfigDirectory, _cloudCts.Token);
            }
            catch (OperationCanceledException)
            {
                // The launch outlived the dialog and was cancelled on purpose: leave
                // quietly — nobody is here to read a failure now.
                return;
            }
            catch (Exception ex)
            {
                CloudError = ex.Message;
                return;
            }
            finally
            {
                // Cleared on every exit, including cancel, so Create and attachments are not left
                // disabled.
                IsCreatingCloud = false;
            }

            // The cloud path never writes the screenshot to any local session, so
            // there is nothing showing these files: references only now.
            DeleteOwnedFiles();
        }

        var model = SelectedModel?.Id ?? string.Empty;
        var effort = SelectedEffort?.Id ?? string.Empty;
        var permission = SelectedPermissionMode?.Id ?? string.Empty;
        var codexLaunch = new CodexLaunchOptions(
            SelectedCodexModel?.Id ?? string.Empty,
            SelectedCodexEffort?.Id ?? string.Empty,
            SelectedCodexSandbox?.Id ?? string.Empty,
            SelectedCodexApproval?.Id ?? string.Empty,
            IsCodexPlanMode ? "plan" : string.Empty);
        var openCodeLaunch = new OpenCodeLaunchOptions(
            OpenCodeModelId,
            SelectedOpenCodeAgent?.Id ?? string.Empty);
        var startupCommand = AiHarness.ComposeStartupCommand(
            SelectedHarness.Kind, CustomCommand,
            HarnessLaunchOptions.From(model, effort, IsUltracode, permission, _ultracodeSettingsPath,
                codexLaunch, openCodeLaunch));
        var composedPrompt = PromptAttachmentFormatter.Append(
            Prompt?.Trim(),
            Attachments.Select(a => a.FullPath).ToList());
        // Setting Result before closing is what tells NotifyClosing to keep the pasted images for
        // the new session.
        Result = new CreateWorkspaceDialogResult(
            SelectedHarness.Kind,
            CustomCommand?.Trim() ?? string.Empty,
            startupCommand,
            composedPrompt.Length == 0 ? null : composedPrompt,
            HasNoBaseBranchPicker ? null : SelectedBranch,
            model, effort, permission, cloudSession, RunInCloud, SelectedClaudeProfile?.IsDefault == false ? SelectedClaudeProfile.Id : null, SelectedClaudeProfile?.ConfigDirectory,
            HasNoBaseBranchPicker ? false : SelectedBranch is not null && _pulledBranches.Contains(SelectedBranch),
            codexLaunch,
            openCodeLaunch,
            IsUltracode,
            // Only read for folder launches, where the control is on screen and was
            // enumerated from the same path being launched — never the cached scan of
            // somewhere else.
            IsFolderLaunch ? Folder!.BuildChoices() : null);
        // Closing happens after Result is set; reversed, NotifyClosing would see no result and
        // delete the pasted images.
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancel runs the close path first so checks stop and owned pastes are deleted before the
        // window goes.
        NotifyClosing();
        RequestClose?.Invoke(false);
    }

    private void ApplyClaudeProfiles(WorkspaceDefaults defaults)
    {
        // An empty or missing profile list falls back to the default profile, so profiles[0] below
        // always exists.
        IReadOnlyList<ClaudeProfile> profiles = defaults.ClaudeProfiles is { Count: > 0 }
            ? defaults.ClaudeProfiles
            : [ClaudeProfile.CreateDefault()];
        ClaudeProfiles = profiles;
        // Show the picker only once the user has declared a second profile — default alone
        // is the chip-less state (it is the value used when nothing is selected).
        ShowClaudeProfilePicker = profiles.Any(p => !p.IsDefault);
        // With no remembered profile the default id is tried, then the first profile.
        SelectedClaudeProfile = profiles.FirstOrDefault(p =>
                                    p.Id == (defaults.ClaudeProfileId ?? ClaudeProfile.DefaultId))
                                ?? profiles[0];
    }

    public static CreateWorkspaceDialogViewModel ForFolder(IServiceScopeFactory scopeFactory, FolderSessionLaunchTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // An empty repository id; a folder launch has no base branch picker, so branch checks
        // never use it.
        var vm = new CreateWorkspaceDialogViewModel(Guid.Empty, scopeFactory)
        {
            FolderLaunch = target,
            Folder = new FolderScanViewModel(target, scopeFactory),
            RepositoryName = target.DisplayName,
        };
        vm.Folder.PropertyChanged += vm.OnFolderScanPropertyChanged;
        return vm;
    }

    public FolderSessionLaunchTarget? FolderLaunch { get; private init; }
    public bool IsFolderLaunch => FolderLaunch is not null;
    public FolderScanViewModel? Folder { get; private init; }
    private bool HasNoBaseBranchPicker => IsPrLaunch || IsFolderLaunch;

    internal void StartFolderScan()
    {
        if (_isClosed)
        {
            return;
        }

        Folder?.StartScan(_checkCts.Token);
    }

    private void OnFolderScanPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so CanCreate is re-read then too.
        if (e.PropertyName is null or nameof(FolderScanViewModel.CanProceed))
        {
            OnPropertyChanged(nameof(CanCreate));
        }
    }

    public bool ShowBranchChip => !HasNoBaseBranchPicker && !HasNoCommitsYet;

    public string WindowTitle => IsFolderLaunch ? "New folder session" : "Create workspace";
    public string BaseBranchTooltip => $"Base branch: {SelectedBranch}";
    public string PullBaseBranchLabel => $"Pull {SelectedBranch}";
    public bool IsSelectedHarnessMissing => _installed.IsMissing(SelectedHarness?.Kind);
    public bool IsSelectedHarnessCertainlyMissing => _installed.IsCertainlyMissing(SelectedHarness?.Kind);
    public IReadOnlyCollection<string> MissingHarnessKinds { get; private set; } = [];

    public string? HarnessMissingMessage =>
        IsSelectedHarnessMissing
            ? AgentInstallHints.MissingMessageFor(SelectedHarness?.Kind, _installed.StateOf(SelectedHarness?.Kind))
            : null;

    public IReadOnlyList<AgentInstallCommand> HarnessInstallCommands =>
        IsSelectedHarnessMissing
            ? AgentInstallHints.CommandsFor(SelectedHarness?.Kind, OperatingSystem.IsWindows())
            : [];

    public string? HarnessInstallDocsUrl => AgentInstallHints.DocsUrlFor(SelectedHarness?.Kind);

    private void RefreshInstallState()
    {
        // Computed across all harnesses, not only the enabled ones.
        MissingHarnessKinds = AiHarness.All.Select(o => o.Kind).Where(_installed.IsMissing).ToArray();
        OnPropertyChanged(nameof(MissingHarnessKinds));
        OnPropertyChanged(nameof(IsSelectedHarnessMissing));
        OnPropertyChanged(nameof(IsSelectedHarnessCertainlyMissing));
        OnPropertyChanged(nameof(HarnessMissingMessage));
        OnPropertyChanged(nameof(HarnessInstallCommands));
        OnPropertyChanged(nameof(HarnessInstallDocsUrl));
        OnPropertyChanged(nameof(CanCreate));
    }
    private InstalledHarnesses _installed = InstalledHarnesses.Unknown;

    private bool CanCheckHarnessInstalled => !IsCheckingHarnessInstall;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckHarnessInstalledCommand))]
    private bool isCheckingHarnessInstall;

    [RelayCommand(CanExecute = nameof(CanCheckHarnessInstalled))]
    private async Task CheckHarnessInstalledAsync()
    {
        IsCheckingHarnessInstall = true;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var presence = scope.ServiceProvider.GetService<AgentCliPresence>();
            if (presence is null)
            {
                return;
            }

            var installed = await presence.RecheckAsync();
            // Results that arrive after close are discarded.
            if (_isClosed)
            {
                return;
            }
            _installed = installed;
            RefreshInstallState();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not check whether the agent CLIs are installed");
        }
        finally
        {
            IsCheckingHarnessInstall = false;
        }
    }

    [RelayCommand]
    private async Task OpenHarnessInstallDocsAsync()
    {
        var url = HarnessInstallDocsUrl;
        if (url is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var opener = scope.ServiceProvider.GetService<IFilesystemOpener>();
            if (opener is not null)
            {
                await opener.OpenUrlAsync(url);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not open the install page {Url}", url);
        }
    }

    partial void OnSelectedHarnessChanged(AiHarnessOption value)
    {
        EnsureCatalogueLoaded();
        RefreshWorkIn();
        RefreshInstallState();
    }

    partial void OnSelectedCodexModelChanged(AiModelOption value)
    {
        RebuildCodexRows();
        // Rows rebuild during defaults, but effort is left as remembered then.
        if (_applyingDefaults)
        {
            return;
        }

        // An explicit effort pick wins over the advice for good; a carried-over
        // setting the chosen model never offered snaps to some level it did.
        if (_codexEffortAuto && _hints is not null)
        {
            SelectedCodexEffort = AiHarness.CodexEffortForId(
                _hints.CodexEffortFor(value?.Id, _codexSurface));
            return;
        }

        // Otherwise a carried-over effort the new model does not support is replaced by the
        // default for that model; a supported one is kept.
        if (!CodexModels.Supports(_codexSurface, value?.Id, SelectedCodexEffort?.Id))
        {
            SelectedCodexEffort = AiHarness.CodexEffortForId(
                Zensavex.App.Services.HarnessDefaults.CodexEffort(value?.Id, null, _codexSurface));
        }
    }

    partial void OnSelectedCodexEffortChanged(AiEffortOption value)
    {
        RebuildCodexRows();
    }

    partial void OnSelectedCodexSandboxChanged(AiCodexSandboxOption value)
    {
        RebuildCodexRows();
    }

    partial void OnSelectedCodexApprovalChanged(AiCodexApprovalOption value)
    {
        RebuildCodexRows();
    }

    partial void OnSelectedOpenCodeModelChanged(AiModelOption value)
    {
        RebuildOpenCodeRows();
    }

    partial void OnIsOpenCodeModelCustomChanged(bool value)
    {
        RebuildOpenCodeRows();
    }

    partial void OnSelectedOpenCodeAgentChanged(AiOpenCodeAgentOption value)
    {
        RebuildOpenCodeRows();
    }

    partial void OnSelectedModelChanged(AiModelOption value)
    {
        RebuildModelRows();
        // The hinted effort only stands until you make a pick of your own; the flag
        // is cleared in the row handler, so a manual pick is left alone.
        if (_applyingDefaults || !_claudeEffortAuto || _hints is null
            || value is null || value.IsHeader || value.IsAction)
        {
            return;
        }

        SelectedEffort = AiHarness.EffortForId(
            _hints.ClaudeEffortFor(value.Id, SelectedClaudeProfile?.Id));
    }

    partial void OnShowMoreModelsChanged(bool value)
    {
        RebuildVisibleModels();
    }

    partial void OnSelectedClaudeProfileChanged(ClaudeProfile? value)
    {
        RebuildProfileRows();
        // Suppressed while defaults are being applied, which fires this for the
        // remembered profile exactly as the user chose it.
        if (_applyingDefaults || _hints is null)
        {
            return;
        }

        // Both follow the hint only until the user picks; the model is set first so the effort
        // hint uses the new model.
        if (_claudeModelAuto)
        {
            SelectedModel = AiHarness.ModelForId(_hints.ClaudeModelFor(value?.Id));
            RebuildVisibleModels();
        }

        if (_claudeEffortAuto)
        {
            SelectedEffort = AiHarness.EffortForId(
                _hints.ClaudeEffortFor(SelectedModel?.Id, value?.Id));
        }
    }

    partial void OnSelectedEffortChanged(AiEffortOption value)
    {
        RebuildEffortRows();
    }

    partial void OnSelectedPermissionModeChanged(AiPermissionModeOption value)
    {
        RebuildPermissionRows();
    }

    partial void OnSelectedBranchChanged(string? value)
    {
        RebuildBranchRows();
        OnPropertyChanged(nameof(BaseBranchTooltip));
        OnPropertyChanged(nameof(PullBaseBranchLabel));
        // Defaults start their own check afterwards; a cleared branch or a launch with no base
        // branch needs none.
        if (_applyingDefaults || _isClosed || HasNoBaseBranchPicker || value is null)
        {
            return;
        }

        StartBaseBranchCheck(false);
    }
    partial void OnIsCloudAvailableChanged(bool value)
    {
        RefreshWorkIn();
    }

    partial void OnRunInCloudChanged(bool value)
    {
        // Leaving the cloud hides the cloud error, which no longer applies.
        if (!value)
        {
            CloudError = null;
        }

        RefreshWorkIn();
    }

    partial void OnCloudUnavailableReasonChanged(string? value)
    {
        RefreshWorkIn();
    }
}
