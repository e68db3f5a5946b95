/*
 * Handles folder sessions and the keys that tie agent sessions to them: it opens a folder session
 * in the AI panel and picks which agent session to resume, looks up and forgets entries in the
 * maps from session keys to tabs and sessions, and reacts to delete and discard events raised by
 * child view models. It also throttles how often a folder session's review count is re-read, using
 * per-session timestamps in _folderSessionCountRefreshedAt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{


    private async Task OpenFolderSessionAgentAsync(FolderSessionNodeViewModel session, string agentSessionId, string cwd)
    {
        if (session is null)
        {
            await ShowUnknownFolderSessionAsync().ConfigureAwait(true);
            return;
        }

        if (!EnterFolderSession(session, focusRepositoryId: null))
        {
            return;
        }

        // With no explicit id, the tracked session for the working directory wins, then the one
        // for the session's own folder path; if neither is tracked, null is passed.
        var resumeAgentSessionId = string.IsNullOrWhiteSpace(agentSessionId)
            ? TrackedAgentSessionAt(cwd) ?? TrackedAgentSessionAt(session.Path)
            : agentSessionId;

        await AiPanel!.OpenFolderSessionAsync(session.Id, session.Path, resumeAgentSessionId).ConfigureAwait(true);
        // The Git tab is revealed only when the current review belongs to this very session
        // instance.
        if (_folderReview is not null && ReferenceEquals(_folderReview.Session, session))
        {
            AiPanel.RevealGitTab();
        }
    }

    private string TrackedAgentSessionAt(string path)
        => _sessionByCwd.TryGetValue(WorkspacePathMatcher.Normalize(path), out var sessionId) ? sessionId : null;


    private string TabKeyOfSession(string sessionKey)
        => _agentSessionByTab.FirstOrDefault(kv => kv.Value.SessionKey == sessionKey).Key;


    private void ForgetStickySessionKey(string sessionKey)
    {
        _folderSessionBySessionKey.Remove(sessionKey);
        _standaloneSessionBySessionKey.Remove(sessionKey);
    }


    private void ForgetStickyStandaloneSessionKeys(Guid sessionId)
    {
        // The matching keys are copied with ToList first, because removing entries while
        // enumerating the dictionary would throw.
        foreach (var key in _standaloneSessionBySessionKey.Where(kv => kv.Value == sessionId).Select(kv => kv.Key).ToList())
        {
            _standaloneSessionBySessionKey.Remove(key);
        }
    }


    private bool IsFolderReviewOnScreen
        => _folderReview is not null
        && SelectedActivityTab == ActivityTab.Workspace
        && AiPanel is { GitTabOpened: true, IsGitTabSelected: true }
        && ReferenceEquals(AiPanel.FolderReview, _folderReview);


    /// <summary>
    /// This is an async void event handler, so any failure is caught and logged here rather than
    /// left unobserved.
    /// </summary>
    private async void OnHostedWorktreeDeleteRequested(object sender, System.EventArgs e)
    {
        if (sender is not WorktreeDetailViewModel detail)
        {
            return;
        }
        try
        {
            // The dialog appears only when the refusal call returns false.
            if (!await RefuseFolderSessionMemberDeleteAsync(detail.Node).ConfigureAwait(true))
            {
                await ShowErrorDialogAsync("This workspace is part of a folder session", "It belongs to a folder session. Discard that session to remove it.").ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Refusing a folder session member's delete failed");
        }
    }

    private void OnFolderReviewDiscardRequested(object sender, System.EventArgs e)
    {
        if (sender is FolderSessionReviewViewModel review)
        {
            // The node currently registered under the review's id is preferred, with the review's
            // own session as fallback; the returned task is not awaited.
            _ = DiscardFolderSessionAsync(FindFolderSessionById(review.SessionId) ?? review.Session);
        }
    }


    private System.Threading.Tasks.Task RefreshFolderSessionReviewCountAsync(
        FolderSessionNodeViewModel session,
        Zensavex.Domain.Enums.AgentEventKind kind)
    {
        // Sessions that are preparing, being removed or needing recovery are not counted.
        if (_scopeFactory is null || session.IsPreparing || session.IsBeingRemoved || session.NeedsRecovery)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        // No re-read while this session's review is already on screen.
        if (IsFolderReviewOnScreen && _folderReview.SessionId == session.Id)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        var now = System.DateTime.UtcNow;
        var blockingStatus = kind is Zensavex.Domain.Enums.AgentEventKind.Waiting
            or Zensavex.Domain.Enums.AgentEventKind.Idle
            or Zensavex.Domain.Enums.AgentEventKind.Exited;
        // Waiting, Idle and Exited events always re-read; any other kind is skipped if the last
        // check was less than ReviewCountRefreshInterval ago.
        if (!blockingStatus
            && _folderSessionCountRefreshedAt.TryGetValue(session.Id, out var lastCheckedAt)
            && now - lastCheckedAt < ReviewCountRefreshInterval)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }
        // The time is recorded before the read starts, so events arriving during the read are
        // throttled too.
        _folderSessionCountRefreshedAt[session.Id] = now;

        return FolderSessionCountRefresh = ReadFolderSessionCountAsync(session);
    }

}
