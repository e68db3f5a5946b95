using Zensavex.App.Services;
using Microsoft.Extensions.Logging;
using Zensavex.Application.Services.Onboarding;
using Zensavex.App.Services.Onboarding;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private async Task RefreshFirstLaunchOnceAsync()
    {
        var attempt = SetupStore.Current.Attempt;
        if (attempt is null)
        {
            _firstLaunchBinding = null;
            _firstLaunchLiveResult = null;
            SetFirstLaunchStatus(FirstLaunchStatus.None);
            return;
        }
        // An attempt this window is still creating is skipped, so a half-written attempt is not
        // judged as having no workspace.
        if (attempt.Id == _firstLaunchCreateInFlight) return;

        // The store can lag behind a launch this window made, so the verdict
        // is read against the live result as well.
        var live = EffectiveLiveLaunch(attempt);
        var status = await FirstLaunch.ReconcileAsync(
            attempt, FirstLaunchStartedThisRun(attempt.Id), live);
        // The verdict was computed for an attempt the store no longer holds, so it is dropped and
        // another pass is requested instead of showing a stale status.
        if (attempt.Id != SetupStore.Current.Attempt?.Id)
        {
            _firstLaunchRefreshAgain = true;
            return;
        }
        if (status.State == FirstLaunchState.NoWorkspace && attempt.Replaced is { } previous)
        {
            // An attempt with no workspace that replaced another one puts the
            // previous attempt back. When the write loses its race, the
            // current holder is re-read.
            bool replaced;
            try
            {
                replaced = await SetupStore.ReplaceAttemptAsync(attempt.Id, previous);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Putting the replaced first launch back failed");
                // The status is shown even when the attempt could not be put back.
                SetFirstLaunchStatus(status);
                return;
            }
            // A false result means another writer changed the attempt first. The store is
            // reloaded, and if the same attempt still holds, its status stands rather than
            // looping.
            if (!replaced)
            {
                await LoadSetupForFirstLaunchAsync(force: true);
                if (SetupStore.Current.Attempt?.Id == attempt.Id)
                {
                    SetFirstLaunchStatus(status);
                    return;
                }
            }
            // The binding and live result belonged to the attempt that was just swapped out, so
            // they are cleared and the restored attempt is judged on the next pass.
            _firstLaunchBinding = null;
            _firstLaunchLiveResult = null;
            _firstLaunchRefreshAgain = true;
            return;
        }
        // A binding is built only once per attempt id. Later passes only fill in a missing
        // workspace path, so a path already bound is never replaced by a later verdict.
        if (_firstLaunchBinding is not { } binding || binding.AttemptId != attempt.Id)
        {
            // Isolated folder attempts bind by folder session rather than by path, and the
            // standalone session id is kept only when the attempt has one. With neither a
            // workspace nor a folder session, no binding is made.
            _firstLaunchBinding = !status.HasWorkspace && status.FolderSessionId is null
                ? null
                : (attempt.Id,
                    IsIsolatedFolderAttempt(attempt) ? null : status.WorkspacePath,
                    IsIsolatedFolderAttempt(attempt) ? attempt.FolderSessionId : null,
                    HasStandaloneSession(attempt) ? attempt.StandaloneSessionId : null);
        }
        else if (binding.WorkspacePath is null && binding.StandaloneSessionId is not null && status.HasWorkspace)
        {
            // The binding keeps the verdict's workspace once one lands.
            _firstLaunchBinding = binding with { WorkspacePath = status.WorkspacePath };
        }
        // Marking as created is skipped once the timestamp is set and no replaced attempt remains,
        // so repeated refreshes do not keep moving the creation time.
        if (status.HasWorkspace && (!attempt.CreatedAtUtc.HasValue || attempt.Replaced is not null))
        {
            // The workspace exists, so the attempt is marked as created and no
            // longer carries the attempt it replaced.
            await TryUpdateAttemptAsync(attempt.Id, a => a with { CreatedAtUtc = DateTime.UtcNow, Replaced = null });
        }
        // The ordinal check against "launched" keeps this write from repeating on every refresh
        // once the disposition is stored.
        if (IsFolderAttempt(attempt) && live is { Disposition: FolderAgentLaunchDisposition.Launched }
            && !string.Equals(attempt.Disposition, "launched", StringComparison.Ordinal))
        {
            // The live launch is recorded once on the attempt.
            await TryUpdateAttemptAsync(attempt.Id, a => a with { Disposition = "launched" });
        }
        if (attempt.Id != SetupStore.Current.Attempt?.Id)
        {
            // The attempt may have changed while the verdict was read.
            _firstLaunchRefreshAgain = true;
            return;
        }
        SetFirstLaunchStatus(status);
    }

    /// <summary>
    /// This window's own launch result for the attempt's folder session, which
    /// the store may not show yet. Attempts without a folder session get none.
    /// </summary>
    private FolderAgentLaunchResult? EffectiveLiveLaunch(OnboardingAttempt attempt)
    {
        // Only folder attempts that carry a folder session id can have a live launch here.
        if (!IsFolderAttempt(attempt) || attempt.FolderSessionId is not { } folderSessionId) return null;
        if (AiPanel?.PrimaryTabKeyForFolderSession(folderSessionId) is not null)
        {
            // An open primary tab for the session is proof the agent launched.
            NoteFirstLaunchStartedThisRun(attempt.Id);
            return FolderAgentLaunchResult.Launched;
        }
        // A live result left from another attempt is ignored, so a stale launch never vouches for
        // the current one.
        return _firstLaunchLiveResult is { AttemptId: var id } live && id == attempt.Id ? live.Launch : null;
    }

    /// <summary>
    /// Routing uses the status only when it belongs to the attempt now stored. Otherwise the
    /// attempt is reported as not checkable right now, not routed on another attempt's verdict.
    /// </summary>
    private async Task<FirstLaunchStatus> ReconcileForRoutingAsync()
    {
        await RefreshFirstLaunchAsync();
        var attempt = SetupStore.Current.Attempt;
        if (attempt is null) return FirstLaunchStatus.None;
        return FirstLaunchStatus.AttemptId == attempt.Id
            ? FirstLaunchStatus
            : FirstLaunchTracker.CouldNotCheckNow(attempt);
    }

    /// <summary>
    /// What routing a first launch did with what was asked. A cancelled ask
    /// and a refused launch ride along, so the caller has something to say.
    /// </summary>
    private async Task<FirstLaunchRunResult> RouteFirstLaunchAsync(FirstLaunchStatus status)
    {
        var attempt = SetupStore.Current.Attempt;
        // A status for a different attempt than the stored one is treated as no attempt, so a
        // stale status never opens a dialog.
        if (status.State is FirstLaunchState.None
            || attempt is null || status.AttemptId != attempt.Id)
        {
            return FirstLaunchRunResult.NoAttempt;
        }

        switch (status.State)
        {
            case FirstLaunchState.Starting:
            case FirstLaunchState.Held:
            case FirstLaunchState.StartAgent:
            case FirstLaunchState.Uncertain:
            case FirstLaunchState.Confirmed:
                // The reserved workspace shows no matter what the agent did.
                return await ShowReservedWorkspaceAsync(attempt, status);

            case FirstLaunchState.NoWorkspace:
                var target = await TargetOfAsync(attempt);
                // The retry editor needs a target. Without one, the first-launch target is
                // cleared.
                if (target is null) return await ClearFirstLaunchTargetAsync(attempt);
                var ask = await ShowOnboardingCreateAsync(
                    target, attempt.AgentKind, OnboardingCreateIntent.Retry, replacing: attempt);
                return ask;

            case FirstLaunchState.WorkspaceGone:
                return await ClearFirstLaunchTargetAsync(attempt);

            case FirstLaunchState.Refused:
                await ShowErrorDialogAsync(
                    "Couldn't start your first agent",
                    status.Reason ?? "The folder session can't start its agent right now.");
                return FirstLaunchRunResult.Refused;

            case FirstLaunchState.Failed:
                var failedTarget = await TargetOfAsync(attempt);
                var project = failedTarget?.DisplayName ?? "the project";
                var start = await this.ConfirmAsync(c => c.ConfirmRestartFirstAgentAsync(
                    new FirstLaunchFailurePrompt(project, status.Reason)));
                // Declining the prompt and a restart that returns null both end as LaunchFailed;
                // only a restart that returns a result counts as shown.
                if (start)
                {
                    start = await RestartFirstAgentAsync() is not null;
                }
                if (start) return FirstLaunchRunResult.TerminalShown;
                return FirstLaunchRunResult.LaunchFailed;

            case FirstLaunchState.NeedsRecovery:
                ShowFirstLaunchFolderPage(attempt, status.FolderSessionId);
                return FirstLaunchRunResult.LaunchFailed;

            case FirstLaunchState.CheckFailed:
                return await RouteCheckFailedAsync(attempt, status);

            default:
                return FirstLaunchRunResult.NoAttempt;
        }
    }

    /// <summary>
    /// A failed check: the evidence is missing or unreadable. The user can try
    /// the check again, start over with another agent, or open the project.
    /// </summary>
    private async Task<FirstLaunchRunResult> RouteCheckFailedAsync(
        OnboardingAttempt attempt, FirstLaunchStatus status)
    {
        var target = await TargetOfAsync(attempt);
        var choice = await this.ConfirmAsync(c => c.ConfirmFirstLaunchCheckFailedAsync(
            new FirstLaunchCheckPrompt(target?.DisplayName ?? "the project", status.Reason,
                IsStandaloneAttempt(attempt))));
        if (choice is { } answered)
        {
            switch (answered)
            {
                case FirstLaunchCheckChoice.TryAgain:
                    // Try again reconciles afresh and routes again. Each retry that fails again
                    // prompts once more, so the recursion is bounded only by the user's choices.
                    var fresh = await ReconcileForRoutingAsync();
                    return await RouteFirstLaunchAsync(fresh);
                case FirstLaunchCheckChoice.StartOver:
                    return await StartOverWithAnotherAgentAsync();
                case FirstLaunchCheckChoice.OpenProject:
                    OpenFirstLaunchProject(attempt);
                    break;
            }
        }
        // Opening the project and dismissing the prompt both still report CheckFailed.
        return FirstLaunchRunResult.CheckFailed;
    }

    /// <summary>
    /// Shows the reserved first workspace without an agent press: the row the
    /// attempt placed, or its already visible standalone session, with that
    /// session's primary panel.
    /// </summary>
    private async Task<FirstLaunchRunResult> ShowReservedWorkspaceAsync(
        OnboardingAttempt attempt, FirstLaunchStatus status)
    {
        if (AiPanel is null) return FirstLaunchRunResult.NoOwner;
        if (HasStandaloneSession(attempt))
        {
            var standalone = FindStandaloneSessionById(attempt.StandaloneSessionId);
            // A session not found may only be missing from a stale tree, so the tree is refreshed
            // once and searched again before giving up.
            if (standalone is null)
            {
                await RefreshAsync();
                standalone = FindStandaloneSessionById(attempt.StandaloneSessionId);
            }
            // A standalone session still missing after the refresh means the evidence is absent,
            // so this reports CheckFailed rather than LaunchFailed.
            if (standalone is null) return FirstLaunchRunResult.CheckFailed;
            if (!EnterStandaloneSession(standalone)) return FirstLaunchRunResult.LaunchFailed;
            await OpenStandaloneSessionAgentAsync(standalone,
                () => AiPanel.ShowWorkspaceAsync(standalone.Path, null));
            // The result depends on whether the primary tab could be selected, not on whether the
            // agent opened.
            return AiPanel.SelectPrimaryTab(standalone.Path)
                ? FirstLaunchRunResult.TerminalShown
                : FirstLaunchRunResult.LaunchFailed;
        }

        if (IsFolderAttempt(attempt))
        {
            var session = FindFolderSessionById(status.FolderSessionId);
            if (session is null)
            {
                await RefreshAsync();
                session = FindFolderSessionById(status.FolderSessionId);
            }
            if (session is null || !EnterFolderSession(session)) return FirstLaunchRunResult.LaunchFailed;
            await AiPanel.ShowFolderSessionAsync(session.Id, session.Path);
            // Folder sessions carry the review too, so at first launch it is
            // revealed as well.
            if (_folderReview is not null)
            {
                AiPanel.RevealGitTab();
            }
            if (AiPanel.SelectPrimaryTab(session.Path))
            {
                return FirstLaunchRunResult.TerminalShown;
            }
            // A launch that opened without showing the agent says so through
            // the refusal dialog. Awaited, so the refusal lands before the
            // live result is read.
            await FolderRefusalDialogTask;
            // A refusal recorded for this attempt wins. Anything else that opened without the
            // agent tab counts as held.
            return _firstLaunchLiveResult is { } live && live.AttemptId == attempt.Id
                && live.Launch.Disposition == FolderAgentLaunchDisposition.Refused
                ? FirstLaunchRunResult.Refused
                : FirstLaunchRunResult.Held;
        }

        var path = status.WorkspacePath;
        // Repository attempts find their row by the verdict's path, so with no path there is
        // nothing to show.
        if (path is null) return FirstLaunchRunResult.CheckFailed;
        var node = FindReservedWorktreeNode(path);
        if (node is null)
        {
            await RefreshAsync();
            node = FindReservedWorktreeNode(path);
        }
        if (node is null) return FirstLaunchRunResult.CheckFailed;
        SelectWorkspace(node);
        await AiPanel.ShowWorkspaceAsync(node.Path, attempt.TargetId);
        return AiPanel.SelectPrimaryTab(node.Path)
            ? FirstLaunchRunResult.TerminalShown
            : FirstLaunchRunResult.LaunchFailed;
    }

    internal Func<Task<OnboardingCreateStatusFacts>>? CreateStatusFactsReader { get; set; }

    private async Task<OnboardingCreateStatusFacts> ReadCreateStatusFactsAsync()
    {
        // A supplied reader replaces detection entirely, including the time limit and the
        // exception handling below.
        if (CreateStatusFactsReader is { } supplied) return await supplied();
        var scopes = _scopeFactory;
        if (scopes is null) return OnboardingCreateStatusFacts.Unknown;
        // Off the UI thread and bounded, so a first open never waits on a
        // slow scan.
        var detect = Task.Run(async () =>
        {
            try
            {
                return await DetectCreateStatusFactsAsync(scopes);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Reading the first launch's status facts failed");
                return OnboardingCreateStatusFacts.Unknown;
            }
        });
        // On timeout the detection task keeps running, and its result is dropped. Unknown lets the
        // dialog claim no facts.
        if (await Task.WhenAny(detect, Task.Delay(CreateStatusFactsWait)) == detect)
        {
            return await detect;
        }
        _logger?.LogInformation(
            "The first launch's status facts were not ready in time; the dialog claims none");
        return OnboardingCreateStatusFacts.Unknown;
    }

    private async Task<FirstLaunchRunResult> ShowOnboardingCreateAsync(
        Zensavex.App.ViewModels.Onboarding.SetupTarget target, string agentKind,
        OnboardingCreateIntent intent, OnboardingAttempt? replacing)
    {
        if (AiPanel is null || !HasFirstLaunchDialogOwner()) return FirstLaunchRunResult.NoOwner;

        // The target is re-found in the current tree before the editor opens,
        // so a row that vanished meanwhile is caught here rather than deep
        // inside the create.
        FolderNodeViewModel? folder = null;
        if (string.Equals(target.Kind, "folder", StringComparison.Ordinal))
        {
            folder = AllFolders.FirstOrDefault(f => f.Id == target.Id);
            if (folder is null)
            {
                await RefreshAsync();
                folder = AllFolders.FirstOrDefault(f => f.Id == target.Id);
            }
            // A folder that is gone even after a refresh clears the target, and the editor never
            // opens.
            if (folder is null) return await ClearFirstLaunchTargetAsync(replacing);
        }
        else if (!target.IsNoProject && AllRepositories.All(r => r.Id != target.Id))
        {
            await RefreshAsync();
            if (AllRepositories.All(r => r.Id != target.Id))
            {
                return await ClearFirstLaunchTargetAsync(replacing);
            }
        }

        Guid? savedId = null;
        Exception? createFailure = null;
        var mode = new OnboardingCreateMode(
            intent, agentKind,
            target.IsNoProject ? StarterTask.NoProject : StarterTask.FirstWorkspace,
            await ReadCreateStatusFactsAsync(), replacing,
            async (reservation, dialogResult, task) =>
            {
                // The attempt id is known only once the dialog saves. If it never saves, savedId
                // stays null and the run reports Cancelled.
                savedId = await SaveFirstLaunchAttemptAsync(
                    reservation, target, dialogResult, task, intent, replacing);
            },
            SaveFirstLaunchDraftAsync,
            ex => createFailure = ex);

        var draft = SetupStore.Current.Task;
        if (target.IsNoProject && StarterTask.IsCodebaseStarter(draft))
        {
            // The No Project target has no codebase to work on.
            draft = "";
        }
        string? created = null;
        FolderSessionLaunchOutcome? outcome = null;
        // Folder links go through the repository path for both creating and finishing. Only
        // isolated folder sessions yield a launch outcome.
        var folderLink = folder is not null && !IsolatedFolderSessions;
        try
        {
            if (target.IsNoProject)
            {
                created = await CreateWorkspaceAndFocusAsync(
                    repositoryId: null, seedPrompt: draft, onboarding: mode);
            }
            else if (folder is null)
            {
                created = await CreateWorkspaceAndFocusAsync(
                    repositoryId: target.Id, seedPrompt: draft, onboarding: mode);
            }
            else if (folderLink)
            {
                created = await CreateFolderLinkSessionAndFocusAsync(folder, draft, mode);
            }
            else
            {
                outcome = await CreateFolderSessionAndFocusAsync(folder, draft, mode);
            }
        }
        finally
        {
            // A throw above must not leave the attempt marked as being created.
            _firstLaunchCreateInFlight = null;
        }
        var attemptId = savedId ?? (Guid?)null;
        if (attemptId is null) return FirstLaunchRunResult.Cancelled;
        // No-project and folder-link creates return a path that the verdict may not know yet, so
        // it fills the binding's empty path. This applies only when the binding is for this
        // attempt.
        if ((target.IsNoProject || folderLink) && created is not null
            && _firstLaunchBinding is { } needsWorkspace
            && needsWorkspace.WorkspacePath is null && needsWorkspace.AttemptId == attemptId.Value)
        {
            _firstLaunchBinding = needsWorkspace with { WorkspacePath = created };
        }

        // The refresh that follows runs whatever the outcome, so the shown status matches the
        // attempt as it was saved.
        var result = folder is null || folderLink
            ? await AfterRepositoryCreateAsync(attemptId.Value, created, createFailure)
            : await AfterFolderCreateAsync(attemptId.Value, outcome);
        await RefreshFirstLaunchAsync();
        return result;
    }

    private async Task SaveFirstLaunchDraftAsync(string task)
    {
        try
        {
            await SetupStore.WriteAsync(new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["onboarding.setup.task"] = task,
            });
        }
        catch (Exception ex)
        {
            // A failed save only loses the draft task; Cancel still goes ahead.
            _logger?.LogWarning(ex, "Keeping the first launch's task after Cancel failed");
        }
    }

    private async Task<FirstLaunchRunResult> AfterRepositoryCreateAsync(
        Guid attemptId, string? path, Exception? failure)
    {
        // A null path with no recorded failure means the user closed the editor.
        if (path is null) return failure is null ? FirstLaunchRunResult.Cancelled : FirstLaunchRunResult.CreateFailed;
        await TryUpdateAttemptAsync(attemptId, a => a with { CreatedAtUtc = DateTime.UtcNow, Replaced = null });
        return FirstLaunchRunResult.TerminalShown;
    }

    private async Task<FirstLaunchRunResult> AfterFolderCreateAsync(
        Guid attemptId, FolderSessionLaunchOutcome? outcome)
    {
        switch (outcome?.Kind)
        {
            case FolderSessionLaunchOutcomeKind.Created:
                // Without a recorded launch result, the agent either launched
                // or is held until the workspace is visible.
                var launch = outcome.Launch
                    ?? (outcome.AgentLaunched
                        ? FolderAgentLaunchResult.Launched
                        : FolderAgentLaunchResult.Held("waiting for the workspace to be visible"));
                await TryUpdateAttemptAsync(attemptId,
                    a => a with { CreatedAtUtc = DateTime.UtcNow, Replaced = null, Disposition = launch.RecordedDisposition });
                _firstLaunchLiveResult = (attemptId, launch);
                switch (launch.Disposition)
                {
                    case FolderAgentLaunchDisposition.Launched:
                        var opened = outcome.WorkspaceRoot;
                        if (opened is not null)
                        {
                            // The return does not depend on whether selecting the tab succeeds.
                            AiPanel?.SelectPrimaryTab(opened);
                        }
                        return FirstLaunchRunResult.TerminalShown;
                    case FolderAgentLaunchDisposition.Held:
                        return FirstLaunchRunResult.Held;
                    case FolderAgentLaunchDisposition.Refused:
                        // The dialog shows its own message before the result
                        // is reported.
                        await FolderRefusalDialogTask;
                        return FirstLaunchRunResult.Refused;
                    default:
                        return FirstLaunchRunResult.LaunchFailed;
                }
            case FolderSessionLaunchOutcomeKind.Failed:
                // A failure that left the session needing recovery still marks
                // the attempt as created.
                if (outcome.LeftNeedsRecovery)
                {
                    // Clearing the disposition keeps the stored state from showing a launch for a
                    // session that needs recovery.
                    await TryUpdateAttemptAsync(attemptId,
                        a => a with { CreatedAtUtc = DateTime.UtcNow, Replaced = null, Disposition = null });
                }
                return FirstLaunchRunResult.CreateFailed;
            default:
                // A null outcome or an unknown kind counts as a cancelled create.
                return FirstLaunchRunResult.Cancelled;
        }
    }

}
