/*
 * Runs the recovery action a user picks for a folder session, and saves a new first-launch
 * onboarding attempt. The recovery command looks up the current copy of the session and checks
 * that its recovery card still offers the action. It then awaits the matching handler, and any
 * exception becomes a logged warning plus an error dialog. The save method builds an attempt
 * record from the reservation and the dialog result, then stores it through SetupStore in place of
 * any earlier attempt. Only after a successful store does it record the attempt as the current
 * first-launch binding and in-flight create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Onboarding;
using System.IO;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Utilities;
using Avalonia.Media;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Domain;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Avalonia.Interactivity;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task RunFolderSessionRecoveryActionAsync(FolderSessionRecoveryActionItem item)
    {
        // Without a scope factory the command quietly does nothing.
        if (item is null || _scopeFactory is null)
        {
            return;
        }

        // Prefers the session currently tracked under the same id, because the item may hold an
        // older copy; the item's copy is used only when no tracked session is found.
        var session = FindFolderSessionById(item.Session.Id) ?? item.Session;
        var card = session.RecoveryCard;
        // If the card changed after the button was shown and no longer lists this action, the
        // click is ignored.
        if (card is null || !card.Actions.Any(action => action.Action == item.Action))
        {
            return;
        }

        try
        {
            // Action values not listed here fall through with no effect.
            switch (item.Action)
            {
                case FolderSessionRecoveryAction.ShowBackups:
                    await ShowFolderSessionBackupsAsync(session);
                    break;
                case FolderSessionRecoveryAction.MarkAsFixed:
                    await MarkFolderSessionRecoveredAsync(session);
                    break;
                case FolderSessionRecoveryAction.Discard:
                    await DiscardFolderSessionAsync(session);
                    break;
                case FolderSessionRecoveryAction.ShowFolder:
                    await OpenFolderSessionFolderAsync(session, SessionFolderOf(session));
                    break;
                case FolderSessionRecoveryAction.Forget:
                    await ForgetFolderSessionAsync(session);
                    break;
                case FolderSessionRecoveryAction.RetryCleanup:
                    await RetryFolderSessionCleanupAsync(session);
                    break;
                case FolderSessionRecoveryAction.ReviewChanges:
                    ReviewFolderSessionChanges(session);
                    break;
                case FolderSessionRecoveryAction.RelaunchAgent:
                    RelaunchFolderSessionAgent(session);
                    break;
                case FolderSessionRecoveryAction.Resolve:
                    await ResolveFolderSessionMergeAsync(session);
                    break;
                // RollBack and FinishApplying share one handler, which is passed the action so it
                // can tell which way to recover.
                case FolderSessionRecoveryAction.RollBack:
                case FolderSessionRecoveryAction.FinishApplying:
                    await RecoverInterruptedApplyAsync(session, item.Action);
                    break;
            }
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so the command always completes after showing the
            // dialog.
            _logger?.LogWarning(ex, "A recovery action on folder session {SessionId} failed", session.Id);
            await ShowErrorDialogAsync("Couldn't recover the session", ex.Message);
        }
    }

    private async Task<Guid> SaveFirstLaunchAttemptAsync(
        OnboardingReservation reservation,
        Onboarding.SetupTarget target,
        CreateWorkspaceDialogResult result,
        string text,
        OnboardingCreateIntent intent,
        OnboardingAttempt? replacing)
    {
        // The reservation matches at most one of these subtypes, so at most one of the three
        // values is non-null.
        var slot = (reservation as OnboardingReservation.Worktree)?.Slot;
        var folderSessionId = (reservation as OnboardingReservation.FolderSession)?.SessionId;
        var standaloneSessionId = (reservation as OnboardingReservation.Standalone)?.SessionId;

        // Only StartOver with an existing attempt keeps that attempt as Replaced, with its own
        // Replaced cleared so the chain is at most one level deep.
        var replaced = intent == OnboardingCreateIntent.StartOver && replacing is not null
            ? replacing with { Replaced = null }
            : null;

        // A null startup command is stored as an empty string, and surrounding whitespace is
        // trimmed.
        var attempt = new OnboardingAttempt(
            Guid.NewGuid(),
            target.Kind,
            target.Id,
            result.HarnessKind,
            text,
            DateTime.UtcNow,
            slot?.SlotId,
            folderSessionId,
            (result.StartupCommand ?? string.Empty).Trim(),
            result.ClaudeProfileId,
            result.BaseBranch,
            null,
            null,
            null,
            false,
            null,
            replaced,
            standaloneSessionId);

        // Passes the earlier attempt's id, or null when there is none, along with the task text
        // and agent kind as extra settings.
        var saved = await SetupStore.ReplaceAttemptAsync(
            replacing?.Id,
            attempt,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["onboarding.setup.task"] = text,
                ["onboarding.setup.agent"] = result.HarnessKind,
            });
        // A false result is treated as a conflict and stops the launch before any in-memory state
        // is touched.
        if (!saved)
        {
            throw new InvalidOperationException("The first launch changed while this dialog was open.");
        }

        // These fields are set only after a successful save, so a failed save leaves the previous
        // binding in place.
        _firstLaunchBinding = (attempt.Id, slot?.Path, folderSessionId, standaloneSessionId);
        NoteFirstLaunchStartedThisRun(attempt.Id);
        _firstLaunchCreateInFlight = attempt.Id;
        // Clears any live result left from an earlier attempt.
        _firstLaunchLiveResult = null;
        _logger?.LogInformation("First launch saved ({Intent}, {TargetKind})", intent, target.Kind);
        return attempt.Id;
    }
}
