using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Drives the create-workspace dialog: collect a harness and branch, the launch prompt and
/// attachments, and then resolve a <see cref="CreateWorkspaceDialogResult"/>
/// which the parent item view uses to actually create the workspace.
/// </summary>
public partial class CreateWorkspaceDialogViewModel : ViewModelBase
{
    // Each harness's catalogue loads once, when a harness of that kind is (or becomes) selected.
    // Claude's models are fixed constants.
    private void EnsureCatalogueLoaded()
    {
        // No load starts after close, or while saved defaults are being applied, where the
        // selection is still changing.
        if (_isClosed || _applyingDefaults)
        {
            return;
        }

        if (IsCodex && !_codexSurfaceRequested)
        {
            // Each flag is set before the load starts, so a second selection of the same harness
            // never starts a second load.
            _codexSurfaceRequested = true;
            CatalogueLoad = LoadCodexSurfaceAsync();
            // Only one catalogue load starts per call; the others wait for the next call.
            return;
        }

        if (IsOpenCode && !_openCodeCatalogRequested)
        {
            _openCodeCatalogRequested = true;
            CatalogueLoad = LoadOpenCodeCatalogAsync();
            return;
        }

        if (IsAntigravity && !_antigravityCatalogRequested)
        {
            _antigravityCatalogRequested = true;
            CatalogueLoad = LoadAntigravityCatalogAsync();
        }
    }

