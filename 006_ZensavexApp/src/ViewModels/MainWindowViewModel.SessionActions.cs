using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Views;
using Zensavex.Application.Services.StandaloneSessions;

namespace Zensavex.App.ViewModels;

/// <summary>
/// MainWindowViewModel members its pieces call that no piece defined, written from their callers.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>Points the sidebar and the agent panel at a standalone session; false when there is no panel or path.</summary>
    private bool EnterStandaloneSession(StandaloneSessionNodeViewModel session)
    {
        if (AiPanel is null || string.IsNullOrWhiteSpace(session.Path)) return false;
        HighlightWorkspace(session);
        ShowWorkspaceScreen();
        AiPanel.ShowStandaloneSession(session.Path);
        return true;
    }

    /// <summary>Runs <paramref name="open"/> once the session's folder is there.</summary>
    private async Task OpenStandaloneSessionAgentAsync(StandaloneSessionNodeViewModel session, Func<Task> open)
    {
        if (!await EnsureStandaloneSessionFolderAsync(session)) return;
        await open();
    }

    /// <summary>Opens the standalone session and resumes agent session <paramref name="agentSessionId"/> in <paramref name="path"/>.</summary>
    private async Task OpenStandaloneSessionAtAsync(StandaloneSessionNodeViewModel session, string agentSessionId, string path)
    {
        if (!EnterStandaloneSession(session)) return;
        await OpenStandaloneSessionAgentAsync(session, () => AiPanel.OpenSessionAsync(path, null, agentSessionId));
        if (_scopeFactory is null) return;
        using var scope = _scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IStandaloneSessionService>().RecordResumeSessionAsync(session.Id, agentSessionId);
    }

    /// <summary>Relaunch from the panel's ended card: reopens the session rooted at <paramref name="root"/>.</summary>
    private Task RelaunchStandaloneSessionAsync(string root)
    {
        if (StandaloneSessionAt(root) is not { } session || !EnterStandaloneSession(session))
            return AiPanel?.ShowWorkspaceAsync(root) ?? Task.CompletedTask;
        return OpenStandaloneSessionAgentAsync(session, () => AiPanel.ShowWorkspaceAsync(session.Path, null));
    }

    /// <summary>Makes sure the session's folder exists; when it can't be had the panel shows the ended card.</summary>
    private Task<bool> EnsureStandaloneSessionFolderAsync(StandaloneSessionNodeViewModel session)
    {
        try
        {
            Directory.CreateDirectory(session.Path);
            return Task.FromResult(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            AiPanel?.ShowStandaloneFolderUnavailable(session.Path);
            return Task.FromResult(false);
        }
    }

    /// <summary>Opens a pull request's comment thread in its window.</summary>
    private void OnCommentsRequested(object? sender, Zensavex.Application.Dto.OpenCommentsEventArgs e)
    {
        if (_scopeFactory is null) return;
        var vm = new PrCommentsWindowViewModel(e.PullRequestId, e.ExternalId, e.Title, _scopeFactory, e.State);
        new PrCommentsWindow { DataContext = vm }.Show();
        _ = vm.LoadCommand.ExecuteAsync(null);
    }

    /// <summary>Opens the conflict resolver for the worktree whose detail asked for it.</summary>
    private void OnOpenResolverRequested(object? sender, EventArgs e)
    {
        if (sender is not WorktreeDetailViewModel detail || _scopeFactory is null) return;
        var vm = new ConflictResolverWindowViewModel(detail.Node.Id, detail.Node.Path, _scopeFactory);
        new ConflictResolverWindow { DataContext = vm }.Show();
        _ = vm.LoadAsync();
    }

    /// <summary>The agent's session title names the standalone session row it runs in.</summary>
    private void OnPrimarySessionTitleChanged(object? sender, AiPanelViewModel.PrimarySessionTitle title)
    {
        if (StandaloneSessionAt(title.Directory) is { } session && !string.IsNullOrWhiteSpace(title.Title))
            session.AgentTitle = title.Title;
    }

    /// <summary>
    /// Asks when (ScheduleEnterDialog) and arms the workspace's primary tab for that time; the shell's
    /// tick presses Enter once it is due, and the properties' Cancel drops it.
    /// </summary>
    private async Task ScheduleTypeAndEnterAsync(WorkspacePropertiesViewModel.ScheduleEnterRequest request)
    {
        if (_dialogService is null || AiPanel?.PrimaryTabKeyFor(request.Path) is not { } key) return;
        var dialog = new ScheduleEnterDialogViewModel(request.FiveHourResetsAt);
        if (!await _dialogService.ShowDialogAsync<bool>(dialog) || dialog.ResultDueUtc is not { } dueUtc) return;
        ScheduledEnters.Schedule(request.Path, key, dueUtc, DateTime.UtcNow);
    }
}
