/*
 * Backs the rename and delete commands of a standalone session row, which are enabled only for
 * StandaloneSessionNodeViewModel rows. Each command opens a dialog first, then calls
 * IStandaloneSessionService in a fresh scope and reconciles the session nodes in that same scope.
 * The delete confirmation can peek at the folder's top level on a background thread. Failures are
 * logged and shown in an error dialog instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.App.Services;
using Zensavex.Application.Dto.StandaloneSessions;
using Zensavex.Application.Services.StandaloneSessions;

namespace Zensavex.App.ViewModels;

// Written from their callers: a standalone session row's "Rename…" and "Delete session…" (the sidebar's
// RenameSessionCommand / DeleteSessionCommand, the folder page's link-session card), the dialog
// RenameStandaloneSessionDialogViewModel and the confirmation ConfirmDeleteStandaloneSessionAsync.
public partial class MainWindowViewModel
{
    /// <summary>Only a standalone session row can be renamed or deleted here.</summary>
    private static bool IsStandaloneSessionRow(WorkspaceRowViewModel? row) => row is StandaloneSessionNodeViewModel;

    /// <summary>Asks for the session's new name and stores it; the sidebar and the inbox then show it.</summary>
    [RelayCommand(CanExecute = nameof(IsStandaloneSessionRow))]
    private async Task RenameSessionAsync(WorkspaceRowViewModel? row)
    {
        // Renaming needs both the dialog service and the scope factory; without either the command
        // does nothing.
        if (row is not StandaloneSessionNodeViewModel session || _dialogService is null || _scopeFactory is null)
        {
            return;
        }

        var dialog = new RenameStandaloneSessionDialogViewModel(session.WorkspaceDisplayName);
        // A cancelled dialog or a null NewName ends the command with nothing stored.
        if (!await _dialogService.ShowDialogAsync<bool>(dialog) || dialog.NewName is not { } name)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IStandaloneSessionService>().RenameAsync(session.Id, name);
            // Reconciling runs only after the rename completes and shares its scope.
            await ReconcileStandaloneSessionNodesAsync(scope);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Renaming standalone session {SessionId} failed", session.Id);
            await ShowErrorDialogAsync("Couldn't rename the session", ex.Message);
        }
    }

    /// <summary>Confirms, then deletes the session (its own folder, or a folder's session's link).</summary>
    [RelayCommand(CanExecute = nameof(IsStandaloneSessionRow))]
    private async Task DeleteSessionAsync(WorkspaceRowViewModel? row)
    {
        if (row is not StandaloneSessionNodeViewModel session || _scopeFactory is null)
        {
            return;
        }

        // For a folder link, the prompt names its FolderPath, or its Path when that is null;
        // otherwise it names the session's own folder.
        var prompt = new StandaloneSessionDeletePrompt(
            session.WorkspaceDisplayName,
            session.IsFolderLink ? session.FolderPath ?? session.Path : session.Path,
            session.HarnessDisplayName,
            session.AgentBrandIcon!,
            session.AgentBrandGlyph,
            session.IsAgentWorking,
            session.IsAgentWaiting,
            HasLiveTerminal(session.Path),
            session.IsFolderLink ? session.FolderName : null);
        // The confirmation gets its own scope, disposed before the delete starts; a missing
        // IConfirmDialogService counts as not confirmed.
        using (var confirmScope = _scopeFactory.CreateScope())
        {
            var confirm = confirmScope.ServiceProvider.GetService<IConfirmDialogService>();
            if (confirm is null
                || !await confirm.ConfirmDeleteStandaloneSessionAsync(prompt, ct => PeekStandaloneSessionContentsAsync(session.Path, ct)))
            {
                return;
            }
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var result = await scope.ServiceProvider.GetRequiredService<IStandaloneSessionService>().DeleteAsync(session.Id);
            // On FolderNotOwned the user is told, and the command stops before the panel is
            // notified or the nodes are reconciled.
            if (result.Outcome == StandaloneSessionDeleteOutcome.FolderNotOwned)
            {
                await ShowErrorDialogAsync("Couldn't delete the session",
                    "Its folder isn't one Zensavex made for it, so Zensavex left it alone.");
                return;
            }

            AiPanel?.NotifyTerminalExited(session.Path);
            await ReconcileStandaloneSessionNodesAsync(scope);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Deleting standalone session {SessionId} failed", session.Id);
            await ShowErrorDialogAsync("Couldn't delete the session", ex.Message);
        }
    }

    /// <summary>What the session's folder holds at its top level, for the delete confirmation.</summary>
    private static Task<StandaloneSessionContents> PeekStandaloneSessionContentsAsync(string root, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // A missing folder returns fixed contents here, because enumerating it would throw
            // DirectoryNotFoundException.
            if (!Directory.Exists(root))
            {
                return new StandaloneSessionContents(0, 0, [], true, false, true, false);
            }

            // Only the top level is listed, and names are sorted ordinally before five are kept:
            // .git, b.txt, A, c, d, e give .git, A, b.txt, c, d.
            var entries = new DirectoryInfo(root).EnumerateFileSystemInfos().ToList();
            return new StandaloneSessionContents(
                entries.Count(e => e is FileInfo),
                entries.Count(e => e is DirectoryInfo),
                entries.Select(e => e.Name).Order(StringComparer.Ordinal).Take(5).ToList(),
                true,
                entries.Any(e => e.Name == ".git"),
                false,
                false);
        }, cancellationToken);
}