    private async Task LoadCodexSurfaceAsync()
    {
        CodexCliSurface? loaded = null;
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            CodexCliSurfaceReader? reader = scope.ServiceProvider.GetService<CodexCliSurfaceReader>();
            if (reader is not null)
            {
                // ConfigureAwait(true) resumes on the UI thread, which the property writes below
                // need.
                loaded = await reader.LoadAsync(_checkCts.Token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
        }

        // The dialog may have closed while the catalogue loaded; a missing reader also ends up
        // here.
        if (_isClosed || loaded is null)
        {
            return;
        }

        _codexSurface = loaded;

        // A saved choice can be gated by the fresh surface; normalize it the same way the catalogue does.
        CodexLaunchOptions normalized = CodexCliSurface.Normalize(new CodexLaunchOptions(
            SelectedCodexModel?.Id ?? string.Empty,
            SelectedCodexEffort?.Id ?? string.Empty,
            SelectedCodexSandbox?.Id ?? string.Empty,
            SelectedCodexApproval?.Id ?? string.Empty,
            string.Empty),
            loaded);
        // Sandbox and approval take the normalized values because the fresh surface may no longer
        // allow the saved ones.
        SelectedCodexSandbox = AiHarness.CodexSandboxForId(normalized.Sandbox);
        SelectedCodexApproval = AiHarness.CodexApprovalForId(normalized.Approval);

        // An automatically chosen model follows the model the fresh surface prefers.
        if (_codexModelAuto && _hints is not null)
        {
            string preferred = _hints.CodexModelFor(loaded);
            // If the preferred model differs, setting it goes through the property setter, so this
            // method ends here and does not apply the rest.
            if (!string.Equals(preferred, SelectedCodexModel?.Id, StringComparison.Ordinal))
            {
                SelectedCodexModel = AiHarness.ModelRowForId(CodexModels.Rows(loaded, SelectedCodexModel), preferred);
                return;
            }
        }

        // Effort is re-picked only while the user has not chosen one; it follows the current
        // model.
        if (_codexEffortAuto && _hints is not null)
        {
            SelectedCodexEffort = AiHarness.CodexEffortForId(_hints.CodexEffortFor(SelectedCodexModel?.Id, loaded));
        }

        // The backing field is set directly to swap in the row from the fresh catalogue without
        // running the setter's side effects; the change is raised by hand so bindings still
        // update.
        selectedCodexModel = AiHarness.ModelRowForId(CodexModels.Rows(loaded, SelectedCodexModel), SelectedCodexModel?.Id);
        OnPropertyChanged(nameof(SelectedCodexModel));
        RebuildCodexRows();
    }

    private async Task LoadOpenCodeCatalogAsync()
    {
        OpenCodeCatalog? loaded = null;
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            OpenCodeCatalogReader? reader = scope.ServiceProvider.GetService<OpenCodeCatalogReader>();
            if (reader is not null)
            {
                loaded = await reader.LoadAsync(_checkCts.Token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
        }

        // Closed dialog or no catalogue: the current model rows are kept.
        if (_isClosed || loaded is null)
        {
            return;
        }

        _openCodeCatalog = loaded;

        // A saved model the new catalog no longer offers falls back to OpenCode's own default.
        selectedOpenCodeModel = AiHarness.ModelRowForId(OpenCodeModels.Rows(loaded, SelectedOpenCodeModel), SelectedOpenCodeModel?.Id);
        OnPropertyChanged(nameof(SelectedOpenCodeModel));
        OnPropertyChanged(nameof(OpenCodeModelChipLabel));
        RebuildOpenCodeRows();
    }

    [RelayCommand]
    private void SelectRow(ChipMenuRow row)
    {
        // Disabled rows stay visible in the menu but do nothing when clicked.
        if (row is null || !row.IsEnabled)
        {
            return;
        }

        switch (row.Axis)
        {
            case ChipAxis.Model:
                // The action row is the "more versions" entry, not a model.
                if (row.IsAction)
                {
                    // Expand the sheet in place.
                    ExpandMoreModels(SelectedModel);
                }
                else
                {
                    // An explicit pick turns off automatic model choice, so later catalogue or
                    // profile changes no longer replace it.
                    _claudeModelAuto = false;
                    SelectedModel = AiHarness.ModelForId(row.Id);
                }
                break;
            case ChipAxis.Effort:
                _claudeEffortAuto = false;
                SelectedEffort = AiHarness.EffortForId(row.Id);
                break;
            case ChipAxis.PermissionMode:
                SelectedPermissionMode = AiHarness.PermissionModeForId(row.Id);
                break;
            case ChipAxis.ClaudeProfile:
                // An id with no matching profile keeps the current profile.
                SelectedClaudeProfile = ClaudeProfiles.FirstOrDefault(p => p.Id.ToString() == row.Id)
                    ?? SelectedClaudeProfile;
                break;
            case ChipAxis.Branch:
                SelectedBranch = row.Id;
                break;
            case ChipAxis.CodexModel:
                _codexModelAuto = false;
                SelectedCodexModel = AiHarness.ModelRowForId(CodexModels.Rows(_codexSurface, SelectedCodexModel), row.Id);
                break;
            case ChipAxis.CodexEffort:
                _codexEffortAuto = false;
                SelectedCodexEffort = AiHarness.CodexEffortForId(row.Id);
                break;
            case ChipAxis.CodexSandbox:
                SelectedCodexSandbox = AiHarness.CodexSandboxForId(row.Id);
                break;
            case ChipAxis.CodexApproval:
                SelectedCodexApproval = AiHarness.CodexApprovalForId(row.Id);
                break;
            case ChipAxis.CodexPermissions:
                SelectCodexPermissions(row.Id);
                break;
            case ChipAxis.WorkIn:
                // Cloud is chosen only when it is available; any other id changes nothing.
                if (row.Id == "local")
                {
                    RunInCloud = false;
                }
                else if (row.Id == "cloud" && CanUseClaudeCloud)
                {
                    RunInCloud = true;
                }
                break;
            case ChipAxis.OpenCodeModel:
                if (row.IsAction)
                {
                    // The action row turns on free-text model entry in place of picking a row.
                    IsOpenCodeModelCustom = true;
                }
                else
                {
                    IsOpenCodeModelCustom = false;
                    SelectedOpenCodeModel = AiHarness.ModelRowForId(OpenCodeModels.Rows(_openCodeCatalog, SelectedOpenCodeModel), row.Id);
                }
                break;
            case ChipAxis.OpenCodeAgent:
                SelectedOpenCodeAgent = AiHarness.OpenCodeAgentForId(row.Id);
                break;
            case ChipAxis.AntigravityModel:
                _antigravityModelAuto = false;
                SelectedAntigravityModel = AntigravityModels.RowFor(_antigravityCatalog, row.Id);
                break;
            case ChipAxis.AntigravityEffort:
                _antigravityEffortAuto = false;
                SelectedAntigravityEffort = AiHarness.AntigravityEffortForId(row.Id);
                break;
            case ChipAxis.AntigravityMode:
                SelectedAntigravityMode = AiHarness.AntigravityModeForId(row.Id);
                break;
            case ChipAxis.Project:
                // An unknown row id keeps the current project.
                SelectProject(Projects.FirstOrDefault(p => string.Equals(ProjectRowId(p), row.Id, StringComparison.Ordinal))
                    ?? SelectedProject);
                break;
        }
    }

    private void ApplyClaudeProfiles(WorkspaceDefaults defaults)
    {
        // An empty or missing saved list falls back to a single default profile, so profiles[0]
        // always exists.
        IReadOnlyList<ClaudeProfile> profiles = defaults.ClaudeProfiles is { Count: > 0 } saved
            ? saved
            : [ClaudeProfile.CreateDefault()];
        ClaudeProfiles = profiles;
        // The picker is shown only when there is a profile besides the default.
        ShowClaudeProfilePicker = profiles.Any(p => !p.IsDefault);
        // When the saved profile id is gone, the first profile is used.
        SelectedClaudeProfile = profiles.FirstOrDefault(p => p.Id == (defaults.ClaudeProfileId ?? ClaudeProfile.DefaultId))
            ?? profiles[0];
    }

    /// <summary>
    /// Measures the selected base branch against its upstream and refreshes that remote's tracking
    /// ref. Ordering is a sequence ticket so a slow fetch that
    /// finishes after a newer selection cannot overwrite the newer answer. The measurement and the
    /// fetch run independently: local tracking data arrives first and a failed fetch never hides it.
    /// </summary>
    private void StartBaseBranchCheck(bool refreshFromRemote)
    {
        if (_isClosed || HasNoBaseBranchPicker)
        {
            return;
        }

        BaseBranchCheck = RunBaseBranchCheckAsync(refreshFromRemote);
    }

    private async Task RunBaseBranchCheckAsync(bool refreshFromRemote)
    {
        // Each call takes a new ticket; every later write checks it, so only the newest
        // selection's answers reach the dialog, and older runs stop at their next check.
        int ticket = ++_baseBranchCheckSeq;
        // A new check starts with the spinner off; it shows again only if this run waits on a fetch.
        IsCheckingBaseBranch = false;
        string? branch = SelectedBranch;
        // With no branch or no repository there is nothing to measure, so the shown upstream and
        // behind count are reset rather than left from an earlier selection.
        if (string.IsNullOrWhiteSpace(branch) || SelectedRepositoryId is not { } repositoryId)
        {
            ClearBaseBranchState();
            return;
        }

        // The local measurement comes first so the behind count shows from the current tracking
        // ref before any fetch, and stays if the fetch fails.
        await MeasureBaseBranchAsync(repositoryId, branch, ticket).ConfigureAwait(true);
        if (ticket != _baseBranchCheckSeq || _isClosed)
        {
            return;
        }

        // One refresh per repository for the life of the dialog: the task is kept, and a later
        // check for another branch of the same repository awaits it instead of fetching again.
        if (!_remoteRefreshes.TryGetValue(repositoryId, out Task? remote))
        {
            // A check that did not ask for a remote refresh ends here with only the local answer.
            if (!refreshFromRemote)
            {
                return;
            }

            remote = RefreshRemoteAsync(repositoryId);
            _remoteRefreshes[repositoryId] = remote;
        }
        else if (remote.IsCompleted)
        {
            // This remote was already refreshed; don't fetch twice.
            return;
        }

        // The spinner is cleared only by the run that still holds the newest ticket, so an older
        // run finishing late cannot hide the spinner of a newer check.
        IsCheckingBaseBranch = true;
        try
        {
            await remote.ConfigureAwait(true);
        }
        finally
        {
            if (ticket == _baseBranchCheckSeq)
            {
                IsCheckingBaseBranch = false;
            }
        }

        // After the fetch the tracking ref may have moved, so the branch is measured again for the
        // updated behind count.
        if (ticket == _baseBranchCheckSeq && !_isClosed)
        {
            await MeasureBaseBranchAsync(repositoryId, branch, ticket).ConfigureAwait(true);
        }
    }

    private async Task RefreshRemoteAsync(Guid repositoryId)
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IWorktreeService worktrees = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            await worktrees.FetchAsync(repositoryId).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Offline, no upstream, no credentials: the local measurement remains the truth.
        }
    }

