using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Application.Services.Onboarding;
using Zensavex.Domain.Enums;

namespace Zensavex.App.Services.Onboarding;

/// <summary>
/// Judges the stored first launch (<see cref="OnboardingAttempt"/>) for the main window: whether it
/// is confirmed, still starting, held, refused, failed, in need of recovery, gone, or has to be
/// started by hand after a restart. A folder attempt's session is looked up through the folder
/// session service; the window adds what it saw of the launch in this run.
/// </summary>
internal sealed class FirstLaunchTracker
{
    private readonly IServiceScopeFactory? _scopeFactory;
    private readonly Func<bool> _isolatedFolderSessions;

    public FirstLaunchTracker(IServiceScopeFactory? scopeFactory, Func<bool> isolatedFolderSessions)
    {
        _scopeFactory = scopeFactory;
        _isolatedFolderSessions = isolatedFolderSessions;
    }

    /// <summary>
    /// Whether an agent event proves the first launch's agent is up: it is working, waiting on the
    /// user, or at its prompt. Ends and exits prove nothing.
    /// </summary>
    public static bool IsPositive(AgentStatusEvent e) =>
        e.Kind is AgentEventKind.Working or AgentEventKind.Waiting or AgentEventKind.Idle or AgentEventKind.Ready;

    /// <summary>The verdict when the attempt could not be checked now.</summary>
    public static FirstLaunchStatus CouldNotCheckNow(OnboardingAttempt attempt) =>
        new(attempt.Id, FirstLaunchState.CheckFailed, "Zensavex couldn't check the first session right now.");

    /// <summary>
    /// The verdict on <paramref name="attempt"/>. <paramref name="startedThisRun"/> says this window
    /// started it; <paramref name="live"/> is this window's own launch result for it, if any.
    /// </summary>
    public async Task<FirstLaunchStatus> ReconcileAsync(
        OnboardingAttempt attempt, bool startedThisRun, FolderAgentLaunchResult? live)
    {
        string? workspacePath = null;
        Guid? folderSessionId = null;
        var isFolder = string.Equals(attempt.TargetKind, "folder", StringComparison.Ordinal);
        // A folder attempt runs in its folder session, unless it runs in a standalone session or
        // isolated folder sessions are off.
        if (isFolder && attempt.StandaloneSessionId is null && attempt.FolderSessionId is { } sessionId
            && _isolatedFolderSessions())
        {
            if (_scopeFactory is null) return CouldNotCheckNow(attempt);
            Zensavex.Application.Dto.FolderSessions.FolderSessionDetail? detail;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                detail = await scope.ServiceProvider.GetRequiredService<IFolderSessionService>().GetAsync(sessionId);
            }
            catch (Exception)
            {
                return CouldNotCheckNow(attempt);
            }
            if (detail is null)
            {
                return new(attempt.Id, attempt.CreatedAtUtc.HasValue ? FirstLaunchState.WorkspaceGone : FirstLaunchState.NoWorkspace);
            }
            workspacePath = detail.Summary.WorkspaceRoot;
            folderSessionId = sessionId;
            if (detail.Summary.State == FolderSessionState.NeedsRecovery && attempt.ConfirmedAtUtc is null)
            {
                return new(attempt.Id, FirstLaunchState.NeedsRecovery, null, workspacePath, folderSessionId);
            }
        }

        if (attempt.ConfirmedAtUtc.HasValue)
        {
            return new(attempt.Id, FirstLaunchState.Confirmed, null, workspacePath, folderSessionId);
        }
        if (attempt.LeftNeedsRecovery)
        {
            return new(attempt.Id, FirstLaunchState.NeedsRecovery, attempt.Reason, workspacePath, folderSessionId);
        }

        // What this window saw of the launch.
        if (live is { } result)
        {
            var state = result.Disposition switch
            {
                FolderAgentLaunchDisposition.Held => FirstLaunchState.Held,
                FolderAgentLaunchDisposition.Refused => FirstLaunchState.Refused,
                FolderAgentLaunchDisposition.Failed => FirstLaunchState.Failed,
                _ => FirstLaunchState.Starting,
            };
            return new(attempt.Id, state, result.Reason, workspacePath, folderSessionId);
        }
        // Started in this run and not confirmed yet: still starting. Otherwise the app restarted
        // before the agent was seen, and the task has to be started by hand; a launch the store
        // recorded leaves that uncertain.
        if (startedThisRun)
        {
            return new(attempt.Id, FirstLaunchState.Starting, null, workspacePath, folderSessionId);
        }
        return new(attempt.Id,
            string.Equals(attempt.Disposition, "launched", StringComparison.Ordinal) ? FirstLaunchState.Uncertain : FirstLaunchState.StartAgent,
            null, workspacePath, folderSessionId);
    }
}
