/*
 * Follows one onboarding Attempt from the setup store through its first agent launch and keeps the
 * first-launch strip in the AI panel in step with it. A binding tuple of attempt id, directory,
 * folder session id and standalone session id ties this window to that Attempt. Tab-added events,
 * launch refusals and removals lead to RefreshFirstLaunchAsync, and a positive agent status on the
 * bound workspace's primary tab confirms the Attempt in the store. SetFirstLaunchStatus stores a
 * new status, resyncs the strip and raises FirstLaunchStatusChanged. The strip is built on first
 * need and wired to the relay commands declared here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Onboarding;
using Zensavex.App.Services.Onboarding;
using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Domain.Entities;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The first-launch surface on the main window: binds to the setup store's Attempt
/// and hosts the strip and its actions.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Reads the agent CLI state once and checks both agents side by side for the
    /// create dialog: whether the Codex plugin is installed, and per Claude config
    /// directory whether its plugin is installed and current.
    /// </summary>
    internal static async Task<OnboardingCreateStatusFacts> DetectCreateStatusFactsAsync(
        IServiceScopeFactory scopes, CancellationToken cancellationToken = default)
    {
        // The CLI status and harness presence are read once in a short-lived scope, and the same
        // values are handed to both detectors.
        CliInstallStatus cliStatus;
        InstalledHarnesses installed;
        using (var scope = scopes.CreateScope())
        {
            cliStatus = scope.ServiceProvider.GetRequiredService<ICliInstaller>().GetStatus();
            // AgentCliPresence is optional; when it is not registered, the probe result falls back
            // to InstalledHarnesses.Unknown.
            installed = scope.ServiceProvider.GetService<AgentCliPresence>()?.Probe() ?? InstalledHarnesses.Unknown;
        }
        // Both detections start before either is awaited, so they run concurrently; after WhenAll
        // the later awaits only read results that are already complete.
        var claude = AgentStatusDetector.DetectAsync("claude", scopes, cliStatus, installed, cancellationToken);
        var codex = AgentStatusDetector.DetectAsync("codex", scopes, cliStatus, installed, cancellationToken);
        await Task.WhenAll(claude, codex);
        var codexCheck = (await codex).Check;
        // Codex counts as installed only if its check succeeded, reported the plugin installed,
        // and the plugin check did not fail; any missing piece yields false.
        bool codexInstalled = codexCheck is { Succeeded: true, Codex.Plugin: { PluginInstalled: true } plugin }
            && !plugin.PluginCheckFailed;
        // Keys are normalized Claude home directories compared ordinally, and a value is true only
        // when that home's plugin is installed with no update available. Two config dirs that
        // normalize to the same home leave the later target's value. A failed Claude check leaves
        // the dictionary empty.
        var byConfigDir = new Dictionary<string, bool>(StringComparer.Ordinal);
        if ((await claude).Check is { Succeeded: true, Claude: { } claudeCheck })
        {
            foreach (var target in claudeCheck.Targets)
            {
                byConfigDir[WorkspacePathMatcher.Normalize(ClaudePaths.HomeFor(target.ConfigDir))] =
                    target.Status is { PluginInstalled: true, UpdateAvailable: false };
            }
        }
        return new OnboardingCreateStatusFacts(codexInstalled, byConfigDir);
    }

    /// <summary>
    /// A positive status from the bound workspace's primary tab confirms the
    /// unconfirmed Attempt this window is bound to.
    /// </summary>
    internal void TryConfirmFirstLaunchFromEvent(AgentStatusEvent e)
    {
        // Without a binding or an AI panel there is no primary tab to match the event against.
        if (_firstLaunchBinding is not { } binding || AiPanel == null)
        {
            return;
        }
        var (attemptId, _, folderSessionId, _) = binding;
        var attempt = SetupStore.Current.Attempt;
        // Only the Attempt this window is bound to can be confirmed, and only while it is still
        // unconfirmed; stale or already confirmed Attempts are ignored.
        if (attempt == null || attempt.ConfirmedAtUtc.HasValue || attempt.Id != attemptId)
        {
            return;
        }
        if (string.IsNullOrEmpty(e.TabId) || !FirstLaunchTracker.IsPositive(e))
        {
            return;
        }
        // The primary tab is looked up by directory when one is known, either stored or resolved
        // through the standalone session. Otherwise it is looked up by folder session, and with
        // neither the event is dropped.
        var dir = BoundDirectory(binding);
        string? primaryTab = dir != null
            ? AiPanel.PrimaryTabKeyFor(dir)
            : folderSessionId is { } sessionId
                ? AiPanel.PrimaryTabKeyForFolderSession(sessionId)
                : null;
        // Example: if the bound directory's primary tab key is "t1", an event with TabId "t1" goes
        // on to confirm and one with "t2" returns here.
        if (primaryTab == null || !string.Equals(primaryTab, e.TabId, StringComparison.Ordinal))
        {
            return;
        }
        // Fire and forget: ConfirmAttemptAsync catches and logs its own store failures.
        _ = ConfirmAttemptAsync(attemptId);
    }

    private async Task<bool> ConfirmAttemptAsync(Guid attemptId)
    {
        bool confirmed;
        try
        {
            // One store call stamps ConfirmedAtUtc and writes "completed" as the setup state; the
            // returned flag says whether the store applied the change.
            confirmed = await SetupStore.UpdateAttemptAsync(attemptId,
                a => a with { ConfirmedAtUtc = DateTime.UtcNow },
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["onboarding.setup.state"] = "completed",
                });
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Confirming the first launch failed");
            return false;
        }
        if (confirmed)
        {
            _logger?.LogInformation("First launch confirmed");
            // The visible status moves to Confirmed only if it still names this Attempt and is not
            // already Confirmed, which avoids a redundant strip sync and change event.
            if (FirstLaunchStatus.AttemptId == attemptId &&
                FirstLaunchStatus.State != FirstLaunchState.Confirmed)
            {
                SetFirstLaunchStatus(FirstLaunchStatus with { State = FirstLaunchState.Confirmed, Reason = null });
            }
        }
        return confirmed;
    }

    /// <summary>
    /// A primary tab opened somewhere: a standalone session's folder fills in the binding's
    /// directory, and a tab in the bound workspace refreshes the first launch.
    /// </summary>
    private void OnFirstLaunchPrimaryTabAdded(string dir)
    {
        if (_firstLaunchBinding is not { } binding || AiPanel == null)
        {
            return;
        }
        // For a standalone session boundDir starts null. The first primary tab opened in that
        // session's folder fills it in, and the binding is rewritten so later events can match by
        // path.
        var (attemptId, boundDir, folderSessionId, standaloneSessionId) = binding;
        if (boundDir == null && standaloneSessionId is { } sessionId && IsStandaloneFolderOf(dir, sessionId))
        {
            boundDir = dir;
            _firstLaunchBinding = (attemptId, boundDir, folderSessionId, standaloneSessionId);
        }
        // A tab matches if its path equals the bound directory (ignoring case except on Linux) or
        // if its folder session is the bound one.
        bool matches = boundDir != null && SameWorkspacePath(boundDir, dir)
            || folderSessionId is { } folderSession && AiPanel.FolderSessionIdFor(dir) == folderSession;
        if (matches)
        {
            _ = RefreshFirstLaunchAsync();
        }
    }

    /// <summary>
    /// Prefers the directory stored in the binding, then the standalone session's recorded path;
    /// null when neither is available.
    /// </summary>
    private string? BoundDirectory(
        (Guid AttemptId, string? Directory, Guid? FolderSessionId, Guid? StandaloneSessionId) binding)
    {
        if (binding.Directory != null)
        {
            return binding.Directory;
        }
        if (binding.StandaloneSessionId is not { } sessionId)
        {
            return null;
        }
        return FindStandaloneSessionById(sessionId)?.Path;
    }

    /// <summary>
    /// The last path segment, after a trailing separator is trimmed, must equal the session's key.
    /// The whole path must also equal, ordinally, either the panel's standalone root or the
    /// session's recorded path.
    /// </summary>
    private bool IsStandaloneFolderOf(string dir, Guid sessionId)
    {
        if (!string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(dir)),
                StandaloneSession.KeyFor(sessionId), StringComparison.Ordinal))
        {
            return false;
        }
        return string.Equals(AiPanel?.StandaloneRoot, dir, StringComparison.Ordinal)
            || string.Equals(FindStandaloneSessionById(sessionId)?.Path, dir, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only a refusal for the bound folder session is recorded, as a Refused live result tagged
    /// with the bound attempt id.
    /// </summary>
    private void NoteFirstLaunchRefusal(FolderSessionLaunchRefusal refusal)
    {
        if (_firstLaunchBinding is not { } binding)
        {
            return;
        }
        var (attemptId, _, folderSessionId, _) = binding;
        if (folderSessionId is not { } sessionId || refusal.SessionId != sessionId)
        {
            return;
        }
        _firstLaunchLiveResult = (attemptId, FolderAgentLaunchResult.Refused(refusal.Message, null));
        // The refresh waits for the refusal dialog task so the status update comes after the
        // dialog. An error from the dialog is logged at debug level and does not stop the refresh.
        _ = RefreshFirstLaunchAfterAsync(FolderRefusalDialogTask);
    }

    private async Task RefreshFirstLaunchAfterAsync(Task before)
    {
        try
        {
            await before;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "The refusal dialog ended with an error");
        }
        await RefreshFirstLaunchAsync();
    }

    private void RefreshFirstLaunchAfterRemoval()
    {
        // Only an unconfirmed Attempt is re-evaluated after a removal; a confirmed or missing one
        // is left alone.
        if (SetupStore.Current.Attempt is { ConfirmedAtUtc: null })
        {
            _ = RefreshFirstLaunchAsync();
        }
    }

    private async Task<FirstLaunchRunResult> ClearFirstLaunchTargetAsync(OnboardingAttempt? attempt)
    {
        // An empty target plus step "project" sends setup back to choosing a project.
        var clear = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["onboarding.setup.target"] = "",
            ["onboarding.setup.step"] = "project",
        };
        try
        {
            // With an Attempt the clear goes through ClearAttemptAsync for its id; otherwise only
            // the two keys are written.
            if (attempt != null)
            {
                await SetupStore.ClearAttemptAsync(attempt.Id, clear);
            }
            else
            {
                await SetupStore.WriteAsync(clear);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Clearing the first launch's target failed");
        }
        // The local binding and live result are dropped even if the store write failed, the status
        // is recomputed, and TargetCleared is returned in every case.
        _firstLaunchBinding = null;
        _firstLaunchLiveResult = null;
        await RefreshFirstLaunchAsync();
        return FirstLaunchRunResult.TargetCleared;
    }

    /// <summary>
    /// Kinds are checked as standalone, then folder, and anything else is treated as a repository;
    /// a target that no longer exists is skipped without a message.
    /// </summary>
    private void OpenFirstLaunchProject(OnboardingAttempt attempt)
    {
        if (IsStandaloneAttempt(attempt))
        {
            var session = FindStandaloneSessionById(attempt.StandaloneSessionId);
            if (session != null)
            {
                _ = SelectStandaloneSessionAsync(session);
            }
            return;
        }
        if (IsFolderAttempt(attempt))
        {
            var folder = AllFolders.FirstOrDefault(f => f.Id == attempt.TargetId);
            if (folder != null)
            {
                SelectFolder(folder);
            }
            return;
        }
        var repository = AllRepositories.FirstOrDefault(r => r.Id == attempt.TargetId);
        if (repository != null)
        {
            SelectRepository(repository);
        }
    }

    private void ShowFirstLaunchFolderPage(OnboardingAttempt attempt, Guid? sessionId)
    {
        // The folder comes from the session when that is found, otherwise from the attempt's
        // target id; with neither, nothing is shown.
        var session = FindFolderSessionById(sessionId);
        var folder = session?.Folder ?? AllFolders.FirstOrDefault(f => f.Id == attempt.TargetId);
        if (folder == null)
        {
            return;
        }
        // The folder page is shown first, then the folder is selected and the page is bound to it
        // and the session; sidebar highlights are updated last, after the selection changed.
        ShowFolderPage();
        SelectFolderCore(folder);
        ShowFolderPageFor(folder, session);
        UpdateSidebarHighlights();
    }

    private async Task<SetupTarget?> TargetOfAsync(OnboardingAttempt attempt)
    {
        // A missing target gets one RefreshAsync and a second lookup; null after that means the
        // target is not in the reloaded lists.
        var target = FindTarget(attempt);
        if (target == null)
        {
            await RefreshAsync();
            target = FindTarget(attempt);
        }
        return target;
    }

    private SetupTarget? FindTarget(OnboardingAttempt attempt)
    {
        // Standalone Attempts map to SetupTarget.NoProject with no lookup. Folder and repository
        // Attempts need their target still present in AllFolders or AllRepositories.
        if (IsStandaloneAttempt(attempt))
        {
            return SetupTarget.NoProject;
        }
        if (IsFolderAttempt(attempt))
        {
            var folder = AllFolders.FirstOrDefault(f => f.Id == attempt.TargetId);
            if (folder == null)
            {
                return null;
            }
            return new SetupTarget("folder", folder.Id, folder.DisplayName);
        }
        var repository = AllRepositories.FirstOrDefault(r => r.Id == attempt.TargetId);
        if (repository == null)
        {
            return null;
        }
        return new SetupTarget("repository", repository.Id, repository.DisplayName);
    }

    /// <summary>
    /// Scans every repository's worktrees for the first whose path matches under SameWorkspacePath.
    /// </summary>
    private WorktreeNodeViewModel? FindReservedWorktreeNode(string path) =>
        AllRepositories
            .SelectMany(r => r.Worktrees)
            .FirstOrDefault(w => SameWorkspacePath(w.Path, path));

    /// <summary>
    /// Both paths are normalized first, then compared ordinally on Linux and case-insensitively on
    /// other systems.
    /// </summary>
    private static bool SameWorkspacePath(string a, string b) =>
        string.Equals(WorkspacePathMatcher.Normalize(a), WorkspacePathMatcher.Normalize(b),
            OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    private static bool IsFolderAttempt(OnboardingAttempt attempt) =>
        string.Equals(attempt.TargetKind, "folder", StringComparison.Ordinal);

    private static bool IsStandaloneAttempt(OnboardingAttempt attempt) =>
        OnboardingTargetKinds.IsNone(attempt.TargetKind);

    private static bool IsIsolatedFolderAttempt(OnboardingAttempt attempt) =>
        IsFolderAttempt(attempt) && !HasStandaloneSession(attempt);

    private static bool IsRepositoryAttempt(OnboardingAttempt attempt) =>
        string.Equals(attempt.TargetKind, "repository", StringComparison.Ordinal);

    /// <summary>
    /// A new scope is created on each call; the result is false when there is no scope factory, no
    /// dialog service, or no owner.
    /// </summary>
    private bool HasFirstLaunchDialogOwner()
    {
        if (_scopeFactory == null)
        {
            return false;
        }
        using var scope = _scopeFactory.CreateScope();
        return scope.ServiceProvider.GetService<IDialogService>() is { HasOwner: true };
    }

    /// <summary>
    /// Returns default(T), which is false for bool, when there is no scope factory or no confirm
    /// service, so the question is never asked.
    /// </summary>
    private async Task<T> ConfirmAsync<T>(Func<IConfirmDialogService, Task<T>> ask)
    {
        if (_scopeFactory == null)
        {
            return default!;
        }
        using var scope = _scopeFactory.CreateScope();
        var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
        return confirm != null ? await ask(confirm) : default!;
    }

    /// <summary>
    /// Passes null for extra state entries. Failures are logged and swallowed, so callers cannot
    /// tell whether the update was applied.
    /// </summary>
    private async Task TryUpdateAttemptAsync(Guid attemptId, Func<OnboardingAttempt, OnboardingAttempt> change)
    {
        try
        {
            await SetupStore.UpdateAttemptAsync(attemptId, change, null);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Updating the first launch failed");
        }
    }

    private async Task LoadSetupForFirstLaunchAsync(bool force)
    {
        // The setup is reloaded once unless forced. The flag is set only after a successful
        // reload, so a failed read is retried on the next call.
        if (_firstLaunchSetupLoaded && !force)
        {
            return;
        }
        try
        {
            await SetupStore.ReloadAsync();
            _firstLaunchSetupLoaded = true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Reading the setup state for the first launch failed");
        }
    }

    private void SetFirstLaunchStatus(FirstLaunchStatus status)
    {
        FirstLaunchStatus = status;
        SyncFirstLaunchStrip();
        FirstLaunchStatusChanged?.Invoke();
    }

    [RelayCommand]
    private Task ConfirmFirstLaunchFromStripAsync() => ConfirmFirstLaunchAsync();

    [RelayCommand]
    private async Task RestartFirstAgentFromStripAsync()
    {
        // Choices are hidden only when the restart returned a result and the strip already exists.
        if (await RestartFirstAgentAsync() != null && _firstLaunchStrip is { } strip)
        {
            strip.ShowChoices = false;
        }
    }

    [RelayCommand]
    private async Task StartOverFromStripAsync()
    {
        // The flag blocks a second start-over while one is running; EndSetupHandoffAsync is
        // awaited in finally even when starting over throws.
        if (_setupHandoffActive)
        {
            return;
        }
        _setupHandoffActive = true;
        try
        {
            await StartOverWithAnotherAgentAsync();
        }
        finally
        {
            await EndSetupHandoffAsync();
        }
    }

    [RelayCommand]
    private async Task CopyFirstTaskAsync()
    {
        var task = SetupStore.Current.Attempt?.Task;
        // Nothing is copied when the Attempt has no task or the strip has no copy delegate; the
        // toast appears only after the copy completes.
        if (string.IsNullOrEmpty(task) || _firstLaunchStrip?.CopyText is not { } copy)
        {
            return;
        }
        try
        {
            await copy(task);
            Toasts.Show("Task copied");
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Copying the first launch's task failed");
        }
    }

    [RelayCommand]
    private async Task FixFirstAgentCliAsync()
    {
        await ShowOnboardingDialogAsync(OnboardingDialogMode.AgentsStandalone, "agents");
        // After the agents dialog closes, the strip re-reads whether the CLI is missing.
        _firstLaunchStrip?.RecheckCliMissing();
    }

    /// <summary>
    /// Brings the strip in line with the current first-launch status: created on first
    /// need, active only while the status names the store's live Attempt.
    /// </summary>
    private void SyncFirstLaunchStrip()
    {
        var status = FirstLaunchStatus;
        if (_firstLaunchStrip == null)
        {
            // The strip is created only once the AI panel exists and the status names an Attempt;
            // until then there is nothing to sync.
            if (AiPanel == null || status.AttemptId == null)
            {
                return;
            }
            _firstLaunchStrip = new FirstLaunchStripViewModel(
                ConfirmFirstLaunchFromStripCommand,
                RestartFirstAgentFromStripCommand,
                FixFirstAgentCliCommand,
                StartOverFromStripCommand,
                CopyFirstTaskCommand)
            {
                ReadCliMissing = IsFirstAgentCliMissing,
            };
            AiPanel.FirstLaunchStrip = _firstLaunchStrip;
        }
        var strip = _firstLaunchStrip;
        var attempt = SetupStore.Current.Attempt;
        // Live means the state is Starting, Failed or Uncertain and the status names the store's
        // current Attempt. Any other state, or a different Attempt, deactivates the strip.
        bool live = status.State is FirstLaunchState.Starting or FirstLaunchState.Failed or FirstLaunchState.Uncertain
            && attempt != null && attempt.Id == status.AttemptId;
        // Choices are reset when the status switches to another Attempt or stops being live, so a
        // new Attempt never inherits the previous Attempt's open choices.
        if (status.AttemptId != _firstLaunchStripAttemptId || !live)
        {
            strip.ShowChoices = false;
        }
        _firstLaunchStripAttemptId = status.AttemptId;
        if (!live || attempt == null)
        {
            strip.IsActive = false;
            return;
        }
        var kind = FirstLaunchAgentKind(attempt);
        strip.AgentName = FirstLaunchAgentName(kind);
        strip.AgentCommand = AiHarness.Find(kind)?.BaseCommand;
        strip.TaskText = attempt.Task;
        // Among live states, everything except Failed and Uncertain is Starting, so it maps to
        // Starting mode.
        strip.Mode = status.State switch
        {
            FirstLaunchState.Failed => FirstLaunchStripMode.Failed,
            FirstLaunchState.Uncertain => FirstLaunchStripMode.Uncertain,
            _ => FirstLaunchStripMode.Starting,
        };
        strip.FailureReason = status.State == FirstLaunchState.Failed ? status.Reason : null;
        // A failure opens the choices automatically; other states leave ShowChoices as it was.
        if (status.State == FirstLaunchState.Failed)
        {
            strip.ShowChoices = true;
        }
        strip.StartOverNote = HasStandaloneSession(attempt)
            ? "Starts a new session. This one stays in the sidebar."
            : "Makes a new workspace for the same project. This one stays in the sidebar.";
        strip.Directory = FirstLaunchStripDirectory(attempt, status);
        // The strip becomes active only when a directory could be resolved for it.
        strip.IsActive = strip.Directory != null;
    }

    private string? FirstLaunchStripDirectory(OnboardingAttempt attempt, FirstLaunchStatus status)
    {
        // A standalone session tries the session's path, then the status path, then the bound
        // directory, which is used only when the binding belongs to this Attempt.
        if (HasStandaloneSession(attempt))
        {
            var sessionPath = FindStandaloneSessionById(attempt.StandaloneSessionId)?.Path ?? status.WorkspacePath;
            if (sessionPath != null)
            {
                return sessionPath;
            }
            if (_firstLaunchBinding is not { } sessionBinding)
            {
                return null;
            }
            var (boundAttemptId, boundDirectory, _, _) = sessionBinding;
            return boundAttemptId == attempt.Id ? boundDirectory : null;
        }
        if (IsFolderAttempt(attempt))
        {
            // Folder Attempts prefer the status's folder session over the attempt's own, then fall
            // back to the status path.
            return FindFolderSessionById(status.FolderSessionId ?? attempt.FolderSessionId)?.Path
                ?? status.WorkspacePath;
        }
        var directory = status.WorkspacePath;
        if (directory == null && _firstLaunchBinding is { } binding)
        {
            (_, directory, _, _) = binding;
        }
        if (directory == null)
        {
            return null;
        }
        // When a worktree matches, its own spelling of the path is returned (matching ignores case
        // except on Linux); otherwise the directory is returned as given.
        return FindReservedWorktreeNode(directory)?.Path ?? directory;
    }

    /// <summary>
    /// A kind inferred from the harness command line takes precedence over the stored AgentKind.
    /// </summary>
    private static string FirstLaunchAgentKind(OnboardingAttempt attempt) =>
        AiHarness.InferKindFromCommandLine(attempt.HarnessCommand) ?? attempt.AgentKind;

    /// <summary>
    /// Known and catalog kinds get a product name; any other kind reads "your agent".
    /// </summary>
    private static string FirstLaunchAgentName(string kind) => kind switch
    {
        "claude" or "codex" or "opencode" or "antigravity" => AgentInstallHints.ProductNameFor(kind),
        _ when AiHarness.IsCatalogKind(kind) => AgentInstallHints.ProductNameFor(kind),
        _ => "your agent",
    };
}