    private async Task MeasureBaseBranchAsync(Guid repositoryId, string branch, int ticket)
    {
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IWorktreeService worktrees = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            BranchSyncState state = await worktrees.GetBranchSyncStateAsync(
                repositoryId, branch, _checkCts.Token).ConfigureAwait(true);
            if (ticket != _baseBranchCheckSeq || _isClosed)
            {
                return;
            }

            BaseBranchUpstream = state.UpstreamRef;
            // A branch that is not behind shows zero, so the pull offer depends only on this
            // count.
            BaseBranchBehindCount = state.IsBehind ? state.Behind : 0;
        }
        catch (Exception)
        {
            // An error clears the state only for the current selection; a stale run's failure must
            // not wipe a newer answer.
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

    [RelayCommand(CanExecute = nameof(CanPullBaseBranch))]
    private async Task PullBaseBranchAsync()
    {
        string? branch = SelectedBranch;
        // The pull can be reached directly from Create, so the CanExecute rule is checked here
        // again.
        if (!CanPullBaseBranch || string.IsNullOrWhiteSpace(branch) || SelectedRepositoryId is not { } repositoryId)
        {
            return;
        }

        // The behind count is read before the pull; only a pull that had something to fetch marks
        // the branch as brought up to date in the result.
        int behindBefore = BaseBranchBehindCount;
        IsPullingBaseBranch = true;
        BaseBranchPullError = null;
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IWorktreeService worktrees = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            BranchSyncState result = await worktrees.FastForwardBranchAsync(repositoryId, branch).ConfigureAwait(true);
            // Remember that this dialog brought the branch up to date.
            if (behindBefore > 0)
            {
                _pulledBranches.Add((repositoryId, branch));
            }

            // The user may have switched repository or branch during the pull; the result is then
            // dropped rather than shown against a different branch.
            if (IsStillShowing(repositoryId, branch))
            {
                BaseBranchUpstream = result.UpstreamRef;
                BaseBranchBehindCount = result.IsBehind ? result.Behind : 0;
            }
        }
        catch (Exception ex)
        {
            // Pull failures stay in the dialog: they are user-actionable here and never silent.
            if (IsStillShowing(repositoryId, branch))
            {
                BaseBranchPullError = DescribeBaseBranchPullFailure(ex, branch);
            }
        }
        finally
        {
            IsPullingBaseBranch = false;
        }
    }

