using System;
using System.Linq;
using System.Threading.Tasks;
using Zensavex.App.Services;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.FolderSessions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private async Task LoadClaudeModelCatalogAsync()
    {
        // Any failure while loading, detecting or adopting is logged as a warning and swallowed,
        // leaving the current models in place.
        try
        {
            // A null catalogue skips adoption but is still passed to Describe, so the outcome of
            // every load attempt is logged, including one that produced nothing.
            ClaudeModelCatalog? catalog = await ClaudeModelCatalogSource();
            if (catalog is not null)
            {
                // The catalogue is a record; the copy carries the detected provider so that Adopt
                // always receives it already tagged.
                catalog = catalog with { Provider = await DetectClaudeApiProviderAsync() };
                AiModels.Adopt(catalog);
            }
            _logger?.LogInformation("{Outcome}", ClaudeModelCatalogReader.Describe(ClaudeModelCatalogReader.LastLoad, catalog));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Reading the Claude model catalogue failed");
        }
    }

    private async Task DiscardFolderSessionAsync(FolderSessionNodeViewModel? session)
    {
        if (session is null || _scopeFactory is null) return;

        // Discarding is refused while changes are being applied back to the original folder or
        // while that apply still owes recovery.
        if (session.IsApplying || session.OwesApplyRecovery)
        {
            await ShowErrorDialogAsync("Can't discard the session now", session.IsApplying
                ? "Changes are being brought back from it to the original folder. Wait for that to finish, then discard it."
                : "Bringing its changes back to the original folder didn't finish. Recover it first, then discard it.");
            return;
        }

        FolderNodeViewModel? folder = session.Folder ?? AllFolders.FirstOrDefault(f => f.Id == session.FolderId);
        FolderSessionDiscardPrompt prompt = new(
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

        FolderSessionDiscardChoice? choice;
        using (IServiceScope scope = _scopeFactory.CreateScope())
        {
            IConfirmDialogService? dialogs = scope.ServiceProvider.GetService<IConfirmDialogService>();
            if (dialogs is null) return;
            // A null choice means the user cancelled, or no confirm dialog service is registered;
            // in both cases nothing has changed yet.
            choice = await dialogs.ConfirmDiscardFolderSessionAsync(prompt, ct => LoadFolderSessionDiscardImpactAsync(session, ct));
        }
        if (choice is null) return;

        // Once the user confirms, the session's agent state is dropped before the discard itself,
        // so it is dropped even if the discard later fails.
        ForgetDeletedFolderSessionAgentState(session);
        string path = session.Path;
        // Both flags are captured before ForgetFolderSession runs, because that call changes what
        // the panel is showing.
        bool panelShowsSession = AiPanel is not null && string.Equals(AiPanel.SelectedWorkspacePath, path, StringComparison.Ordinal);
        bool pageFocusesSession = IsFolderPageSelected && FolderPage.FocusedSessionId == session.Id;
        FolderSessionDiscardResult? result = null;
        string? error = null;

        // BeginFolderSessionDiscard is paired with EndFolderSessionDiscard in the finally block,
        // so the panel leaves discard mode even if a step throws.
        AiPanel?.BeginFolderSessionDiscard(session.Id);
        try
        {
            if (AiPanel is not null)
                await AiPanel.EndFolderSessionAgentForDiscardAsync(session.Id);

            (bool reviewHostedAlone, bool reviewSelected) = FolderReviewHostedAlone(session.Id);
            if (panelShowsSession && folder is not null)
                AiPanel?.ShowRepository(folder.CanonicalPath, null);
            if (_folderReview?.SessionId == session.Id)
                ClearFolderReview();
            if (reviewHostedAlone && folder is not null)
                AiPanel.ShowRepository(folder.CanonicalPath, null);
            AiPanel?.NotifyTerminalExited(path);
            AiPanel?.ForgetFolderSession(session.Id, path);
            // Selection moves to the parent folder only when the session was on screen, so the
            // user never ends up looking at a removed session.
            if (folder is not null && ((panelShowsSession && IsWorkspaceTabSelected) || reviewSelected || pageFocusesSession))
                SelectFolder(folder);

            IsBusy = true;
            StatusMessage = $"Discarding session '{session.DisplayName}'…";
            BeginRemovingHere(session);
            try
            {
                using IServiceScope scope = _scopeFactory.CreateScope();
                result = await scope.ServiceProvider.GetRequiredService<IFolderSessionService>()
                    .DiscardAsync(session.Id, new FolderSessionDiscardOptions(choice.KeepUnmergedBranches, session.NeedsRecovery));
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Discarding folder session {SessionId} failed", session.Id);
                StatusMessage = $"Discard failed: {ex.Message}";
                error = ex.Message;
            }
        }
        finally
        {
            EndRemovingHere(session);
            AiPanel?.EndFolderSessionDiscard(session.Id);
            IsBusy = false;
        }

        // A null result without an error is still treated as a failure, and the view is refreshed
        // from the service's state.
        if (error is not null || result is null)
        {
            await ShowErrorDialogAsync("Couldn't discard the session", error ?? "Something went wrong.");
            await RefreshAfterFolderSessionChangeAsync(session.Id);
            return;
        }

        StatusMessage = $"Discarded session '{session.DisplayName}'.";
        await AfterFolderSessionDiscardedAsync(session, result);
    }
}
