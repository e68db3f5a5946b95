using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Services.Onboarding;
using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Onboarding;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Onboarding;

/// <summary>
/// The first launch's record in the setup store, over the program's settings on a temp data folder,
/// and the getting-started checklist the window shows from it.
/// </summary>
public class FirstLaunchFinishedTests
{
    [Fact]
    public async Task A_confirmed_first_launch_is_read_back_on_the_next_launch_as_setup_finished()
    {
        await using var host = await AppCoreHost.StartAsync();

        // A fresh data folder is offered the first-run setup.
        var store = new OnboardingSetupStore(host.Scopes);
        var fresh = await store.ReloadAsync();
        Assert.True(fresh.Eligible);
        Assert.Null(fresh.Attempt);

        // The first agent is started for a repository, then confirmed running: the attempt is
        // written, then confirmed together with the setup's state, as the window records them.
        var repositoryId = Guid.NewGuid();
        var attempt = new OnboardingAttempt(Guid.NewGuid(), OnboardingTargetKinds.Repository, repositoryId,
            "claude", "Fix the login page", DateTime.UtcNow);
        Assert.True(await store.ReplaceAttemptAsync(null, attempt,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["onboarding.setup.state"] = "inProgress",
                ["onboarding.setup.agent"] = "claude",
                ["onboarding.setup.target"] = OnboardingSetupSettings.FormatTarget(OnboardingTargetKinds.Repository, repositoryId),
            }));
        Assert.True(await store.UpdateAttemptAsync(attempt.Id, a => a with { ConfirmedAtUtc = DateTime.UtcNow },
            new Dictionary<string, string>(StringComparer.Ordinal) { ["onboarding.setup.state"] = "completed" }));

        // The next launch reads it back from the database: setup is finished, the attempt confirmed.
        var nextLaunch = await new OnboardingSetupStore(host.Scopes).ReloadAsync();
        Assert.Equal("completed", nextLaunch.State);
        Assert.Equal(attempt.Id, nextLaunch.Attempt?.Id);
        Assert.NotNull(nextLaunch.Attempt?.ConfirmedAtUtc);

        // So the checklist shows the three steps done and moves on to the optional ones.
        var checklist = new GettingStartedChecklistViewModel();
        checklist.Apply(new GettingStartedChecklistFacts(nextLaunch,
            new FirstLaunchStatus(attempt.Id, FirstLaunchState.Confirmed), TargetName: "web"));
        Assert.Equal(GettingStartedChecklistViewModel.StepCount, checklist.ProgressCount);
        Assert.True(checklist.AgentsItem.IsDone && checklist.ProjectItem.IsDone && checklist.FirstAgentItem.IsDone);
        Assert.True(checklist.ShowOptional);
        Assert.Equal("All 3 steps done · the rest is optional", checklist.HeaderSubtitle);
    }

    [Fact]
    public void A_first_workspace_that_is_gone_puts_the_project_step_back_with_attention()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["onboarding.setup.eligible"] = "true",
            ["onboarding.setup.state"] = "inProgress",
            ["onboarding.setup.agent"] = "codex",
            ["onboarding.setup.target"] = OnboardingSetupSettings.FormatTarget(OnboardingTargetKinds.Repository, Guid.NewGuid()),
        };
        var snapshot = OnboardingSetupSettings.FromValues(values);

        var checklist = new GettingStartedChecklistViewModel();
        checklist.Apply(new GettingStartedChecklistFacts(snapshot,
            new FirstLaunchStatus(null, FirstLaunchState.WorkspaceGone)));

        Assert.True(checklist.AgentsItem.IsDone);
        Assert.True(checklist.ProjectItem.IsCurrent);
        Assert.True(checklist.ProjectItem.IsAttention);
        Assert.True(checklist.IsRowNextAttention);
        Assert.Equal(1, checklist.ProgressCount);
    }
}
