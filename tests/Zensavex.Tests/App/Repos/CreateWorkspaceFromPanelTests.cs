using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Repos;

public sealed class CreateWorkspaceFromPanelTests
{
    [Fact]
    public async Task The_worktree_prepared_while_the_dialog_was_open_is_kept_when_the_workspace_adopts_it()
    {
        var dialogs = new ConfirmingDialogs("Add a farewell line");
        await using var host = await AppCoreHost.StartAsync(s => s.AddSingleton<IDialogService>(dialogs));
        var path = RepoFixtures.Repository(host.Root);
        var (repositoryId, _) = await RepoFixtures.AddAsync(host, path);
        var panel = new AiPanelViewModel(host.Scopes);

        // The sidebar's "New workspace…": the dialog opens while a worktree off main is prepared,
        // and Create adopts that worktree.
        var created = await panel.CreateWorkspaceAsync(repositoryId);

        Assert.NotNull(created);
        Assert.Equal(created, panel.SelectedWorkspacePath);
        // Work the panel left running without awaiting it (the discard of an unused speculation).
        await Task.Delay(500);
        Assert.True(File.Exists(Path.Combine(created!, "greeting.txt")));
        using var scope = host.Scopes.CreateScope();
        var worktrees = await scope.ServiceProvider.GetRequiredService<IRepoService>().ListWorktreesAsync(repositoryId);
        Assert.Contains(worktrees, w => Path.GetFullPath(w.Path) == Path.GetFullPath(created));
    }

    [Fact]
    public async Task A_cloud_launch_starts_in_the_project_picked_in_the_dialog()
    {
        var cloud = new RecordingCloudLauncher();
        var dialogs = new ConfirmingDialogs("Add a farewell line", async dialog =>
        {
            // The user switches the project chip to the other repository and turns on Run in cloud.
            dialog.SelectProject(dialog.Projects.Single(p => p.Path is { } path && path.Contains("other")));
            await RepoFixtures.WaitUntil(() => !dialog.IsLoadingBranches);
            dialog.IsCloudAvailable = true;
            dialog.RunInCloud = true;
        });
        await using var host = await AppCoreHost.StartAsync(s => s.AddSingleton<IDialogService>(dialogs).AddSingleton<IClaudeCloudSessionLauncher>(cloud));
        var (repositoryId, _) = await RepoFixtures.AddAsync(host, RepoFixtures.Repository(host.Root));
        var other = RepoFixtures.Repository(Path.Combine(host.Root, "other"));
        await RepoFixtures.AddAsync(host, other);

        await new AiPanelViewModel(host.Scopes).CreateWorkspaceAsync(repositoryId);

        Assert.Equal(Path.GetFullPath(other), Path.GetFullPath(Assert.Single(cloud.RepoPaths)));
    }

    /// <summary>Records the repository each cloud session is asked for and refuses it, so the dialog stays open.</summary>
    private sealed class RecordingCloudLauncher : IClaudeCloudSessionLauncher
    {
        public List<string> RepoPaths { get; } = [];

        public Task<Zensavex.Domain.ValueObjects.CloudSessionRef> CreateAsync(string repoPath, string description, string? claudeConfigDir = null, CancellationToken cancellationToken = default)
        {
            RepoPaths.Add(repoPath);
            throw new InvalidOperationException("No cloud here");
        }
    }

    /// <summary>The user types a prompt in the create-workspace dialog and presses Create.</summary>
    private sealed class ConfirmingDialogs(string prompt, Func<CreateWorkspaceDialogViewModel, Task>? choose = null) : IDialogService
    {
        public bool HasOwner => true;
        public bool IsModalOpen => false;
        public event EventHandler? ModalOpening { add { } remove { } }

        public async Task<TResult> ShowDialogAsync<TResult>(object viewModel)
        {
            var dialog = Assert.IsType<CreateWorkspaceDialogViewModel>(viewModel);
            dialog.Prompt = prompt;
            if (choose is not null) await choose(dialog);
            await dialog.CreateCommand.ExecuteAsync(null);
            return (TResult)(object)(dialog.Result is not null);
        }

        public Task ShowDialogAsync(object viewModel) => throw new NotSupportedException();
        public void ShowWindow(object viewModel) => throw new NotSupportedException();
    }
}
