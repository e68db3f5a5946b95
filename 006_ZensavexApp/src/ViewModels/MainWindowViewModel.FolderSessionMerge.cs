using System;
using System.Linq;
using System.Threading.Tasks;
using Zensavex.Application.Dto.FolderSessions;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    #region Folder sessions

    /// <summary>Opens the conflicts of a folder session's waiting merge in the checkout the merge
    /// waits in. Once the resolver closes, the merge is reconciled and the session refreshed,
    /// even when the resolver failed.</summary>
    private async Task ResolveFolderSessionMergeAsync(FolderSessionNodeViewModel session)
    {
        // Only a waiting merge that names a session worktree can be opened; with no recovery
        // facts, or none that qualify, nothing happens.
        FolderSessionPendingMerge? merge = session.RecoveryFacts?.PendingMerges
            .FirstOrDefault(candidate => candidate.SessionWorktreeId.HasValue);
        if (merge == null)
        {
            return;
        }
        // The filter above guarantees a value here, so the null-forgiving access can't throw.
        Guid repositoryWorktreeId = merge.SessionWorktreeId!.Value;

        RepoGroupIntegrationFacts facts;
        try
        {
            // Reading is the step expected to fail; a failure is logged and reported, and the
            // resolver and the reconcile step are both skipped.
            facts = await ReadFolderRepositoryFactsAsync(session.Id, repositoryWorktreeId);
        }
        catch (Exception cause)
        {
            _logger?.LogWarning(cause, "Reading the waiting merge of folder session {SessionId} failed", session.Id);
            // A cancellation is treated as a timeout and gets a retry hint instead of its own
            // message.
            string summary = cause is OperationCanceledException
                ? "Zensavex took too long to read where the repository stands. Try again."
                : cause.Message;
            await ShowErrorDialogAsync($"Couldn't check {merge.RelativePath}", summary);
            return;
        }

        // Both the checkout id and its path are needed to open the resolver; a blank or
        // whitespace-only path counts as untracked, so the user is sent to git instead of a
        // resolver with nowhere to open.
        if (facts.SourceCheckoutWorktreeId is not { } checkoutWorktreeId
            || string.IsNullOrWhiteSpace(facts.SourceCheckoutPath))
        {
            await ShowErrorDialogAsync($"Can't open {merge.RelativePath}'s conflicts",
                "Zensavex no longer tracks the original checkout the merge waits in. Resolve it there with git, then open the session again.");
            return;
        }

        try
        {
            await OpenConflictResolverAsync(checkoutWorktreeId, facts.SourceCheckoutPath);
        }
        finally
        {
            // Runs even if the resolver throws, so a merge the user finished or abandoned is
            // reconciled and the card rebuilt; an exception from the resolver still propagates
            // after these two awaits.
            await ReconcileFolderMergeAsync(session.Id, repositoryWorktreeId);
            await RefreshAfterFolderSessionChangeAsync(session.Id);
        }
    }

    #endregion

    /// <summary>Carries out a recovery action chosen on the spot's card.</summary>
    private async Task RecoverFolderSessionAsync(FolderSessionRecoveryActionItem item)
    {
        // A null item or a missing scope factory makes the action a silent no-op.
        if (item == null || _scopeFactory == null)
        {
            return;
        }
        // A registry echo may already have rebuilt the row, so the card the button lives on
        // belongs to the current node rather than the one the command was wired to.
        var current = FindFolderSessionById(item.Session.Id) ?? item.Session;
        // If the echo already rebuilt the row without this action, the card showing it is gone.
        if (current.RecoveryCard?.Actions.Any(candidate => candidate == item) != true)
        {
            return;
        }

        try
        {
            // Actions not listed fall through and do nothing; failures from any branch, including
            // the merge resolver, end up in one error dialog.
            switch (item.Action)
            {
                case FolderSessionRecoveryAction.ShowBackups:
                    await ShowFolderSessionBackupsAsync(current);
                    break;
                case FolderSessionRecoveryAction.MarkAsFixed:
                    await MarkFolderSessionRecoveredAsync(current);
                    break;
                case FolderSessionRecoveryAction.Discard:
                    await DiscardFolderSessionAsync(current);
                    break;
                case FolderSessionRecoveryAction.ShowFolder:
                    await OpenFolderSessionFolderAsync(current, SessionFolderOf(current));
                    break;
                case FolderSessionRecoveryAction.Forget:
                    await ForgetFolderSessionAsync(current);
                    break;
                case FolderSessionRecoveryAction.RetryCleanup:
                    await RetryFolderSessionCleanupAsync(current);
                    break;
                case FolderSessionRecoveryAction.ReviewChanges:
                    // The same go-to the session row's context menu offers, for a session whose
                    // changes still wait.
                    ReviewFolderSessionChanges(current);
                    break;
                case FolderSessionRecoveryAction.RelaunchAgent:
                    RelaunchFolderSessionAgent(current);
                    break;
                case FolderSessionRecoveryAction.Resolve:
                    await ResolveFolderSessionMergeAsync(current);
                    break;
                case FolderSessionRecoveryAction.RollBack:
                // Both interrupted-apply choices share one handler, which tells them apart by the
                // action.
                case FolderSessionRecoveryAction.FinishApplying:
                    await RecoverInterruptedApplyAsync(current, item.Action);
                    break;
            }
        }
        catch (Exception cause)
        {
            _logger?.LogWarning(cause, "A recovery action on folder session {SessionId} failed", current.Id);
            await ShowErrorDialogAsync("Couldn't recover the session", cause.Message);
        }
    }
}
