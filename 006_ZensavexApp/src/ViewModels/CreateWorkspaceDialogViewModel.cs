/*
 * View model for a dialog that gathers what is needed to start an AI agent session: repository and
 * base branch, harness with its model, effort and permission choices, a prompt, file attachments
 * and an optional cloud run. Most state lives in source-generated observable fields whose
 * NotifyPropertyChangedFor attributes re-raise the computed properties built on them, such as
 * CanCreate, labels and visibility flags. Attachments come from a file picker or from pasted PNG
 * images saved through an IPromptAttachmentStore. Pasted images are marked as owned, so their
 * files are deleted when removed, and their in-flight tasks are tracked so they can be awaited.
 * Services are resolved from a fresh scope for each operation rather than held.
 */
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using OpenCodeModels = Zensavex.App.Services.OpenCodeModels;
using Serilog;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The "Create workspace" dialog: pick an AI harness and its settings, then a base branch.
/// </summary>
public partial class CreateWorkspaceDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Backing field for RepositoryName, whose setter is written by hand so one change can raise
    /// several dependent notifications and rebuild the project rows.
    /// </summary>
    string? _repositoryName;

    /// <summary>
    /// Each use creates its own scope inside a using block, so resolved services live only for that
    /// one operation.
    /// </summary>
    readonly IServiceScopeFactory _scopeFactory;

    [ObservableProperty]
    bool isCodexPlanMode;

    public string? RepositoryName
    {
        get => _repositoryName;
        set
        {
            // Ordinal comparison, so a case-only change still counts as a change. Setting the same
            // value, including null over null, returns before any notification or row rebuild.
            if (string.Equals(_repositoryName, value, StringComparison.Ordinal))
            {
                return;
            }

            _repositoryName = value;
            // The property's own change is raised first, then its dependants, then the chip; the
            // project rows are rebuilt last, once the new name is already stored.
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasRepositoryName));
            OnPropertyChanged(nameof(ShowStaticProjectLabel));
            RaiseProjectChipChanged();
            RebuildProjectRows();
        }
    }

    /// <summary>
    /// An empty name counts the same as null here.
    /// </summary>
    public bool HasRepositoryName => !string.IsNullOrEmpty(RepositoryName);

    public string? PrBranchLabel { get; set; }

    /// <summary>
    /// A PR launch is decided only by PrBranchLabel being non-null, so an empty label still counts
    /// as a PR launch.
    /// </summary>
    public bool IsPrLaunch => PrBranchLabel is not null;

    public IReadOnlyList<AiEffortOption> Efforts => AiHarness.Efforts;

    public IReadOnlyList<AiPermissionModeOption> PermissionModes => AiHarness.PermissionModes;

    public CreateWorkspaceDialogResult? Result { get; private set; }

    public Action<bool>? RequestClose { get; set; }

    /// <summary>
    /// True only once defaults have been applied and all loading has finished with an empty branch
    /// list and no failure reason. A null BranchesUnavailableReason is what tells an empty
    /// repository apart from a branch lookup that failed.
    /// </summary>
    public bool HasNoCommitsYet =>
        _defaultsApplied
        && !HasNoBaseBranchPicker
        && !IsLoading
        && !IsLoadingBranches
        && AvailableBranches.Count == 0
        && BranchesUnavailableReason is null;

    public string InitialCommitButtonLabel => IsCreatingInitialCommit ? "Making first commit…" : "Make first commit";

    public bool IsBaseBranchBehind => BaseBranchBehindCount > 0;

    public string BaseBranchBehindText
    {
        get
        {
            if (IsPullingBaseBranch)
            {
                return "Pulling " + SelectedBranch + "…";
            }

            // For example, a count of 1 on upstream origin/main gives "1 new commit on
            // origin/main", while a count of 3 gives "3 new commits on origin/main".
            var commits = $"{BaseBranchBehindCount} new commit{(BaseBranchBehindCount == 1 ? "" : "s")} on {BaseBranchUpstream}";
            // The promise to pull on create is dropped after a failed auto-pull, which is also
            // when ShowBaseBranchPullButton turns on.
            return AutoUpdateBaseBranch && !BaseBranchAutoPullFailed
                ? commits + ". Will be pulled when you create the workspace."
                : commits;
        }
    }

    /// <summary>
    /// Shown in exactly the cases where the text does not promise an automatic pull.
    /// </summary>
    public bool ShowBaseBranchPullButton => !AutoUpdateBaseBranch || BaseBranchAutoPullFailed;

    public string CreateButtonLabel
    {
        get
        {
            if (IsFolderLaunch || IsStandaloneLaunch)
            {
                return "Start session";
            }
            // After a failed auto-pull, the label warns that creating will go ahead on the stale
            // base branch.
            return BaseBranchAutoPullFailed ? "Create anyway" : "Create workspace";
        }
    }

    /// <summary>
    /// Pulling needs commits to pull and no pull or cloud creation already running.
    /// </summary>
    public bool CanPullBaseBranch => IsBaseBranchBehind && !IsPullingBaseBranch && !IsCreatingCloud;

    public bool IsBaseBranchPickerEnabled => !IsLoading && !IsLoadingBranches && !IsCreatingCloud && !IsPullingBaseBranch;

    /// <summary>True when the model picker's "# CUSTOM MODEL" sentinel row is selected.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OpenCodeModelChipLabel))]
    [NotifyPropertyChangedFor(nameof(ShowOpenCodeCustomModelBox))]
    bool isOpenCodeModelCustom;

    /// <summary>Whether the Custom model box is shown — true only while the agent is OpenCode AND the
    /// "# CUSTOM MODEL" row is selected.</summary>
    public bool ShowOpenCodeCustomModelBox => IsOpenCode && IsOpenCodeModelCustom;

    /// <summary>False when the selected approval preset replaces the sandbox.</summary>
    public bool IsCodexSandboxEnabled => SelectedCodexApproval?.ReplacesSandbox != true;

    public Func<string, string, CancellationToken, Task<CloudSessionRef>>? CloudSessionFactory { get; set; }
    /// <summary>
    /// Harness kinds are matched ordinally and case-sensitively. With no harness selected, every
    /// Is* harness check is false.
    /// </summary>
    public bool IsCustom => string.Equals(SelectedHarness?.Kind, "custom", StringComparison.Ordinal);
    public bool IsClaude => string.Equals(SelectedHarness?.Kind, "claude", StringComparison.Ordinal);

    /// <summary>Whether <see cref="SelectedHarness"/> is the Codex harness.</summary>
    public bool IsCodex => string.Equals(SelectedHarness?.Kind, "codex", StringComparison.Ordinal);

    /// <summary>Whether <see cref="SelectedHarness"/> is OpenCode.</summary>
    public bool IsOpenCode => string.Equals(SelectedHarness?.Kind, "opencode", StringComparison.Ordinal);

    /// <summary>Whether <see cref="SelectedHarness"/> is the Antigravity harness.</summary>
    public bool IsAntigravity => string.Equals(SelectedHarness?.Kind, "antigravity", StringComparison.Ordinal);

    /// <summary>Whether the profile picker row is shown — Claude only.</summary>
    public bool ShowProfileChip => IsClaude && ShowClaudeProfilePicker;

    /// <summary>
    /// These fall back to zero bars or a neutral tone when nothing is selected, so the chips still
    /// render with no choice made.
    /// </summary>
    public int EffortBars => SelectedEffort?.Bars ?? 0;
    public int CodexEffortBars => SelectedCodexEffort?.Bars ?? 0;
    public AiOptionTone PermissionTone => SelectedPermissionMode?.Tone ?? AiOptionTone.Neutral;
    public AiOptionTone CodexSandboxTone => SelectedCodexSandbox?.Tone ?? AiOptionTone.Neutral;
    public AiOptionTone CodexApprovalTone => SelectedCodexApproval?.Tone ?? AiOptionTone.Neutral;
    public AiOptionTone OpenCodeAgentTone => SelectedOpenCodeAgent?.Tone ?? AiOptionTone.Neutral;

    /// <summary>The model chip's label: the catalogue model's display name, or "Custom" when the
    /// "# CUSTOM MODEL" row is selected, or the auto row's name when no model is picked.
    /// </summary>
    public string? OpenCodeModelChipLabel
    {
        get
        {
            if (IsOpenCodeModelCustom)
            {
                return "Custom";
            }
            // With no catalogue model picked, the label shows the auto row's name instead of null.
            return SelectedOpenCodeModel?.DisplayName ?? OpenCodeModels.AutoRow.DisplayName;
        }
    }

    /// <summary>The OpenCode model id: the normalised custom id, the catalogue model's id, or empty.</summary>
    public string OpenCodeModelId
    {
        get
        {
            if (IsOpenCodeModelCustom)
            {
                // The custom text is normalised before use. Otherwise an empty id means no
                // explicit model was chosen.
                return AiHarness.NormalizeModelId(OpenCodeCustomModel);
            }
            return SelectedOpenCodeModel?.Id ?? string.Empty;
        }
    }

    public string PromptWatermark
    {
        get
        {
            // Cloud mode is checked first and requires a prompt, so its watermark wins over the
            // onboarding and standalone wordings.
            if (EffectiveRunInCloud)
            {
                return "Describe the task for Claude (required)";
            }

            if (RequiresPromptToStart)
            {
                return "Ask " + OnboardingAgentName + " anything…";
            }

            return IsStandaloneLaunch && !IsDirectFolderLaunch
                ? "What should the agent do? For example: summarize the attached notes."
                : "What should the agent do? For example: find a TODO comment and fix it.";
        }
    }

    /// <summary>
    /// The cloud toggle takes effect only for Claude, only when cloud is available, and only for a
    /// plain repository launch. PR, folder, standalone and onboarding launches always run locally
    /// even with RunInCloud set.
    /// </summary>
    public bool EffectiveRunInCloud =>
        RunInCloud
        && IsClaude
        && IsCloudAvailable
        && !IsPrLaunch
        && !IsFolderLaunch
        && !IsStandaloneLaunch
        && !IsOnboarding;

    public bool CanCreate
    {
        get
        {
            // Any busy state, or a harness known to be missing, blocks creation before the other
            // checks run.
            if (IsLoading || IsCreatingCloud || IsPullingBaseBranch || IsSelectedHarnessCertainlyMissing)
            {
                return false;
            }

            // A base branch is required unless this launch has no branch picker.
            if (!HasNoBaseBranchPicker && SelectedBranch is null)
            {
                return false;
            }

            if (IsFolderLaunch && !Folder.CanProceed)
            {
                return false;
            }

            if (IsCustom && string.IsNullOrWhiteSpace(CustomCommand))
            {
                return false;
            }

            // Cloud runs and prompt-required launches both refuse a blank or whitespace-only
            // prompt.
            if (EffectiveRunInCloud && string.IsNullOrWhiteSpace(Prompt))
            {
                return false;
            }

            if (RequiresPromptToStart && string.IsNullOrWhiteSpace(Prompt))
            {
                return false;
            }

            // Even with every input valid, creation stays blocked while a confirmation is in
            // progress.
            return !IsConfirming;
        }
    }

    public bool HasAttachments => Attachments.Count > 0;

    public bool ShowCloudAttachmentNotice => EffectiveRunInCloud && HasAttachments;

    CodexCliSurface? _codexSurface;
    OpenCodeCatalog? _openCodeCatalog;
    /// <summary>
    /// These flags record that a fetch was requested, separately from whether its result field has
    /// been filled in.
    /// </summary>
    bool _codexSurfaceRequested;
    bool _openCodeCatalogRequested;
    string? _defaultBranch;
    HarnessDefaultHints? _hints;
    bool _claudeModelAuto;
    bool _claudeEffortAuto;
    bool _codexModelAuto;
    bool _codexEffortAuto;

    [ObservableProperty]
    bool showMoreModels;

    [ObservableProperty]
    ClaudeProfile? selectedClaudeProfile;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProfileChip))]
    bool showClaudeProfilePicker;

    [ObservableProperty]
    bool isUltracode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    string? selectedBranch;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    [NotifyPropertyChangedFor(nameof(HasNoCommitsYet))]
    [NotifyPropertyChangedFor(nameof(ShowBranchChip))]
    [NotifyPropertyChangedFor(nameof(IsProjectPickerEnabled))]
    bool isLoading;

    // ---- Cloud mode ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    [NotifyPropertyChangedFor(nameof(EffectiveRunInCloud))]
    [NotifyPropertyChangedFor(nameof(ShowCloudAttachmentNotice))]
    [NotifyPropertyChangedFor(nameof(PromptWatermark))]
    bool runInCloud;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveRunInCloud))]
    [NotifyPropertyChangedFor(nameof(ShowCloudAttachmentNotice))]
    [NotifyPropertyChangedFor(nameof(PromptWatermark))]
    bool isCloudAvailable;

    [ObservableProperty]
    string? cloudUnavailableReason;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoCommitsYet))]
    [NotifyPropertyChangedFor(nameof(ShowBranchChip))]
    string? branchesUnavailableReason;

    /// <summary>
    /// Gates HasNoCommitsYet, so the empty-repository state is not shown before defaults are in
    /// place.
    /// </summary>
    bool _defaultsApplied;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InitialCommitButtonLabel))]
    [NotifyPropertyChangedFor(nameof(IsProjectPickerEnabled))]
    [NotifyCanExecuteChangedFor(nameof(CreateInitialCommitCommand))]
    bool isCreatingInitialCommit;

    [ObservableProperty]
    string? initialCommitError;

    [ObservableProperty]
    bool isCheckingBaseBranch;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBaseBranchBehind))]
    [NotifyPropertyChangedFor(nameof(BaseBranchBehindText))]
    [NotifyCanExecuteChangedFor(nameof(PullBaseBranchCommand))]
    int baseBranchBehindCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BaseBranchBehindText))]
    string? baseBranchUpstream;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    [NotifyPropertyChangedFor(nameof(IsBaseBranchPickerEnabled))]
    [NotifyPropertyChangedFor(nameof(IsProjectPickerEnabled))]
    [NotifyPropertyChangedFor(nameof(BaseBranchBehindText))]
    [NotifyCanExecuteChangedFor(nameof(PullBaseBranchCommand))]
    bool isPullingBaseBranch;

    [ObservableProperty]
    string? baseBranchPullError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BaseBranchBehindText))]
    [NotifyPropertyChangedFor(nameof(ShowBaseBranchPullButton))]
    bool autoUpdateBaseBranch;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CreateButtonLabel))]
    [NotifyPropertyChangedFor(nameof(ShowBaseBranchPullButton))]
    bool baseBranchAutoPullFailed;

    int _baseBranchCheckSeq;

    bool _applyingDefaults;

    /// <summary>
    /// Set once the dialog has closed. The attachment paths check it after each await, so nothing
    /// is added to a closed dialog.
    /// </summary>
    bool _isClosed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    [NotifyPropertyChangedFor(nameof(IsProjectPickerEnabled))]
    bool isCreatingCloud;

    [ObservableProperty]
    string? cloudError;

    [ObservableProperty]
    string? attachmentError;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckHarnessInstalledCommand))]
    bool isCheckingHarnessInstall;

    /// <summary>
    /// Preset ids used to match the Codex approval options.
    /// </summary>
    const string CodexReadOnlyPreset = "read-only";
    const string CodexAskPreset = "ask";

    AntigravityCatalog? _antigravityCatalog;
    bool _antigravityCatalogRequested;
    bool _antigravityModelAuto;
    bool _antigravityEffortAuto;

    [ObservableProperty]
    StarterTask? selectedStarter;

    [ObservableProperty]
    bool showReplacedTextUndo;

    string? _replacedText;
    StarterTask? _replacedStarter;
    bool _writingPromptItself;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    [NotifyPropertyChangedFor(nameof(CanCloseNow))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    bool isConfirming;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConfirmError))]
    string? confirmError;

    /// <summary>
    /// Row id that stands for choosing no project in the project picker.
    /// </summary>
    internal const string NoProjectRowId = "none";

    readonly ProjectChoice _initialProject;
    ProjectChoice? _selectedProject;
    IReadOnlyList<ProjectChoice>? _projects;
    CancellationTokenSource? _projectLoadCts;
    int _projectSeq;
    bool _isProjectLocked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProjectPickerEnabled))]
    bool isConfirmingCreate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoCommitsYet))]
    [NotifyPropertyChangedFor(nameof(ShowBranchChip))]
    [NotifyPropertyChangedFor(nameof(IsBaseBranchPickerEnabled))]
    [NotifyPropertyChangedFor(nameof(BranchChipLabel))]
    bool isLoadingBranches;

    /// <summary>
    /// Paths are added one by one. Blank entries are skipped, a trailing separator is trimmed, and
    /// a path already in Attachments is ignored under ordinal comparison. Because each add is
    /// visible to the next check, "C:\docs\" followed by "C:\docs" in one batch adds a single
    /// entry.
    /// </summary>
    public void AddAttachments(IReadOnlyList<string> paths)
    {
        if (IsCreatingCloud || _isClosed)
        {
            return;
        }

        var added = false;
        foreach (var rawPath in paths)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                continue;
            }

            var path = Path.TrimEndingDirectorySeparator(rawPath);
            // An empty result after trimming is skipped as well.
            if (path.Length == 0
                || Attachments.Any(a => string.Equals(a.FullPath, path, StringComparison.Ordinal)))
            {
                continue;
            }

            // These attachments are not owned, so removing one never deletes the user's own file.
            Attachments.Add(PromptAttachment.ForPath(path, false));
            added = true;
        }

        // A previous error is cleared only when at least one new path was added.
        if (added)
        {
            AttachmentError = null;
        }
    }

    public async Task AttachPastedImageAsync(Stream png, CancellationToken cancellationToken = default)
    {
        // The paste task is registered before it is awaited, so WaitForPendingPastesAsync can see
        // it. It is unregistered in finally, even when it throws.
        var paste = AttachPastedImageCoreAsync(png, cancellationToken);
        _pendingPastes.Add(paste);
        try
        {
            await paste;
        }
        finally
        {
            _pendingPastes.Remove(paste);
        }
    }

    async Task AttachPastedImageCoreAsync(Stream png, CancellationToken cancellationToken)
    {
        // Pastes are ignored while a cloud session is being created or after the dialog has
        // closed.
        if (IsCreatingCloud || _isClosed)
        {
            return;
        }

        // The scope stays alive across the await and is disposed when the method returns.
        using var scope = _scopeFactory.CreateScope();
        var store = scope.ServiceProvider.GetService<IPromptAttachmentStore>();
        // Without a store, the paste fails with a visible message instead of an exception.
        if (store is null)
        {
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
            // Cancellation returns quietly and leaves AttachmentError as it was.
            return;
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not save a pasted image");
            AttachmentError = "Couldn't save the pasted image: " + exception.Message;
            return;
        }

        // If the dialog closed while the image was being saved, the new file is deleted at once
        // rather than left behind unowned.
        if (_isClosed)
        {
            store.TryDelete(path);
            return;
        }

        // Marked as owned, so removing it or calling DeleteOwnedFiles deletes the saved file.
        Attachments.Add(PromptAttachment.ForPath(path, true));
        AttachmentError = null;
    }

    async Task WaitForPendingPastesAsync()
    {
        // The loop repeats because more pastes can start while the current batch is being awaited.
        // It returns only when a fresh snapshot finds nothing still running.
        while (true)
        {
            // Taking a snapshot matters because finished pastes remove themselves from
            // _pendingPastes during the await.
            var pending = _pendingPastes.Where(t => !t.IsCompleted).ToArray();
            if (pending.Length == 0)
            {
                return;
            }

            try
            {
                await Task.WhenAll(pending);
            }
            catch
            {
                // Each paste reports its own failure.
            }
        }
    }

    [RelayCommand]
    async Task AttachFilesAsync()
    {
        if (IsCreatingCloud || _isClosed)
        {
            return;
        }

        IReadOnlyList<string> paths;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // The picker gets CancellationToken.None, so it can only finish through the user's own
            // choice.
            paths = await scope.ServiceProvider.GetRequiredService<IFilePicker>()
                .PickFilesAsync("Attach files", null, CancellationToken.None);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not open the file picker");
            AttachmentError = "Couldn't open the file picker: " + exception.Message;
            return;
        }

        // The picker may stay open until after the dialog closes. In that case its results are
        // dropped.
        if (_isClosed)
        {
            return;
        }

        AddAttachments(paths);
    }

    [RelayCommand]
    void RemoveAttachment(PromptAttachment? item)
    {
        // Nothing is deleted for a null item or one no longer in the list, so an owned file is
        // deleted at most once through this path.
        if (item is null || !Attachments.Remove(item))
        {
            return;
        }

        if (item.IsOwned)
        {
            DeleteOwnedFile(item.FullPath);
        }
    }

    void DeleteOwnedFiles()
    {
        // Owned items are copied to a list first because Attachments is changed inside the loop.
        // Items that are not owned stay in place.
        var owned = Attachments.Where(a => a.IsOwned).ToList();
        if (owned.Count == 0)
        {
            return;
        }

        foreach (var attachment in owned)
        {
            Attachments.Remove(attachment);
            DeleteOwnedFile(attachment.FullPath);
        }
    }

    void DeleteOwnedFile(string path)
    {
        // Deletion is best effort: a missing store silently skips it, and a failure or false
        // result is only logged, never thrown.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var store = scope.ServiceProvider.GetService<IPromptAttachmentStore>();
            if (store is null)
            {
                return;
            }

            if (!store.TryDelete(path))
            {
                Log.Warning("Could not delete the pasted image {Path}", path);
            }
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not delete the pasted image {Path}", path);
        }
    }

    /// <summary>
    /// Row id of the model picker's sentinel row. Selecting it switches OpenCodeModelId to the
    /// normalised custom text.
    /// </summary>
    internal const string OpenCodeCustomModelRowId = "# CUSTOM MODEL";

    /// <summary>
    /// Repository-only entry point. It wraps the id in a ProjectChoice with both other arguments
    /// null and hands it to the main constructor.
    /// </summary>
    public CreateWorkspaceDialogViewModel(Guid repositoryId, IServiceScopeFactory scopeFactory)
        : this(ProjectChoice.ForRepository(repositoryId, null, null), scopeFactory)
    {
    }
}
