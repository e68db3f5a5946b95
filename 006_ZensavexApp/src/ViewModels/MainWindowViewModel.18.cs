using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Serilog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Domain;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    partial void OnSelectedActivityTabChanged(ActivityTab value)
    {
        // Any change sets this, whether from the user or from code such as the workspace selection
        // commands.
        _screenChosenSinceLaunch = true;
        if (AiPanel != null)
        {
            AiPanel.IsWorkspaceScreenShown = value == ActivityTab.Workspace;
        }

        UpdateSidebarHighlights();
        UpdateInboxOnScreen();
        if (value != ActivityTab.Workspace)
        {
            Onboarding.CloseTypeAndEnter();
        }

        if (value == ActivityTab.Repositories)
        {
            // Activation is fire-and-forget. Exceptions from these tasks are not observed here.
            _ = Dashboard.ActivateAsync();
        }

        if (value == ActivityTab.Skills)
        {
            _ = Skills.ActivateAsync();
        }

        if (value == ActivityTab.Automation)
        {
            // Automation is the only tab that returns early. Every other tab, including ones never
            // preceded by Automation, calls NotifyHidden.
            _automationProbedAt = DateTime.UtcNow;
            _ = Automation.ActivateAsync();
            return;
        }

        Automation.NotifyHidden();
    }


    partial void OnIsolatedFolderSessionsChanged(bool value) => ApplyIsolatedFolderSessionsVisibility();


    partial void OnShowAllStandaloneSessionsChanged(bool value) => SyncStandaloneSessionRows();


    private async Task ToggleSidebarAnimatedAsync()
    {
        // The browser is closed before either animation starts.
        IsBrowserOpen = false;
        if (IsSidebarExpanded)
        {
            IsSidebarAnimating = true;
            try
            {
                var stopwatch = Stopwatch.StartNew();
                while (stopwatch.Elapsed < SidebarAnimationDuration)
                {
                    // Elapsed is read again after the loop check, so it can pass the duration; the
                    // clamp keeps t within 0..1. With a 200 ms duration, 50 ms elapsed gives t =
                    // 0.25, a quarter of the way from the start width to the end width.
                    double t = Math.Clamp(stopwatch.Elapsed.TotalMilliseconds / SidebarAnimationDuration.TotalMilliseconds, 0d, 1d);
                    double width = Lerp(_rememberedExpandedWidth, IconRailWidth, t);
                    SetSidebarWidthForAnimation(width);
                    // Math.Min caps the interval at int.MaxValue before the cast, so a huge
                    // interval cannot wrap to a negative delay. Fractional milliseconds are
                    // truncated, so 16.67 ms waits 16 ms.
                    int waitMs = unchecked((int)Math.Min(int.MaxValue, SidebarAnimationFrameInterval.TotalMilliseconds));
                    await Task.Delay(waitMs);
                }

                // The loop exits before t reaches exactly 1, so the end width is set explicitly.
                SetSidebarWidthForAnimation(IconRailWidth);
            }
            finally
            {
                // The flag is cleared even if a width update throws, otherwise ToggleSidebar would
                // ignore every later press.
                IsSidebarAnimating = false;
            }

            // The expanded state flips only after the animation completes. If the animation
            // throws, this line is skipped and the state stays as it was.
            IsSidebarExpanded = false;
            WriteDebugTrace("ToggleSidebarCommand end collapsed");
        }
        else
        {
            IsSidebarAnimating = true;
            try
            {
                var stopwatch = Stopwatch.StartNew();
                while (stopwatch.Elapsed < SidebarAnimationDuration)
                {
                    double t = Math.Clamp(stopwatch.Elapsed.TotalMilliseconds / SidebarAnimationDuration.TotalMilliseconds, 0d, 1d);
                    double width = Lerp(IconRailWidth, _rememberedExpandedWidth, t);
                    SetSidebarWidthForAnimation(width);
                    int waitMs = unchecked((int)Math.Min(int.MaxValue, SidebarAnimationFrameInterval.TotalMilliseconds));
                    await Task.Delay(waitMs);
                }

                SetSidebarWidthForAnimation(_rememberedExpandedWidth);
            }
            finally
            {
                IsSidebarAnimating = false;
            }

            IsSidebarExpanded = true;
        }
    }


    private async Task<string?> ResolveCreationRootAsync(RepositoryNodeViewModel repository)
    {
        var organization = await _workspaceOrganizationPersistenceService.GetOrganizationAsync(repository.CanonicalPath);
        // With several roots the user picks one. The first root is preselected only when it is not
        // blank, and whatever the dialog returns is used as is.
        if (organization.CreationRoots.Count > 1)
        {
            var primaryRoot = organization.CreationRoots[0]?.Trim();
            var selectedRoot = await ShowBranchNameDialogAsync(
                "New Workspace",
                "Go",
                string.IsNullOrWhiteSpace(primaryRoot) ? null : primaryRoot,
                creationRootOptions: organization.CreationRoots);
            return selectedRoot;
        }

        // With zero or one root, the first non-blank trimmed root is used, or null when there is
        // none.
        return organization.CreationRoots
            .Select(static root => root?.Trim())
            .FirstOrDefault(static root => !string.IsNullOrWhiteSpace(root));
    }

    private async Task CreateWorkspaceAtRootAsync(RepositoryNodeViewModel repository, string? managerName, string rootPath, string? harness)
    {
        string? result;
        if (_lineEvaluator.IsLocal())
        {
            try
            {
                result = await _repositoryActionsService.CreateAgentWorkspaceAsync(repository.CanonicalPath, managerName, rootPathOverride: rootPath);
            }
            catch (Exception ex)
            {
                WriteDebugTrace($"CreateAgentWorkspaceCommand failed for '{repository.CanonicalPath}': {ex}");
                // A local failure becomes a message string, so it reaches the same error dialog as
                // a reported error.
                result = $"Workspace creation failed: {ex.Message}";
            }
        }
        else
        {
            result = await HandleLineValidationResultAsync(await _lineEvaluator.CreateAgentWorkspaceAsync(repository.CanonicalPath, managerName, rootPathOverride: rootPath), repository);
            // A null from HandleLineValidationResultAsync ends the command here. A blank string
            // falls through to the check below instead.
            if (result == null)
            {
                return;
            }
        }

        // A blank result means nothing was created and nothing is shown.
        if (string.IsNullOrWhiteSpace(result))
        {
            WriteDebugTrace($"CreateAgentWorkspaceCommand produced no workspace for '{repository.CanonicalPath}'.");
            return;
        }

        var afterCreateAction = await _actionsPersistenceService.GetAfterNewWorkspaceCreateAsync();
        // The result is trimmed before it is used as a path or shown as a message.
        var createdPath = result.Trim();
        WriteDebugTrace($"CreateAgentWorkspaceCommand result repo='{repository.CanonicalPath}', path='{createdPath}', afterCreateAction='{afterCreateAction}', harnessA='{harness}'.");
        // Error text comes back in the same string as a created path. LooksLikeErrorResult is the
        // only thing that tells them apart.
        if (LooksLikeErrorResult(createdPath))
        {
            WriteDebugTrace($"CreateAgentWorkspaceCommand treating result as error repo='{repository.CanonicalPath}' message='{createdPath}'.");
            await _dialogService.ShowMessageAsync("New Workspace", createdPath);
        }
        else
        {
            var isLocalHandoff = ShouldAutoOpenAfterWorkspaceCreate(afterCreateAction);

            // An explicit harness takes precedence over the repository default.
            var effectiveHarness = (harness is not null)
                ? AgentHarnessCatalog.ResolveHarnessId(harness)
                : ResolveRepositoryDefaultHarness(repository);

            var workspaceBootstrap = "";
            // The bootstrap command is built only when this is not a local handoff; otherwise it
            // stays empty.
            if (!isLocalHandoff)
            {
                workspaceBootstrap = BuildAdditionalWorkspaceCreationCommand(repository, effectiveHarness, afterCreateAction, null);
            }

            // Local resources are prepared only when there is a bootstrap command to run.
            if (!string.IsNullOrWhiteSpace(workspaceBootstrap))
            {
                await _cloudLocalWorkspacePreparationService.EnsureLocalWorkspaceResourcesAsync(repository.CanonicalPath, createdPath, effectiveHarness);
            }

            // The sidebar refresh comes before navigation. The bootstrap is queued only when
            // auto-navigation happens, and after it.
            await RefreshSidebarFromCacheAsync();
            if (ShouldAutoNavigateAfterCreate(afterCreateAction))
            {
                await NavigateToWorktreePathAsync(repository.CanonicalPath, createdPath);
                QueueWorkspaceBootstrapCommand(createdPath, workspaceBootstrap, repository.CanonicalPath);
            }
            WriteDebugTrace($"CreateAgentWorkspaceCommand refreshed sidebar repo='{repository.CanonicalPath}', path='{createdPath}'.");
        }
    }


    [RelayCommand]
    private async Task DeleteAgentWorkspaceAsync(WorktreeNodeViewModel? worktree)
    {
        if (worktree == null)
        {
            WriteDebugTrace("DeleteAgentWorkspaceCommand ignored because worktree is null.");
            return;
        }

        await DeleteAgentWorkspaceServiceAsync(worktree, forceDelete: false);
    }

}
