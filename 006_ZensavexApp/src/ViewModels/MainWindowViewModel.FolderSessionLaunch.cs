using System;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

/// <summary>
/// ViewModel for the main application window. Orchestrates navigation, the
/// repository tree, worktree selection, agent launch, and AI review.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{


    /// <summary>
    /// Settles a merge that ended without persisting, and is safe to call when none is open (a refused start, a
    /// conflict, a cancellation, a failure before resolution).
    /// </summary>
    private async Task ReconcileFolderMergeAsync(Guid sessionId, Guid worktreeId)
    {
        if (_scopeFactory == null)
        {
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFolderSessionIntegrationService>();
            await service.ReconcileMergeAsync(sessionId, worktreeId);
        }
        catch (Exception ex)
        {
            // Failures are logged, not thrown: this runs inside the merge's finally, where a throw
            // would replace the merge's own exception.
            _logger?.LogDebug(ex, "Settling a merge of folder session {SessionId} failed", sessionId);
        }
    }




    /// <summary>
    /// Refuses deleting a repository a folder session, a preparing one in a folder around it, or an open session
    /// workspace still uses.
    /// </summary>
    private async Task<bool> RefuseRepositoryUsedByFolderSessionAsync(RepositoryNodeViewModel node)
    {
        // Preparing sessions of any folder whose root holds this repository also block, because
        // the repository is the same as or under that folder's path.
        var inRootsOfFolders = AllFolders
            .Where(f => IsSameOrUnderPath(node.CanonicalPath, f.CanonicalPath))
            .SelectMany(f => f.Sessions)
            .Where(s => s.IsPreparing);
        // Distinct keeps a session from being named twice when it matches more than one rule, such
        // as using the repository and owning one of its worktrees.
        var blocking = AllFolderSessions
            .Where(s => s.Repositories.Any(r => r.RepositoryId == node.Id))
            .Concat(node.Worktrees.Select(w => w.OwningFolderSession).OfType<FolderSessionNodeViewModel>())
            .Concat(inRootsOfFolders)
            .Distinct()
            .ToList();
        // An open session workspace is only checked when no session blocks. With nothing to name,
        // the message falls to the zero case.
        bool worktreeOpen = blocking.Count == 0
            && node.Worktrees.Any(w => AiPanel?.FolderSessionWorkspaceRootOf(w.Path) != null);
        if (blocking.Count == 0 && !worktreeOpen)
        {
            return false;
        }

        var names = blocking.Select(s => $"{s.DisplayName} in {FolderNameOf(s)}").ToList();
        string reason = names.Count switch
        {
            0 => $"A folder session works on {node.DisplayName}. Discard that session first.",
            1 => $"{node.DisplayName} is used by the folder session {names[0]}. Discard that session first.",
            _ => $"{node.DisplayName} is used by {names.Count} folder sessions: {string.Join(", ", names)}. Discard those sessions first."
        };

        await ShowErrorDialogAsync("This repository is used by a folder session", reason);
        return true;
    }

    /// <summary>
    /// Whether one path is or is inside another, case-insensitively except on Linux.
    /// </summary>
    private static bool IsSameOrUnderPath(string path, string root)
    {
        // A blank path or root is never treated as contained.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        // Paths compare exactly on Linux and case-insensitively elsewhere.
        var comparison = OperatingSystem.IsLinux()
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;
        // Trailing separators are trimmed first so "/a/repo/" and "/a/repo" compare equal.
        var normalized = Path.TrimEndingDirectorySeparator(path);
        var normalizedRoot = Path.TrimEndingDirectorySeparator(root);
        // Appending the separator keeps a sibling that only shares a prefix from matching:
        // "/a/repo2" is not under "/a/repo", while "/a/repo/x" and "/a/repo" itself both are.
        return normalized.Equals(normalizedRoot, comparison) ||
               normalized.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, comparison);
    }


    /// <summary>
    /// Shows why a launch was refused, first bringing up the folder page of the session when the workspace tab is
    /// selected.
    /// </summary>
    private async Task HandleFolderSessionLaunchRefusedAsync(FolderSessionLaunchRefusal refusal)
    {
        try
        {
            // The folder page of the session is brought up only when the workspace tab is showing;
            // otherwise only the dialog appears.
            if (IsWorkspaceTabSelected)
            {
                var session = FindFolderSessionById(refusal.SessionId);
                if (session != null)
                {
                    var folder = session.Folder ?? AllFolders.FirstOrDefault(f => f.Id == session.FolderId);
                    if (folder != null)
                    {
                        ShowFolderPage();
                        SelectFolderCore(folder);
                        ShowFolderPageFor(folder, session);
                        UpdateSidebarHighlights();
                    }
                }
            }

            await ShowErrorDialogAsync("Couldn't start the session's agent", refusal.Message);
            // A refused launch can leave rows the signal missed; one refresh settles them.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // Errors are logged rather than thrown, since nothing awaits this task from the event.
            _logger?.LogWarning(ex, "Reporting a refused launch of folder session {SessionId} failed", refusal.SessionId);
        }
    }


    /// <summary>
    /// Creates a session in the chosen folder and the mode the page's toggle is on.
    /// </summary>
    [RelayCommand]
    private async Task CreateFolderSessionAsync(FolderNodeViewModel folder)
    {
        // The page's toggle decides between an isolated session and a linked one.
        if (IsolatedFolderSessions)
        {
            await CreateFolderSessionAndFocusAsync(folder);
        }
        else
        {
            await CreateFolderLinkSessionAndFocusAsync(folder);
        }
    }

    /// <summary>
    /// Creates a folder session, opens its agent when one was launched, and focuses the folder page. A cancelled
    /// dialog silently does nothing. The onboarding's guided launch reuses this so both share one codepath.
    /// </summary>
    internal async Task<FolderSessionLaunchOutcome?> CreateFolderSessionAndFocusAsync(
        FolderNodeViewModel? folder, string? seedPrompt = null, OnboardingCreateMode? onboarding = null)
    {
        // With no folder given, the current one is used; with none, or no AI panel, nothing is
        // created.
        folder ??= CurrentFolder;
        if (folder is null || AiPanel is null)
        {
            return null;
        }

        // Captured so the guide can arm "type the next step, then press Enter" — but only when the agent was launched
        // with NO prompt; any visible prompt means the typed command must not land in it.
        CreateWorkspaceDialogResult? choices = null;
        var outcome = await AiPanel.CreateFolderSessionAsync(
            FolderSessionLaunchTarget.For(folder), seedPrompt, c => choices = c, onboarding);
        if (outcome is null)
        {
            return null;
        }

        // The refresh runs before the lookups so the new session is found. If the folder vanished,
        // the old node is used.
        await RefreshAsync();
        var refreshed = AllFolders.FirstOrDefault(f => f.Id == folder.Id) ?? folder;
        switch (outcome.Kind)
        {
            case FolderSessionLaunchOutcomeKind.Created:
                if (outcome.AgentLaunched)
                {
                    var session = FindFolderSessionById(outcome.SessionId);
                    if (session != null)
                    {
                        SelectFolderSessionCore(session);
                        // The type-and-enter guide is armed only outside onboarding-driven
                        // creation and only for an agent launched with no prompt.
                        if (onboarding is null && OnboardingViewModel.IsPromptlessAgentLaunch(choices))
                        {
                            Onboarding.ArmTypeAndEnter(session.Path);
                        }
                    }
                }

                break;
            case FolderSessionLaunchOutcomeKind.Cancelled:
                // After a cancel, the folder is selected only when the workspace tab shows neither
                // a terminal nor a folder preparation, so neither is replaced.
                if (IsWorkspaceTabSelected && AiPanel.CurrentTerminalDirectory is null
                    && AiPanel.FolderPreparation is null)
                {
                    SelectFolder(refreshed);
                }
                Toasts.Show("Session cancelled");
                break;
            case FolderSessionLaunchOutcomeKind.Failed:
                // A failure always returns to the folder before the dialog explains what happened.
                SelectFolder(refreshed);
                await ShowErrorDialogAsync(
                    "Couldn't create the folder session",
                    (outcome.Message ?? "Something went wrong.")
                    + (outcome.LeftNeedsRecovery
                        ? " Zensavex kept what it created so nothing is lost; open the folder to recover or discard it."
                        : string.Empty));
                break;
        }

        return outcome;
    }

}
