using Zensavex.App.Services.Onboarding;
using Zensavex.Application.Services.Onboarding;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Shell;

/// <summary>
/// The main window's verdict on the stored first launch (<see cref="FirstLaunchTracker"/>), over the
/// Application's services on a temp data folder, as MainWindowViewModel builds it.
/// </summary>
public sealed class FirstLaunchTrackerTests
{
    [Fact]
    public async Task A_folder_attempt_whose_session_is_gone_reads_as_gone_once_created_and_as_no_workspace_before()
    {
        await using var host = await AppCoreHost.StartAsync();
        var tracker = new FirstLaunchTracker(host.Scopes, () => true);
        var attempt = new OnboardingAttempt(Guid.NewGuid(), "folder", Guid.NewGuid(), "claude", "Fix the build",
            DateTime.UtcNow, FolderSessionId: Guid.NewGuid());

        var never = await tracker.ReconcileAsync(attempt, startedThisRun: true, live: null);
        var created = await tracker.ReconcileAsync(attempt with { CreatedAtUtc = DateTime.UtcNow }, startedThisRun: true, live: null);

        Assert.Equal(FirstLaunchState.NoWorkspace, never.State);
        Assert.Equal(FirstLaunchState.WorkspaceGone, created.State);
        Assert.Equal(attempt.Id, created.AttemptId);
    }

    [Fact]
    public async Task A_repository_attempt_is_starting_in_its_run_and_must_be_started_by_hand_after_a_restart()
    {
        await using var host = await AppCoreHost.StartAsync();
        var tracker = new FirstLaunchTracker(host.Scopes, () => true);
        var attempt = new OnboardingAttempt(Guid.NewGuid(), "repository", Guid.NewGuid(), "claude", "Fix the build",
            DateTime.UtcNow, CreatedAtUtc: DateTime.UtcNow);

        Assert.Equal(FirstLaunchState.Starting, (await tracker.ReconcileAsync(attempt, true, null)).State);
        Assert.Equal(FirstLaunchState.StartAgent, (await tracker.ReconcileAsync(attempt, false, null)).State);
        Assert.Equal(FirstLaunchState.Uncertain, (await tracker.ReconcileAsync(attempt with { Disposition = "launched" }, false, null)).State);
        Assert.Equal(FirstLaunchState.Confirmed, (await tracker.ReconcileAsync(attempt with { ConfirmedAtUtc = DateTime.UtcNow }, false, null)).State);
    }
}
