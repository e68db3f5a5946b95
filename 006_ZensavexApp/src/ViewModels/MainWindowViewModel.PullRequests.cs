using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.App.Services;
using Zensavex.App.Services.Telemetry;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Domain.Dto;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{


    public event EventHandler? ClaudeCodePluginUpdatePromptRequested;

    private void OnCreatePrRequested(
        object? sender,
        CreatePrRequestedEventArgs e)
    {
        // The detail view that raised the event wins; the current worktree detail is the fallback,
        // and with neither there is nothing to submit to.
        var detail = sender as WorktreeDetailViewModel ?? _worktreeDetail;
        if (detail is null)
        {
            return;
        }

        // Opening a dialog can await the database, and the request events fire
        // outside the UI thread's SynchronizationContext — marshal the whole
        // thing onto the dispatcher.
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                if (_dialogService is null)
                {
                    return;
                }

                // The title step: when an agent CLI is available the dialog
                // offers a "Generate title" row — the generator and the resolved
                // agent captured here so the dialog need not know about harnesses
                // or DI scopes.
                var dialogVm = new CreatePrDialogViewModel(
                    e.HeadBranch,
                    e.DefaultBaseBranch,
                    e.Title,
                    e.Body,
                    BuildPrTitleGeneration(e),
                    e.BaseBranchNote);
                var confirmed = await _dialogService.ShowDialogAsync<bool>(dialogVm);
                // A confirmed dialog without a Result is treated as a cancel.
                if (!confirmed || dialogVm.Result is null)
                {
                    return;
                }

                await detail.SubmitCreatePrAsync(e.Account, dialogVm.Result);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to open Create PR dialog");
                // Any failure, including a failed submit, is shown in the status bar rather than
                // thrown to the dispatcher.
                StatusMessage = $"Failed to create PR: {ex.Message}";
            }
        });
    }

    // The "Generate title with <agent>" affordance on the open dialog, using the
    // session's agent. Null when no agent CLI is installed, which removes the
    // affordance and leaves the dialog as it was. The generation uses the
    // session's Claude config dir.
    private PrTitleGeneration? BuildPrTitleGeneration(CreatePrRequestedEventArgs e)
    {
        if (_scopeFactory is null)
        {
            return null;
        }

        AgentTitleGeneratorInfo? agent;
        IAgentPrTitleGenerator? generator;
        try
        {
            // The scope only covers the lookup. The generator is captured by the delegate below
            // and used after this scope has been disposed.
            using var scope = _scopeFactory.CreateScope();
            generator = scope.ServiceProvider.GetService<IAgentPrTitleGenerator>();
            agent = generator?.Resolve(e.HarnessKind);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to resolve an agent CLI for PR title generation");
            return null;
        }

        // Both a generator and a resolved agent are needed; either missing hides the affordance.
        return generator is null || agent is null
            ? null
            : new PrTitleGeneration(
                agent.DisplayName,
                async token =>
                {
                    // The diff is sent to the chosen agent; confirm once —
                    // Settings' pr.titleGenerateConfirmed remembers the
                    // "don't ask again" choice.
                    if (!await ConfirmGenerateTitleAsync(agent.DisplayName))
                    {
                        // A declined confirmation returns null, meaning no title was generated.
                        return null;
                    }

                    return await generator.GenerateTitleAsync(
                        agent,
                        e.WorktreeId,
                        e.HeadBranch,
                        e.DefaultBaseBranch ?? "main",
                        AiPanel.StartupFor(e.WorktreePath).ClaudeConfigDir,
                        token);
                });
    }

    // The confirmation before title generation ships the diff to the chosen
    // agent. Skips the prompt when Settings' pr.titleGenerateConfirmed is already
    // set; the confirmation's "don't ask again" choice sets it.
    // Returns whether to proceed.
    private async Task<bool> ConfirmGenerateTitleAsync(string agentName)
    {
        if (_scopeFactory is null)
        {
            return false;
        }

        var alreadyConfirmed = false;
        IConfirmDialogService? dialogs;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            dialogs = scope.ServiceProvider.GetService<IConfirmDialogService>();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings is not null)
            {
                // The stored value must equal "true", ignoring case; any other value, or none,
                // counts as not yet confirmed.
                var value = await settings.GetAsync("pr.titleGenerateConfirmed");
                alreadyConfirmed = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to read the PR-title generation confirmation setting");
            // If the setting cannot be read, generation is not started.
            return false;
        }

        if (alreadyConfirmed)
        {
            return true;
        }

        if (dialogs is null)
        {
            return false;
        }

        var choice = await dialogs.ConfirmGenerateTitleWithAgentAsync(agentName);
        // A null choice means the dialog was dismissed, which counts as a decline.
        if (choice is null)
        {
            return false;
        }

        if (choice.DontAskAgain)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var settings = scope.ServiceProvider.GetService<ISettingsService>();
                if (settings is not null)
                {
                    // A failure to save here is only logged; the user already agreed, so
                    // generation still goes ahead.
                    await settings.SetAsync("pr.titleGenerateConfirmed", "true");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Failed to persist the PR-title generation confirmation setting");
            }
        }

        return true;
    }

    private void OnPropertiesResumeSessionRequested(
        object? sender,
        WorkspacePropertiesViewModel.ResumeSessionRequest request)
    {
        Dispatcher.UIThread.InvokeAsync(() => ResumeWorkspaceSessionAsync(request));
    }

    internal async Task ResumeWorkspaceSessionAsync(
        WorkspacePropertiesViewModel.ResumeSessionRequest request)
    {
        try
        {
            // A session started from a task folder lives in that folder's own
            // chat list — resuming it there keeps the sidebar's per-folder
            // sessions. Any other path takes over the workspace's active AI tab.
            if (TryResolveFolderSessionOwner(request.Path, null, out var folderSessionOwner))
            {
                await OpenFolderSessionAgentAsync(folderSessionOwner, request.SessionId, request.Path);
                return;
            }

            ShowWorkspaceScreen();
            // Resolve the session to resume: the explicit one, or the
            // workspace's last recorded session.
            var sessionId = request.SessionId
                ?? (_sessionByCwd.TryGetValue(WorkspacePathMatcher.Normalize(request.Path), out var last)
                    ? last
                    : null);
            if (AiPanel is not null)
            {
                await AiPanel.OpenSessionAsync(
                    request.Path,
                    CurrentRepository?.Id,
                    sessionId);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Resuming a workspace session failed for {Path}", request.Path);
        }
    }

    // Properties → Run app: deliver the active harness's run-app command to the
    // workspace's active AI terminal through the same command-delivery path as
    // the daemon callbacks. No terminal, or a terminal that is not at a ready
    // prompt right now, shows a toast instead of sending.
    private void OnPropertiesRunAppRequested(
        object? sender,
        WorkspacePropertiesViewModel.RunAppRequest request)
    {
        if (AiPanel is null)
        {
            return;
        }

        // Falls back to the folder name when the path matches no known worktree.
        var displayName = FindWorktreeByPath(request.Path)?.WorkspaceDisplayName
            ?? System.IO.Path.GetFileName(request.Path);
        // Every open terminal now hosts one harness (a row's harness is its
        // effective kind) — no committed Claude terminal to gate on.
        var tabKey = AiPanel.ActiveTabKeyFor(request.Path);
        var command = AiHarness.ComposeRunAppCommand(
            AiPanel.ActiveTabHarnessKindFor(request.Path));
        // A missing tab or a harness without a run-app command both get the same toast.
        if (tabKey is null || command is null)
        {
            Toasts.Show($"Start a Claude terminal in {displayName} to send Run app.");
            return;
        }

        var delivery = new AiPanelViewModel.CommandDeliveryRequest(
            request.Path,
            tabKey,
            command);
        // Delivered is set only after the handler consumed the request.
        AiPanel.RequestCommandDelivery(delivery);
        if (!delivery.Delivered)
        {
            // The terminal is busy (the agent is mid-turn) or the harness is not
            // ready yet — send nothing rather than type into a running assistant.
            Toasts.Show($"Run app not sent. Wait for the agent in {displayName} to be ready.");
            return;
        }

        ShowWorkspaceScreen();
        // The tab is only selected when the panel already shows this workspace, so a Run app for
        // another path does not move the selection.
        if (string.Equals(AiPanel.SelectedWorkspacePath, request.Path, StringComparison.Ordinal))
        {
            AiPanel.SelectTab(tabKey);
        }

        Toasts.Show($"Run app sent to {displayName}");
    }

    // Properties → "Type & Enter…": handled on the UI thread.
    private void OnPropertiesScheduleEnterRequested(
        object? sender,
        WorkspacePropertiesViewModel.ScheduleEnterRequest request)
    {
        Dispatcher.UIThread.InvokeAsync(() => ScheduleTypeAndEnterAsync(request));
    }

    private void OnPrCreated(object? sender, string url)
    {
        // The existing-PR state may have changed for this and sibling rows —
        // re-evaluate.
        AiPanel?.Properties.NotifyPrMaybeChanged();

        // The dialog closed because submit succeeded. Capture the worktree id
        // before the async dispatch, then:
        //   1. Open the PR URL in the user's default browser.
        //   2. Offer the linked task's status change for the PR surface.
        var worktreeId = (sender as WorktreeDetailViewModel)?.Node.Id;

        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (_filesystemOpener is not null && !string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    await _filesystemOpener.OpenUrlAsync(url);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to open PR URL {Url}", url);
                }
            }

            if (worktreeId is { } id)
            {
                await MaybeOfferIssueStatusChangeAsync(IssueStatusSurface.PullRequestCreation, worktreeId: id);
            }
        });
    }

    // Offer moving a task to a new provider status for the given surface.
    // The prompt owns its own dialog scope.
    internal async Task MaybeOfferIssueStatusChangeAsync(
        IssueStatusSurface surface,
        Guid? issueId = null,
        Guid? worktreeId = null)
    {
        if (_scopeFactory is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IIssueStatusService>();
            // An issue id takes precedence over a worktree id; with neither, there is no target.
            var target = issueId is { } i
                ? await svc.FindTargetByIssueIdAsync(i)
                : worktreeId is { } w
                    ? await svc.FindTargetForWorktreeAsync(w)
                    : null;
            if (target is null)
            {
                return; // Not an issue-backed worktree. No-op.
            }

            var decision = await svc.GetDecisionAsync(surface, target.IntegrationAccountId);
            // Always means "don't ask again", so no prompt appears and no status change is made
            // here.
            if (decision.Mode == IssueStatusPromptMode.Always)
            {
                return; // "Don't ask again" — never prompt for this surface+account.
            }

            if (decision.Mode == IssueStatusPromptMode.Always)
            {
                // Consent is established — apply without asking.
                var auto = await svc.TryAutoApplyAsync(surface, target.IssueId);
                // Any outcome other than Applied or Failed falls through to the manual prompt.
                switch (auto.Outcome)
                {
                    case IssueStatusAutoApplyOutcome.Applied:
                        Toasts.Show($"Changed {target.Label} to “{auto.StatusName}”");
                        return;
                    case IssueStatusAutoApplyOutcome.Failed:
                        Toasts.Show($"Couldn't change status of {target.Label}: {auto.Error}");
                        return;
                    default:
                        break; // Fell back to the prompt below.
                }
            }

            var options = await svc.GetOptionsAsync(target.IssueId);
            // With no status options there is nothing to offer, so the prompt is skipped.
            if (options.Options.Count == 0)
            {
                return; // Nothing to offer.
            }

            var dialogs = scope.ServiceProvider.GetService<IDialogService>();
            // No prompt is shown before the main window exists to own the dialog.
            if (dialogs is null || !dialogs.HasOwner)
            {
                return;
            }

            var prompt = new IssueStatusPromptDialogViewModel(
                _scopeFactory, target, surface, options, decision.RememberedStatus);
            // The prompt gets the scope factory to open its own scope, because this scope ends
            // once the dialog returns.
            await dialogs.ShowDialogAsync<bool>(prompt);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Offering a task status change failed");
        }
    }


    private async Task ShowReportProblemDialogAsync(ReportRequest request)
    {
        var dialogs = _dialogService;
        if (_scopeFactory is null || dialogs is null)
        {
            return;
        }

        // Declared outside the lambda so the finally block can dispose whichever scope the factory
        // created, including when the dialog throws.
        IServiceScope? scope = null;
        try
        {
            // The dialog's services come from a scope opened when the dialog is
            // built; it is disposed once the dialog has closed.
            await this.ShowDialogAsync<ReportProblemDialogViewModel>(sf =>
            {
                scope = sf.CreateScope();
                var services = scope.ServiceProvider;
                return new ReportProblemDialogViewModel(
                    services.GetRequiredService<IProblemReportService>(),
                    services.GetRequiredService<IFilePicker>(),
                    _filesystemOpener ?? services.GetRequiredService<IFilesystemOpener>(),
                    dialogs,
                    request,
                    _reportDraft);
            });
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Opening the problem report failed");
            await this.ShowErrorDialogAsync("Couldn't open the problem report", ex.Message);
        }
        finally
        {
            scope?.Dispose();
        }
    }


    private async Task OfferCrashReportAsync(CrashOffer offer)
    {
        // Yield first so the caller (InitializeAsync) gets the task back and finishes startup
        // before any of the offer work runs.
        await Task.Yield();

        if (_scopeFactory is null)
        {
            return;
        }

        var review = false;
        try
        {
            // The Mac report source is best-effort; it runs off the UI thread.
            var firstAbandonedUtc = offer.Snapshot.Abandoned.Min(s => s.StartUtc);
            DateTimeOffset? newestMacCrashReport;
            try
            {
                newestMacCrashReport = await Task.Run(() => MacCrashReportSource(firstAbandonedUtc));
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Looking for macOS crash reports failed");
                newestMacCrashReport = null;
            }

            // No dialog when the host window isn't up or another modal is open.
            var dialogs = _dialogService;
            // An offer that finds a modal already open is dropped for this process, because
            // FindCrashOfferAsync never considers it again.
            if (dialogs is null || !dialogs.HasOwner || dialogs.IsModalOpen)
            {
                return;
            }

            // A dialog over the break overlay or the type-and-Enter flow would
            // steal focus and clicks.
            if (Health.IsBreakActive || Onboarding.IsTypeAndEnterOpen)
            {
                return;
            }

            using var scope = _scopeFactory.CreateScope();
            var confirm = scope.ServiceProvider.GetService<IConfirmDialogService>();
            if (confirm is null)
            {
                return;
            }

            // Claim the entries before asking, so the same incident is not
            // offered again.
            var claimed = offer.Ledger.MarkOffered(offer.Snapshot);
            if (claimed.Count == 0)
            {
                return;
            }

            var summary = SummarizeCrashOffer(offer.Snapshot, claimed, newestMacCrashReport);
            review = await confirm.ConfirmReviewCrashReportAsync(summary);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Offering a crash report failed");
            return;
        }

        if (!review)
        {
            return;
        }

        // Open the problem-report dialog in its crash-led mode.
        await this.ShowReportProblemDialogAsync(
            new ReportRequest(ReportTrigger.UnexpectedExit, offer.Snapshot));
    }

    // The modal's wording inputs: the claimed entries when there are any, else
    // the snapshot's own abandoned sessions. The Mac report date is folded in
    // only when it is newer than the newest in-app crash record.
    internal static AbandonedSessionSummary SummarizeCrashOffer(
        SessionSnapshot snapshot,
        IReadOnlyList<AbandonedSession> claimed,
        DateTimeOffset? newestMacCrashReport)
    {
        var scope = claimed.Count > 0 ? claimed : snapshot.Abandoned;
        DateTimeOffset? latestCrashUtc =
            snapshot.Crashes.Count > 0 ? snapshot.Crashes.Max(c => c.Record.Utc) : null;
        // Example: in-app crash at 10:00 UTC and a Mac report at 10:05 UTC gives 10:05; a Mac
        // report at 09:55 leaves 10:00.
        if (newestMacCrashReport is { } mac &&
            (latestCrashUtc is null || mac > latestCrashUtc))
        {
            latestCrashUtc = mac;
        }

        return new AbandonedSessionSummary(
            latestCrashUtc.HasValue,
            latestCrashUtc,
            Math.Max(1, scope.Count),
            scope.Count > 0 ? scope.Min(s => s.StartUtc) : snapshot.TakenUtc);
    }


    // The daemon's speculative-worktree sweep; a failure only logs.
    private async Task CleanupSpeculativeLeftoversAsync()
    {
        if (_scopeFactory is null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<ITerminalWorktreeService>();
            await svc.CleanupOrphanedSpeculativeWorktreesAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Speculative worktree sweep failed");
        }
    }
}
