using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.FolderSessions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
	/// <summary>Choose the session to discard, ask what to do about the work it shipped, tear it down.</summary>
	[CommunityToolkit.Mvvm.Input.RelayCommand]
	private async Task DiscardFolderSessionAsync(FolderSessionNodeViewModel session)
	{
		if (session is null || _scopeFactory is null)
		{
			return;
		}

		// An apply in flight or an unfinished one owes its changes to the original folder, so
		// discarding now would drop them.
		if (session.IsApplying || session.OwesApplyRecovery)
		{
			await ShowErrorDialogAsync(
				"Can't discard the session now",
				session.IsApplying
					? "Changes are being brought back from it to the original folder. Wait for that to finish, then discard it."
					: "Bringing its changes back to the original folder didn't finish. Recover it first, then discard it.");
			return;
		}

		var folder = session.Folder ?? AllFolders.FirstOrDefault(o => o.Id == session.FolderId);
		var prompt = new FolderSessionDiscardPrompt(
			session.DisplayName,
			folder?.DisplayName ?? "the folder",
			HarnessNameOf(session),
			session.AgentBrandIcon,
			session.IsAgentWorking,
			session.IsAgentWaiting,
			HasLiveTerminal(session.Path),
			session.NeedsRecovery,
			FolderSessionRepositoryNames(session),
			session.AgentBrandGlyph);

		// The dialog runs the inspection itself, so what it names is what the session holds when asked.
		FolderSessionDiscardChoice? choice;
		using (var confirmScope = _scopeFactory.CreateScope())
		{
			var confirm = confirmScope.ServiceProvider.GetService<IConfirmDialogService>();
			if (confirm is null)
			{
				return;
			}

			// The inspect callback gets the dialog's token; a null choice means the user backed
			// out and nothing has been torn down yet.
			choice = await confirm.ConfirmDiscardFolderSessionAsync(
				prompt,
				cancellationToken => InspectFolderSessionDiscardAsync(session, cancellationToken));
		}

		if (choice is null)
		{
			return; // cancelled
		}

		ForgetDeletedFolderSessionAgentState(session);

		// Note whether the panel is on this repo group before the session goes away.
		var deletedPath = session.Path;
		// Captured before the teardown, because the panel and tab state change once the session is
		// forgotten.
		var panelOnThisRepo = AiPanel is not null
			&& string.Equals(AiPanel.SelectedWorkspacePath, deletedPath, StringComparison.Ordinal);
		var deletedTabOpen = IsFolderPageSelected && FolderPage.FocusedSessionId == session.Id;

		FolderSessionDiscardResult? result = null;
		string? failure = null;

		// Hold the agent slot for the whole discard.
		AiPanel?.BeginFolderSessionDiscard(session.Id);
		try
		{
			// Stop the agent before the teardown, so nothing keeps writing into what is being removed.
			if (AiPanel is not null)
			{
				await AiPanel.EndFolderSessionAgentForDiscardAsync(session.Id);
			}

			// If the panel is on this repo group, move it off before ending the session — otherwise
			// ShowRepository tries to attach to the worktree we're deleting. Show the original
			// group rather than nothing.
			// The same goes for a focused review tab: ClearFolderReview's own guard checks
			// _folderReview, which we're about to end, so clear it while it's still in scope.
			var (emptiesRepository, emptiesFolder) = FolderReviewHostedAlone(session.Id);
			if (panelOnThisRepo && folder is not null)
			{
				AiPanel?.ShowRepository(folder.CanonicalPath);
			}
			if (_folderReview?.SessionId == session.Id)
			{
				ClearFolderReview();
			}
			// Shown again after the review is cleared, so the panel lands on the original folder
			// rather than an emptied group.
			if (emptiesRepository && folder is not null)
			{
				AiPanel!.ShowRepository(folder.CanonicalPath);
			}
			AiPanel?.NotifyTerminalExited(deletedPath);
			AiPanel?.ForgetFolderSession(session.Id, deletedPath);

			// Its folder's own page is showing the session we just removed: move to the folder
			// page rather than leaving a stale or erroring session view open.
			if (folder is not null
				&& ((panelOnThisRepo && IsWorkspaceTabSelected) || emptiesFolder || deletedTabOpen))
			{
				SelectFolder(folder);
			}

			// Named so the status bar reads "Discarding session 'Feature x'…" rather than a
			// directory name.
			IsBusy = true;
			StatusMessage = $"Discarding session '{session.DisplayName}'…";

			// Mark the session removing so a refresh that lands mid-teardown can't reattach its row.
			BeginRemovingHere(session);
			try
			{
				using var scope = _scopeFactory.CreateScope();
				// NeedsRecovery is passed through so the service can discard a session whose
				// earlier state was left incomplete.
				result = await scope.ServiceProvider.GetRequiredService<IFolderSessionService>().DiscardAsync(
					session.Id,
					new FolderSessionDiscardOptions(choice.KeepUnmergedBranches, session.NeedsRecovery));
			}
			catch (Exception exception)
			{
				_logger?.LogWarning(exception, "Discarding folder session {SessionId} failed", session.Id);
				StatusMessage = $"Discard failed: {exception.Message}";
				// Recorded rather than rethrown so the finally block still releases the removing
				// mark and the agent slot before the error dialog.
				failure = exception.Message;
			}
		}
		finally
		{
			// Closed only once the deletion is settled, so a worktree-list refresh in flight when
			// the confirmation ran cannot resurrect the row.
			EndRemovingHere(session);
			AiPanel?.EndFolderSessionDiscard(session.Id);
			IsBusy = false;
		}

		// A null result without an exception is treated as a failure too, so the success path
		// never runs without a result.
		if (failure is not null || result is null)
		{
			await ShowErrorDialogAsync(
				"Couldn't discard the session",
				failure ?? "Something went wrong.");
			// Rebuild the tree from disk so the session leaves the tree even though its worktrees
			// could not be removed: correct-but-missing, rather than present-but-erroring.
			await RefreshAfterFolderSessionChangeAsync(session.Id);
			return;
		}

		StatusMessage = $"Discarded session '{session.DisplayName}'.";
		await AfterFolderSessionDiscardedAsync(session, result);
	}

	private async Task<FolderSessionDiscardImpact> InspectFolderSessionDiscardAsync(
		FolderSessionNodeViewModel session,
		CancellationToken cancellationToken)
	{
		if (_scopeFactory is null)
		{
			return FolderSessionDiscardFacts.FailedImpact;
		}

		// A hard bound on the inspect, applied HERE rather than left to the caller: the callback
		// runs under the confirm dialog, which waits for it to settle, so an unbounded git read
		// would keep the dialog waiting for as long as git made it wait.
		using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		bounded.CancelAfter(FolderSessionDiscardCheckTimeout);
		try
		{
			using var scope = _scopeFactory.CreateScope();
			var service = scope.ServiceProvider.GetRequiredService<IFolderSessionService>();
			var impact = await service.GetDiscardImpactAsync(session.Id, bounded.Token);
			// A timeout cancels only the linked token, so a read that returns anyway is still
			// marked failed rather than trusted as complete.
			return bounded.IsCancellationRequested
				? impact with { CheckFailed = true }
				: impact;
		}
		catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
		{
			_logger?.LogDebug(exception, "Discard-session check failed for {SessionId}", session.Id);
			return FolderSessionDiscardFacts.FailedImpact;
		}
	}

	private async Task CompareBranchesAsync()
	{
		if (_scopeFactory is null)
		{
			return;
		}

		if (CurrentRepository is null)
		{
			StatusMessage = "Select a repository before comparing branches.";
			return;
		}

		// With no worktree selected, falls back to the repository checkout usable for the git
		// view.
		var worktreeId = CurrentWorktree?.Id
			?? RepositoryCheckouts.ResolveForGitView(CurrentRepository, IsCheckoutUsable)?.Node.Id;
		if (!worktreeId.HasValue)
		{
			StatusMessage = "This repository has no worktree to compare from.";
			return;
		}

		if (_dialogService is null)
		{
			return;
		}

		var dialog = new CompareBranchesDialogViewModel(CurrentRepository.Id, worktreeId.Value, _scopeFactory);
		await dialog.LoadAsync(CancellationToken.None);
		await _dialogService.ShowDialogAsync(dialog);
	}

	private async Task RecordPullRequestAsync(WorktreeDetailViewModel detail, string url)
	{
		if (_scopeFactory is null || string.IsNullOrWhiteSpace(url))
		{
			return;
		}

		// The review only counts when this detail is one it created, so a stale review cannot
		// claim an unrelated worktree.
		var review = _folderReview is { } current && current.CreatedDetails.Contains(detail) ? current : null;
		var sessionId = detail.Node.OwningFolderSession?.Id ?? review?.SessionId;
		if (!sessionId.HasValue)
		{
			return;
		}

		var id = sessionId.Value;
		try
		{
			using var scope = _scopeFactory.CreateScope();
			var integration = scope.ServiceProvider.GetService<IFolderSessionIntegrationService>();
			if (integration is null)
			{
				return;
			}

			// A failed record is only logged; the review below is still reloaded so it reflects
			// whatever state was stored.
			await integration.RecordPullRequestAsync(id, detail.Node.Id, url, CancellationToken.None);
		}
		catch (Exception exception)
		{
			_logger?.LogWarning(exception, "Recording a pull request of folder session {SessionId} failed", id);
		}

		if (review is null)
		{
			return;
		}

		var group = review.Groups
			.OfType<FolderReviewRepositoryGroupViewModel>()
			.FirstOrDefault(o => o.Details.Contains(detail));
		if (group is null)
		{
			return;
		}

		await review.ReloadAfterIntegrationAsync(group);
	}

	private async Task RefreshStatusOffProbeAsync(WorktreeNodeViewModel? node)
	{
		// Cloud workspaces and non-agent nodes get no harness, which clears the flag below.
		var harness = node is not null && node.IsAgentWorkspace && !node.IsCloudWorkspace ? node.HarnessKind : null;
		var supported = harness is "claude" or "codex" or "opencode";

		// A claude workspace with its own config directory is not probed, since the status add-on
		// check does not apply there.
		if (!supported
			|| !Onboarding.WantsStatusOffProbe
			|| (harness == "claude" && AiPanel?.StartupFor(node!.Path).ClaudeConfigDir is not null))
		{
			Onboarding.StatusOffHarnessKind = null;
			return;
		}

		var missing = (await GetStatusPluginMissingAsync(harness)).GetValueOrDefault();
		// A claude profile workspace is not reported as missing the add-on even when the probe
		// says so.
		if (missing && harness == "claude" && await IsClaudeProfileWorkspaceAsync(node!.Path))
		{
			missing = false;
		}

		// Only the node the panel still shows may set the flag.
		if (AiPanel?.Properties.Node != node)
		{
			return;
		}

		Onboarding.StatusOffHarnessKind = missing ? harness : null;
	}
}
