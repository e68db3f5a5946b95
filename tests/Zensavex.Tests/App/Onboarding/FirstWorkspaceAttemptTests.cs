using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Tests.App.Repos;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Onboarding;

/// <summary>
/// The setup's last step as the main window runs it: the agent panel's create dialog in onboarding
/// mode over a repository, which must hand the first launch's attempt back against the workspace it made.
/// </summary>
public sealed class FirstWorkspaceAttemptTests
{
    [Fact]
    public async Task Creating_the_first_workspace_of_a_repository_saves_the_attempt_against_that_workspace()
    {
        await using var host = await AppCoreHost.StartAsync(services =>
            services.AddSingleton<IDialogService>(new CreatingDialogs()));
        var path = RepoFixtures.Repository(host.Root);
        var (repositoryId, _) = await RepoFixtures.AddAsync(host, path);

        var saved = new List<(OnboardingReservation Reservation, CreateWorkspaceDialogResult Result, string Task)>();
        var mode = new OnboardingCreateMode(
            OnboardingCreateIntent.First, "claude", StarterTask.FirstWorkspace, OnboardingCreateStatusFacts.Unknown, null,
            (reservation, result, task) => { saved.Add((reservation, result, task)); return Task.CompletedTask; },
            _ => Task.CompletedTask);

        var panel = new AiPanelViewModel(host.Scopes);
        var created = await panel.CreateWorkspaceAsync(repositoryId, seedPrompt: "Explain the greeting", onboarding: mode);

        Assert.NotNull(created);
        var (reservation, _, task) = Assert.Single(saved);
        var slot = Assert.IsType<OnboardingReservation.Worktree>(reservation).Slot;
        Assert.Equal(created, slot.Path);
        Assert.Equal(repositoryId, slot.RepositoryId);
        Assert.Equal("Explain the greeting", task);
    }

    /// <summary>A dialog owner that presses Create on the create dialog it is shown.</summary>
    private sealed class CreatingDialogs : IDialogService
    {
        public bool HasOwner => true;
        public bool IsModalOpen => false;
        public event EventHandler? ModalOpening { add { } remove { } }

        public async Task<TResult> ShowDialogAsync<TResult>(object viewModel)
        {
            var dialog = Assert.IsType<CreateWorkspaceDialogViewModel>(viewModel);
            await dialog.CreateCommand.ExecuteAsync(null);
            return (TResult)(object)(dialog.Result is not null);
        }

        public Task ShowDialogAsync(object viewModel) => Task.CompletedTask;
        public void ShowWindow(object viewModel) { }
    }
}
