/*
 * Holds the state of the create-workspace dialog: the chosen harness, the model, effort and
 * permission picks for Claude, Codex, OpenCode and Antigravity, and the chip-menu row lists the
 * view binds to. The constructor fixes the project choices and wires collection-change
 * notifications. LoadAsync then fetches a WorkspaceDefaults snapshot through the scope factory and
 * passes it to ApplyDefaults. ApplyDefaults seeds every field under the _applyingDefaults flag,
 * then starts the base-branch check and the catalogue load. Each Rebuild*Rows method turns the
 * current options and selections into fresh ChipMenuRow lists, so the menus only show a new
 * selection once the matching rebuild has run again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// State for the "create a workspace" dialog and the per-repository branch defaults behind it.
/// </summary>
public partial class CreateWorkspaceDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Starts as the full harness list; ApplyDefaultsCore replaces it with the enabled harnesses,
    /// with any custom harness name applied, and SelectedHarness is then resolved against this
    /// list.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<AiHarnessOption> harnesses = AiHarness.All;

    public ObservableCollection<string> AvailableBranches { get; } = new();

    /// <summary>
    /// Copied from each defaults snapshot, so it holds whatever the last applied snapshot carried.
    /// </summary>
    private string _ultracodeSettingsPath = string.Empty;

    /// <summary>
    /// Many derived flags hang off the harness choice, so changing it raises notifications for all
    /// of them, including CanCreate and the cloud properties, and bound controls re-read them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom))]
    [NotifyPropertyChangedFor(nameof(IsClaude))]
    [NotifyPropertyChangedFor(nameof(IsCodex))]
    [NotifyPropertyChangedFor(nameof(IsOpenCode))]
    [NotifyPropertyChangedFor(nameof(IsAntigravity))]
    [NotifyPropertyChangedFor(nameof(ShowAntigravityEffortChip))]
    [NotifyPropertyChangedFor(nameof(ShowProfileChip))]
    [NotifyPropertyChangedFor(nameof(ShowOpenCodeCustomModelBox))]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    [NotifyPropertyChangedFor(nameof(EffectiveRunInCloud))]
    [NotifyPropertyChangedFor(nameof(ShowCloudAttachmentNotice))]
    [NotifyPropertyChangedFor(nameof(PromptWatermark))]
    private AiHarnessOption selectedHarness = AiHarness.All[0];

    /// <summary>
    /// Holds the default model row until a defaults snapshot resolves the remembered Codex model.
    /// </summary>
    [ObservableProperty]
    private AiModelOption selectedCodexModel = AiHarness.DefaultModelRow;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CodexEffortBars))]
    private AiEffortOption selectedCodexEffort = AiHarness.CodexEfforts[0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CodexSandboxTone))]
    private AiCodexSandboxOption selectedCodexSandbox = AiHarness.CodexSandboxModes[0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCodexSandboxEnabled))]
    [NotifyPropertyChangedFor(nameof(CodexApprovalTone))]
    private AiCodexApprovalOption selectedCodexApproval = AiHarness.CodexApprovalPolicies[0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenCodeModelChipLabel))]
    private AiModelOption selectedOpenCodeModel = OpenCodeModels.AutoRow;

    [ObservableProperty]
    private string openCodeCustomModel = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenCodeAgentTone))]
    private AiOpenCodeAgentOption selectedOpenCodeAgent = AiHarness.OpenCodeAgents[0];

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> modelRows = Array.Empty<ChipMenuRow>();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> effortRows = Array.Empty<ChipMenuRow>();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> permissionRows = Array.Empty<ChipMenuRow>();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> profileRows = Array.Empty<ChipMenuRow>();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> branchRows = Array.Empty<ChipMenuRow>();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> codexModelRows = Array.Empty<ChipMenuRow>();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> codexEffortRows = Array.Empty<ChipMenuRow>();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> codexSandboxRows = Array.Empty<ChipMenuRow>();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> codexApprovalRows = Array.Empty<ChipMenuRow>();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> openCodeModelRows = Array.Empty<ChipMenuRow>();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> openCodeAgentRows = Array.Empty<ChipMenuRow>();

    /// <summary>
    /// Starts as a completed task, so awaiting it before any catalogue load returns at once.
    /// </summary>
    internal Task CatalogueLoad { get; private set; } = Task.CompletedTask;

    [ObservableProperty]
    private AiModelOption selectedModel = AiModels.Headline[0];

    /// <summary>
    /// Starts as the headline models visible with more-models off, followed by the more-versions
    /// action entry; RebuildVisibleModels replaces it later.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<AiModelOption> visibleModels =
        AiModels.Visible(false, AiModels.Headline[0]).Append(AiModels.MoreVersions).ToList();

    /// <summary>
    /// Starts with one default profile, so ProfileRows can show a row before any defaults are
    /// applied.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ClaudeProfile> claudeProfiles = [ClaudeProfile.CreateDefault(null)];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffortBars))]
    private AiEffortOption selectedEffort = AiHarness.Efforts[0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PermissionTone))]
    private AiPermissionModeOption selectedPermissionMode = AiHarness.PermissionModes[0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string customCommand = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string prompt = string.Empty;

    internal Task BaseBranchCheck { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Keyed by repository id and branch name together; as a set, the same pair is stored only
    /// once.
    /// </summary>
    private readonly HashSet<(Guid, string)> _pulledBranches = new();
    private readonly CancellationTokenSource _checkCts = new();
    private readonly CancellationTokenSource _cloudCts = new();

    public ObservableCollection<PromptAttachment> Attachments { get; } = new();

    private readonly List<Task> _pendingPastes = new();

    /// <summary>
    /// Unknown until a snapshot says otherwise; ApplyDefaultsCore also falls back to Unknown when
    /// the snapshot carries no install data.
    /// </summary>
    private InstalledHarnesses _installed = InstalledHarnesses.Unknown;

    public IReadOnlyCollection<string> MissingHarnessKinds { get; private set; } = Array.Empty<string>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAntigravityEffortChip))]
    private AiModelOption selectedAntigravityModel = AntigravityModels.AutoRow;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AntigravityEffortBars))]
    [NotifyPropertyChangedFor(nameof(ShowAntigravityEffortChip))]
    private AiEffortOption selectedAntigravityEffort = AiHarness.AntigravityEfforts[0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AntigravityModeTone))]
    private AiPermissionModeOption selectedAntigravityMode = AiHarness.AntigravityModes[0];

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> antigravityModelRows = Array.Empty<ChipMenuRow>();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> antigravityEffortRows = Array.Empty<ChipMenuRow>();

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> antigravityModeRows = Array.Empty<ChipMenuRow>();

    public IReadOnlyList<OnboardingStarterChip> Starters { get; private set; } = Array.Empty<OnboardingStarterChip>();

    /// <summary>
    /// Branch defaults kept per repository id, next to the remote-refresh tasks keyed the same way.
    /// </summary>
    private readonly Dictionary<Guid, RepositoryBranchDefaults> _branchSections = new();
    private readonly Dictionary<Guid, Task> _remoteRefreshes = new();

    internal Task ProjectSwitch { get; private set; } = Task.CompletedTask;

    [ObservableProperty]
    private IReadOnlyList<ChipMenuRow> projectRows = Array.Empty<ChipMenuRow>();

    /// <summary>
    /// Throws ArgumentNullException for a null initial project. When the initial project is the
    /// no-project choice, the list holds that entry alone; otherwise the no-project entry comes
    /// first and the initial project second.
    /// </summary>
    public CreateWorkspaceDialogViewModel(ProjectChoice initialProject, IServiceScopeFactory scopeFactory)
    {
        ArgumentNullException.ThrowIfNull(initialProject);
        _initialProject = initialProject;
        _selectedProject = initialProject;
        if (initialProject.IsNoProject)
        {
            _projects = [ProjectChoice.NoProject];
        }
        else
        {
            _projects = [ProjectChoice.NoProject, initialProject];
        }
        _scopeFactory = scopeFactory;
        // HasAttachments and ShowCloudAttachmentNotice are derived from Attachments, so each
        // change to the collection re-announces them.
        Attachments.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasAttachments));
            OnPropertyChanged(nameof(ShowCloudAttachmentNotice));
        };
        // HasNoCommitsYet and ShowBranchChip depend on the branch list, so every add, remove or
        // clear re-announces them.
        AvailableBranches.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasNoCommitsYet));
            OnPropertyChanged(nameof(ShowBranchChip));
        };
        // Built here so ProjectRows matches the initial project list before any load runs.
        RebuildProjectRows();
    }

    /// <summary>
    /// Dispatches <see cref="WorkspaceDefaultsLoader.LoadAsync"/> for the current repository
    /// choice (or <see cref="WorkspaceDefaultsLoader.LoadWithoutRepositoryAsync"/> with none),
    /// and loads the available projects when the dialog has a Project chip at all.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The finally block clears IsLoading even when a load throws or is cancelled.
        IsLoading = true;
        try
        {
            // A selected repository id chooses the repository-specific loader; with no id, the
            // loader without a repository is used.
            var defaults = SelectedRepositoryId is { } repositoryId
                ? await WorkspaceDefaultsLoader.LoadAsync(repositoryId, _scopeFactory, cancellationToken)
                : await WorkspaceDefaultsLoader.LoadWithoutRepositoryAsync(_scopeFactory, cancellationToken);
            ApplyDefaults(defaults);
            // Projects are fetched only when the Project chip is shown, and only after the
            // defaults have been applied.
            if (ShowProjectChip)
            {
                SetProjects(await WorkspaceDefaultsLoader.LoadProjectsAsync(_scopeFactory, cancellationToken));
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Seeds the form fields from a defaults snapshot.
    /// </summary>
    public void ApplyDefaults(WorkspaceDefaults defaults)
    {
        // The finally block clears the flag even if ApplyDefaultsCore throws. The branch check and
        // catalogue load run only after the flag is cleared, and an exception skips both.
        _applyingDefaults = true;
        try
        {
            ApplyDefaultsCore(defaults);
        }
        finally
        {
            _applyingDefaults = false;
        }
        StartBaseBranchCheck(refreshFromRemote: true);
        EnsureCatalogueLoaded();
    }

    /// <summary>
    /// The body of <see cref="ApplyDefaults"/>, run while <see cref="_applyingDefaults"/> is held.
    /// </summary>
    private void ApplyDefaultsCore(WorkspaceDefaults defaults)
    {
        // Cleared and refilled item by item, so CollectionChanged fires once per change and the
        // branch notifications repeat.
        AvailableBranches.Clear();
        foreach (var branch in defaults.Branches)
        {
            AvailableBranches.Add(branch);
        }
        // Set after the list is refilled, so the chosen branch can be found among the new
        // branches.
        SelectedBranch = defaults.SelectedBranch;
        CustomCommand = defaults.CustomCommand;
        // RefreshInstallState reads _installed, so it runs right after the field changes.
        _installed = defaults.Installed ?? InstalledHarnesses.Unknown;
        RefreshInstallState();

        // A null Enabled in the snapshot means every harness passes the filter.
        Harnesses = AiHarness.WithCustomName(
            (defaults.Enabled ?? EnabledHarnesses.All).Filter(AiHarness.All), defaults.CustomHarnessName);
        // Resolve by the remembered kind so a custom wrapper comes back still selected. Fall
        // back to the first visible harness when nothing was remembered or what was
        // remembered is no longer enabled.
        var rememberedKind = AiHarness.ForKind(defaults.HarnessKind).Kind;
        // Ordinal match on kind. For example, a remembered kind whose harness is no longer enabled
        // matches nothing and falls through to Harnesses[0].
        SelectedHarness = Harnesses.FirstOrDefault(h => string.Equals(h.Kind, rememberedKind, StringComparison.Ordinal))
            ?? Harnesses[0];

        // With no hints in the snapshot, all four auto flags become false.
        _hints = defaults.Hints;
        _claudeModelAuto = _hints?.ClaudeModelAuto ?? false;
        _claudeEffortAuto = _hints?.ClaudeEffortAuto ?? false;
        _codexModelAuto = _hints?.CodexModelAuto ?? false;
        _codexEffortAuto = _hints?.CodexEffortAuto ?? false;

        SelectedModel = AiHarness.ModelForId(defaults.Model);
        AutoUpdateBaseBranch = defaults.AutoUpdateBaseBranch;
        // Set before RebuildVisibleModels so the rebuilt list uses the reveal state of the newly
        // selected model.
        ShowMoreModels = SelectedModel.IsRevealed;
        RebuildVisibleModels();
        SelectedEffort = AiHarness.EffortForId(defaults.Effort);
        IsUltracode = defaults.Ultracode;
        SelectedPermissionMode = AiHarness.PermissionModeForId(defaults.PermissionMode);
        _ultracodeSettingsPath = defaults.UltracodeSettingsPath;
        _defaultBranch = defaults.DefaultBranch;
        BranchesUnavailableReason = defaults.BranchesUnavailableReason;
        InitialCommitError = null;
        _defaultsApplied = true;
        // _defaultBranch and _defaultsApplied are plain fields, so announce what depends on them.
        OnPropertyChanged(nameof(HasNoCommitsYet));
        OnPropertyChanged(nameof(ShowBranchChip));
        IsCloudAvailable = defaults.CloudAvailable;
        CloudUnavailableReason = defaults.CloudUnavailableReason;
        RunInCloud = defaults.RunInCloud;
        ApplyClaudeProfiles(defaults);
        _codexSurface = defaults.CodexSurface;
        // The requested flags record whether the snapshot already carried the Codex surface or the
        // OpenCode catalogue.
        _codexSurfaceRequested = defaults.CodexSurface is not null;
        _openCodeCatalog = defaults.OpenCodeCatalog;
        _openCodeCatalogRequested = defaults.OpenCodeCatalog is not null;
        var codexLaunch = defaults.CodexLaunch ?? CodexLaunchOptions.None;
        // Resolved against rows built from the loaded surface with no current selection, so only
        // the surface decides which row the remembered id matches.
        SelectedCodexModel = AiHarness.ModelRowForId(CodexModels.Rows(_codexSurface, null), codexLaunch.Model);
        SelectedCodexEffort = AiHarness.CodexEffortForId(codexLaunch.Effort);
        SelectedCodexSandbox = AiHarness.CodexSandboxForId(codexLaunch.Sandbox);
        SelectedCodexApproval = AiHarness.CodexApprovalForId(codexLaunch.Approval);
        // Plan mode is on only for an exact, case-sensitive "plan"; a null or "Plan" mode gives
        // false.
        IsCodexPlanMode = string.Equals(codexLaunch.Mode, "plan", StringComparison.Ordinal);
        var openCodeLaunch = defaults.OpenCodeLaunch ?? OpenCodeLaunchOptions.None;
        SelectedOpenCodeModel = AiHarness.ModelRowForId(OpenCodeModels.Rows(_openCodeCatalog, null), openCodeLaunch.Model);
        // Both sides of the custom-model switch come back clean.
        IsOpenCodeModelCustom = false;
        OpenCodeCustomModel = string.Empty;
        SelectedOpenCodeAgent = AiHarness.OpenCodeAgentForId(openCodeLaunch.Agent);
        ApplyAntigravityDefaults(defaults);
        // Runs last so every row list reflects all the selections set above.
        RebuildAllRows();
    }

    /// <summary>
    /// Rebuilds the rows of every chip axis; each method only reads the current selections and
    /// options.
    /// </summary>
    private void RebuildAllRows()
    {
        RebuildModelRows();
        RebuildEffortRows();
        RebuildPermissionRows();
        RebuildProfileRows();
        RebuildBranchRows();
        RebuildCodexRows();
        RebuildOpenCodeRows();
        RebuildAntigravityRows();
    }

    /// <summary>
    /// Mirrors VisibleModels one to one and keeps header and action flags, so the menu groups match
    /// the model list.
    /// </summary>
    private void RebuildModelRows() =>
        ModelRows = VisibleModels.Select(o => new ChipMenuRow(
            ChipAxis.Model, o.Id, o.DisplayName, o.Detail,
            // Header and action rows are never the selected model.
            IsSelected: !o.IsHeader && !o.IsAction && o.Equals(SelectedModel),
            IsHeader: o.IsHeader,
            IsAction: o.IsAction)).ToList();

    /// <summary>
    /// A null SelectedEffort matches no id, so the empty-id row is left out and no row is marked
    /// selected.
    /// </summary>
    private void RebuildEffortRows() =>
        // The empty-id row is listed only while it is the selection.
        EffortRows = AiHarness.Efforts.Where(e => e.Id.Length > 0 || string.Equals(e.Id, SelectedEffort?.Id, StringComparison.Ordinal))
            .Select(e => new ChipMenuRow(
                ChipAxis.Effort, e.Id, e.DisplayName, e.Description,
                IsSelected: string.Equals(e.Id, SelectedEffort?.Id, StringComparison.Ordinal))).ToList();

    /// <summary>
    /// Lists every permission mode and carries its Tone through to the row.
    /// </summary>
    private void RebuildPermissionRows() =>
        PermissionRows = AiHarness.PermissionModes.Select(p => new ChipMenuRow(
            ChipAxis.PermissionMode, p.Id, p.DisplayName, p.Description,
            IsSelected: string.Equals(p.Id, SelectedPermissionMode?.Id, StringComparison.Ordinal),
            Tone: p.Tone)).ToList();

    /// <summary>
    /// Selection is compared by profile Id; a null selected profile leaves every row unselected.
    /// </summary>
    private void RebuildProfileRows() =>
        ProfileRows = ClaudeProfiles.Select(p => new ChipMenuRow(
            ChipAxis.ClaudeProfile, p.Id.ToString(), p.Name,
            // The built-in profile describes itself; a custom one shows its account.
            p.IsDefault ? "Same Claude as in your terminal (~/.claude)" : p.AccountText ?? string.Empty,
            IsSelected: p.Id == SelectedClaudeProfile?.Id)).ToList();

    /// <summary>
    /// Name comparisons are ordinal, so "Main" is neither labelled as the default branch nor
    /// selected when _defaultBranch or SelectedBranch is "main".
    /// </summary>
    private void RebuildBranchRows() =>
        BranchRows = AvailableBranches.Select(b => new ChipMenuRow(
            ChipAxis.Branch, b, b,
            string.Equals(b, _defaultBranch, StringComparison.Ordinal) ? "Default branch" : string.Empty,
            IsSelected: string.Equals(b, SelectedBranch, StringComparison.Ordinal))).ToList();

    private void RebuildCodexRows()
    {
        // Passes the current selection to Rows, then applies the same rule as effort rows: the
        // empty-id model shows only while it is selected.
        CodexModelRows = CodexModels.Rows(_codexSurface, SelectedCodexModel).Where(o => o.Id.Length > 0 || o.Equals(SelectedCodexModel))
            .Select(o => new ChipMenuRow(ChipAxis.CodexModel, o.Id, o.DisplayName, o.Detail, IsSelected: o.Equals(SelectedCodexModel))).ToList();
        // Effort options depend on the selected Codex model id, so changing the model needs this
        // list rebuilt.
        CodexEffortRows = CodexModels.EffortRowsFor(_codexSurface, SelectedCodexModel?.Id, SelectedCodexEffort).Where(e => e.Id.Length > 0 || string.Equals(e.Id, SelectedCodexEffort?.Id, StringComparison.Ordinal))
            .Select(e => new ChipMenuRow(ChipAxis.CodexEffort, e.Id, e.DisplayName, e.Description, IsSelected: string.Equals(e.Id, SelectedCodexEffort?.Id, StringComparison.Ordinal))).ToList();
        // Sandbox and approval rows come from the loaded Codex surface and carry each option's
        // Tone.
        CodexSandboxRows = CodexModels.SandboxRows(_codexSurface, SelectedCodexSandbox).Select(s => new ChipMenuRow(
            ChipAxis.CodexSandbox, s.Id, s.DisplayName, s.Description,
            IsSelected: string.Equals(s.Id, SelectedCodexSandbox?.Id, StringComparison.Ordinal), Tone: s.Tone)).ToList();
        CodexApprovalRows = CodexModels.ApprovalRows(_codexSurface, SelectedCodexApproval).Select(a => new ChipMenuRow(
            ChipAxis.CodexApproval, a.Id, a.DisplayName, a.Description,
            IsSelected: string.Equals(a.Id, SelectedCodexApproval?.Id, StringComparison.Ordinal), Tone: a.Tone)).ToList();
        // Runs after all four Codex lists are rebuilt, so the permission refresh sees the current
        // rows.
        RefreshCodexPermissions();
    }

    private void RebuildOpenCodeRows()
    {
        // While the custom model is active, no selection is passed to Rows and no catalogue row is
        // marked selected.
        var rows = OpenCodeModels.Rows(_openCodeCatalog, IsOpenCodeModelCustom ? null : SelectedOpenCodeModel).Select(o => new ChipMenuRow(
            ChipAxis.OpenCodeModel, o.Id, o.DisplayName, o.Detail,
            // The box, not a chip row, carries the pick while the custom model is selected.
            IsSelected: !IsOpenCodeModelCustom && o.Equals(SelectedOpenCodeModel))).ToList();
        // The custom-model action row is always appended last and is selected exactly when the
        // custom model is active.
        rows.Add(new ChipMenuRow(ChipAxis.OpenCodeModel, OpenCodeCustomModelRowId,
            "Custom model…", string.Empty, IsSelected: IsOpenCodeModelCustom, IsAction: true));
        OpenCodeModelRows = rows;
        // Agent rows are rebuilt from the current agent selection and carry each agent's Tone.
        OpenCodeAgentRows = OpenCodeModels.AgentRows(SelectedOpenCodeAgent).Select(a => new ChipMenuRow(
            ChipAxis.OpenCodeAgent, a.Id, a.DisplayName, a.Description,
            IsSelected: string.Equals(a.Id, SelectedOpenCodeAgent?.Id, StringComparison.Ordinal), Tone: a.Tone)).ToList();
    }
}