    /// <summary>Whether the open dialog still shows this repository and branch.</summary>
    private bool IsStillShowing(Guid repositoryId, string branch)
    {
        return !_isClosed
            && SelectedRepositoryId == repositoryId
            && string.Equals(SelectedBranch, branch, StringComparison.Ordinal);
    }

    /// <summary>
    /// The first commit can be made unless one is already being made; when it succeeds, the new
    /// branch is put in the base picker.
    /// </summary>
    private bool CanCreateInitialCommit => !IsCreatingInitialCommit;

    [RelayCommand(CanExecute = nameof(CanCreateInitialCommit))]
    private async Task CreateInitialCommitAsync()
    {
        // Checked again here because the command's CanExecute guards only against a commit that is
        // already running.
        if (!HasNoCommitsYet || IsCreatingInitialCommit || IsCreatingCloud || SelectedRepositoryId is not { } repositoryId)
        {
            return;
        }

        IsCreatingInitialCommit = true;
        InitialCommitError = null;
        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            IWorktreeService svc = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            // A commit failure is kept, not thrown, because the branch read-back below decides
            // what the user sees: the commit may have made a branch even when it reported an
            // error.
            Exception? commitFailure = null;
            try
            {
                await svc.CreateInitialCommitAsync(repositoryId).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                commitFailure = ex;
            }

            // The dialog can be closed — and the repository switched — while git runs.
            if (_isClosed || SelectedRepositoryId != repositoryId)
            {
                return;
            }

            IReadOnlyList<string> branches;
            try
            {
                branches = await svc.ListBranchesAsync(repositoryId).ConfigureAwait(true);
            }
            catch (Exception refreshFailure) when (commitFailure is null)
            {
                // The commit made it and only the read-back failed: say that, and the generic
                // listing line still holds.
                if (!_isClosed && SelectedRepositoryId == repositoryId)
                {
                    BranchesUnavailableReason = refreshFailure.Message;
                }
                return;
            }
            catch (Exception)
            {
                branches = [];
            }

            if (_isClosed || SelectedRepositoryId != repositoryId)
            {
                return;
            }

            // No branch after a successful commit means git gave nothing to list, and the message
            // asks the user to reopen the dialog.
            if (branches.Count == 0)
            {
                InitialCommitError = commitFailure is null
                    ? "The first commit was made, but no branch appeared. Close this dialog and open it again."
                    : "Couldn't make the first commit: " + commitFailure.Message;
                return;
            }

            foreach (string branch in branches)
            {
                AvailableBranches.Add(branch);
            }

            // The configured default branch is preferred; otherwise the first listed branch is
            // used.
            SelectedBranch = _defaultBranch is not null && branches.Contains(_defaultBranch)
                ? _defaultBranch
                : branches[0];
        }
        finally
        {
            IsCreatingInitialCommit = false;
        }
    }

    internal static string DescribeBaseBranchPullFailure(Exception ex, string branch) => ex switch
    {
        // Auth copy must NOT claim divergence work the user can't possibly do.
        Zensavex.Domain.Exceptions.GitAuthException =>
            $"Couldn't pull {branch}. Check Settings › Git › Global sign-in defaults. {ex.Message}",

        _ when IsNonFastForward(ex) =>
            $"{branch} has diverged from its upstream. Create the workspace anyway, or choose how to pull (My commits on top or Merge them) under Settings › Git › When pulling and pull {branch} in the Git tab of the checkout that has it.",

        _ => $"Couldn't pull {branch}: {ex.Message}",
    };

    /// <summary>
    /// Recognizes git's non-fast-forward wordings in a pull failure.
    /// </summary>
    private static bool IsNonFastForward(Exception ex)
    {
        // The message is matched on three wordings; a failure worded otherwise gets the generic
        // text.
        return ex.Message.StartsWith("Fast-forward pull is not possible", StringComparison.Ordinal)
            || ex.Message.Contains("non-fast-forward", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("[rejected]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Puts the model sheet in full mode, keeping the given model or, without one, the model the
    /// selected profile prefers.
    /// </summary>
    internal void ExpandMoreModels(AiModelOption? restore)
    {
        // With no model to keep, the model the selected profile prefers is used; an unknown
        // profile falls back to the empty id.
        AiModelOption applied = restore ?? AiHarness.ModelForId(
            _hints?.ClaudeModelFor(SelectedClaudeProfile?.Id) ?? string.Empty);
        SelectedModel = applied;
        ShowMoreModels = true;
    }

    private void RebuildVisibleModels()
    {
        AiModelOption? keep = SelectedModel;
        var visible = new List<AiModelOption>(AiModels.Visible(ShowMoreModels, keep));
        // Rows without an id are dropped unless they are the current choice.
        visible.RemoveAll(r => r.Id.Length == 0 && !r.Equals(keep));
        if (!ShowMoreModels)
        {
            // The collapsed list ends with the "more versions" action row.
            visible.Add(AiModels.MoreVersions);
        }

        VisibleModels = visible;
        if (keep is not null)
        {
            // Setting VisibleModels can clear the bound selection, so the kept model is set again.
            SelectedModel = keep;
        }
        RebuildModelRows();
    }

    private async Task<bool> EnsureBaseBranchFreshAsync()
    {
        // A failed automatic pull is not retried; the second click of Create goes ahead on the
        // current tip.
        if (!AutoUpdateBaseBranch || HasNoBaseBranchPicker || BaseBranchAutoPullFailed)
        {
            return true;
        }

        // Creation can race the startup measurement: a workspace based on a stale tip is the exact
        // mistake this whole feature prevents, so wait for the answer rather than reading null.
        await BaseBranchCheck.ConfigureAwait(true);
        // BaseBranchCheck must already be set when this runs.
        if (_isClosed || !IsBaseBranchBehind)
        {
            return true;
        }

        await PullBaseBranchAsync().ConfigureAwait(true);
        // The pull reports failure only through BaseBranchPullError, which the pull clears when it
        // starts.
        if (BaseBranchPullError is null)
        {
            return true;
        }

        // One attempt, one answer: the same pull must not be re-run on repeat clicks of Create.
        BaseBranchAutoPullFailed = true;
        // Create stops so the user sees the pull error before choosing again.
        return false;
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        if (!CanCreate)
        {
            return;
        }

        IsConfirmingCreate = true;
        try
        {
            await CreateCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            IsConfirmingCreate = false;
        }
    }

    private async Task CreateCoreAsync()
    {
        // Images pasted from the clipboard are still being written to disk until the encode finishes.
        if (_pendingPastes.Any(t => !t.IsCompleted))
        {
            // Without this wait the prompt could name attachment files not yet written.
            await WaitForPendingPastesAsync().ConfigureAwait(true);
            if (_isClosed)
            {
                return;
            }
        }

        if (!await EnsureBaseBranchFreshAsync().ConfigureAwait(true))
        {
            return;
        }

        // Cloud launch first, while the dialog is still open, so a failure comes back to this dialog.
        CloudSessionRef? cloudSession = null;
        // Cloud runs only when the effective setting allows it; the result still records
        // RunInCloud as the user set it.
        if (EffectiveRunInCloud)
        {
            Func<string, string?, CancellationToken, Task<CloudSessionRef>>? factory = CloudSessionFactory;
            if (factory is null)
            {
                CloudError = "Cloud launch is unavailable. Create a local workspace instead.";
                return;
            }

            CloudError = null;
            IsCreatingCloud = true;
            try
            {
                cloudSession = await factory(Prompt.Trim(), SelectedClaudeProfile?.ConfigDirectory, _cloudCts.Token)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from closing the dialog, so no error is shown.
                return;
            }
            catch (Exception ex)
            {
                CloudError = ex.Message;
                return;
            }
            finally
            {
                IsCreatingCloud = false;
            }

            // The cloud session has the material now; the local copies are no longer needed.
            DeleteOwnedFiles();
        }

        string model = SelectedModel?.Id ?? string.Empty;
        string effort = SelectedEffort?.Id ?? string.Empty;
        string permissionMode = SelectedPermissionMode?.Id ?? string.Empty;
        CodexLaunchOptions codex = new CodexLaunchOptions(
            SelectedCodexModel?.Id ?? string.Empty,
            SelectedCodexEffort?.Id ?? string.Empty,
            SelectedCodexSandbox?.Id ?? string.Empty,
            SelectedCodexApproval?.Id ?? string.Empty,
            IsCodexPlanMode ? "plan" : string.Empty);
        OpenCodeLaunchOptions openCode = new OpenCodeLaunchOptions(OpenCodeModelId, SelectedOpenCodeAgent?.Id ?? string.Empty);
        AntigravityLaunchOptions antigravity = new AntigravityLaunchOptions(
            SelectedAntigravityModel?.Id ?? string.Empty,
            SelectedAntigravityEffort?.Id ?? string.Empty,
            SelectedAntigravityMode?.Id ?? string.Empty);
        string startupCommand = AiHarness.ComposeStartupCommand(SelectedHarness.Kind, CustomCommand,
            HarnessLaunchOptions.From(model, effort, IsUltracode, permissionMode, _ultracodeSettingsPath,
                codex, openCode, antigravity));
        // Attachments are appended to the launch prompt at creation, so the agent receives them as
        // part of its opening prompt.
        string launchPrompt = PromptAttachmentFormatter.Append(Prompt?.Trim(), Attachments.Select(a => a.FullPath).ToList());
        var composed = new CreateWorkspaceDialogResult(
            SelectedHarness.Kind,
            CustomCommand?.Trim() ?? string.Empty,
            startupCommand,
            launchPrompt.Length == 0 ? null : launchPrompt,
            HasNoBaseBranchPicker ? null : SelectedBranch,
            model,
            effort,
            permissionMode,
            cloudSession,
            RunInCloud,
            SelectedClaudeProfile?.IsDefault == true ? null : SelectedClaudeProfile?.Id,
            SelectedClaudeProfile?.ConfigDirectory,
            !HasNoBaseBranchPicker
                && SelectedBranch is { } composedBranch
                && SelectedRepositoryId is { } composedRepo
                && _pulledBranches.Contains((composedRepo, composedBranch)),
            codex,
            openCode,
            IsUltracode,
            IsFolderLaunch ? Folder.BuildChoices() : null,
            antigravity,
            IsFolderLaunch ? null : SelectedProject);

        // A caller that acts before the dialog closes runs with the composed result first; a failure
        // keeps the dialog open with the error shown.
        Func<CreateWorkspaceDialogResult, string, Task>? beforeClose = BeforeCloseAsync;
        if (beforeClose is not null)
        {
            ConfirmError = null;
            IsConfirming = true;
            try
            {
                // The caller gets the trimmed prompt without attachments appended, as a separate
                // argument.
                await beforeClose(composed, Prompt?.Trim() ?? string.Empty).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                IsConfirming = false;
                // A close during the confirm skipped file deletion because IsConfirming was still
                // set, so the files are deleted here.
                if (_isClosed)
                {
                    // The user cancelled while the launch was in flight.
                    DeleteOwnedFiles();
                    return;
                }

                Serilog.Log.Warning(ex, "Saving the first launch before its create failed");
                ConfirmError = SaveFailedMessage;
                return;
            }

            IsConfirming = false;
            // A close during a confirm that then succeeded must also delete files and not produce
            // a result.
            if (_isClosed)
            {
                // Cancelled after the confirm returned.
                DeleteOwnedFiles();
                return;
            }
        }

        // Result is set before RequestClose so NotifyClosing, if raised by closing, sees a result
        // and keeps the files.
        Result = composed;
        RequestClose?.Invoke(true);
    }

    [RelayCommand(CanExecute = nameof(CanCloseNow))]
    private void Cancel()
    {
        NotifyClosing();
        // Tell the view to close with nothing created.
        RequestClose?.Invoke(false);
    }

    /// <summary>
    /// Marks the dialog closed, cancels its background work and, unless a result was produced or a
    /// launch is being confirmed, deletes the files it owns.
    /// </summary>
    public void NotifyClosing()
    {
        _isClosed = true;
        try
        {
            // Cancels catalogue loads, branch measurements and the folder scan, which all share
            // this token.
            _checkCts.Cancel();
        }
        catch
        {
            // Already disposed.
        }

        CancelPendingCloudCreate();
        // Files are kept when a result exists, since the workspace uses them, and during a
        // confirm, whose own error path decides.
        if (Result is null && !IsConfirming)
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

    /// <summary>Builds the dialog for launching a session in a folder.</summary>
    public static CreateWorkspaceDialogViewModel ForFolder(IServiceScopeFactory scopeFactory, FolderSessionLaunchTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        var vm = new CreateWorkspaceDialogViewModel(ProjectChoice.NoProject, scopeFactory)
        {
            FolderLaunch = target,
            Folder = new FolderScanViewModel(target, scopeFactory),

            // The banner names the folder.
            RepositoryName = target.DisplayName,
        };
        // The handler refreshes CanCreate whenever the folder scan's CanProceed changes.
        vm.Folder.PropertyChanged += vm.OnFolderScanPropertyChanged;
        return vm;
    }

    /// <summary>The folder this dialog opens sessions in, when it is a folder launch.</summary>
    public FolderSessionLaunchTarget? FolderLaunch { get; private init; }

    /// <summary>Whether this dialog launches a session in a folder.</summary>
    public bool IsFolderLaunch => FolderLaunch is not null;

    /// <summary>The folder scan the form runs before anything is created; the workspace flow has none.</summary>
    public FolderScanViewModel? Folder { get; private init; }

    /// <summary>
    /// Whether this launch has no base branch to pick: pull-request, folder and standalone launches.
    /// </summary>
    private bool HasNoBaseBranchPicker => IsPrLaunch || IsFolderLaunch || IsStandaloneLaunch;

    /// <summary>Whether the form offers a base-branch picker at all. Hidden before the first commit exists —
    /// there is no branch to base anything on.</summary>
    public bool ShowBranchChip => !HasNoBaseBranchPicker && !HasNoCommitsYet;

    public string WindowTitle => IsFolderLaunch || IsDirectFolderLaunch
        ? "New folder session"
        : IsStandaloneLaunch
            ? "New session"
            : "Create workspace";

    /// <summary>Starts the folder form's scan; called by the view after the dialog is attached.</summary>
    internal void StartFolderScan()
    {
        if (_isClosed)
        {
            return;
        }

        Folder?.StartScan(_checkCts.Token);
    }

    /// <summary>Create's reachability moves with the folder's scan (in flight until it lands).</summary>
    private void OnFolderScanPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so it counts too.
        if (e.PropertyName is nameof(Folder.CanProceed) or null)
        {
            OnPropertyChanged(nameof(CanCreate));
        }
    }

    /// <summary>
    /// The base-branch button names its value; the tooltip says what it is — once, in words, where the
    /// label stays short enough to read beside the other controls.
    /// </summary>
    public string BaseBranchTooltip => $"Base branch: {SelectedBranch}";

    /// <summary>"Pull {branch}" for the selected base branch.</summary>
    public string PullBaseBranchLabel => $"Pull {SelectedBranch}";

    /// <summary>Whether the selected harness appears not to be installed.</summary>
    public bool IsSelectedHarnessMissing => _installed.IsMissing(SelectedHarness?.Kind);

    /// <summary>Whether the selected harness is certainly not installed.</summary>
    public bool IsSelectedHarnessCertainlyMissing => _installed.IsCertainlyMissing(SelectedHarness?.Kind);

    public string? HarnessMissingMessage => IsSelectedHarnessMissing
        ? AgentInstallHints.MissingMessageFor(SelectedHarness?.Kind, _installed.StateOf(SelectedHarness?.Kind))
        : null;

    /// <summary>Install commands for the selected harness on this OS; none when it is installed.</summary>
    public IReadOnlyList<AgentInstallCommand> HarnessInstallCommands => IsSelectedHarnessMissing
        ? AgentInstallHints.CommandsFor(SelectedHarness?.Kind, OperatingSystem.IsWindows())
        : Array.Empty<AgentInstallCommand>();

    public string? HarnessInstallDocsUrl => AgentInstallHints.DocsUrlFor(SelectedHarness?.Kind);

    /// <summary>
    /// Not while a check for the installed harness is already running.
    /// </summary>
    private bool CanCheckHarnessInstalled => !IsCheckingHarnessInstall;
}
