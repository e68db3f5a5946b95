using Zensavex.App.ViewModels;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Repos;

public sealed class StashDialogTests
{
    [Fact]
    public async Task A_pop_over_a_conflicting_edit_keeps_the_stash_and_its_error_stays_shown_until_a_good_stash()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.Repository(host.Root);
        var (repositoryId, worktreeId) = await RepoFixtures.AddAsync(host, path);
        var file = Path.Combine(path, "greeting.txt");

        // As MainWindowViewModel.OpenStashAsync opens it for the current workspace.
        var stash = new StashDialogViewModel(repositoryId, worktreeId, host.Scopes);
        await stash.LoadAsync();
        File.WriteAllText(file, "stashed\n");
        // The push stashes the "stashed" edit.
        await stash.PushCommand.ExecuteAsync(null);
        File.WriteAllText(file, "local edit\n");
        // The pop conflicts with the local edit; git keeps the stash when a pop fails.
        await stash.PopCommand.ExecuteAsync(null);

        Assert.Single(stash.Stashes);
        Assert.Equal("local edit\n", File.ReadAllText(file));
        Assert.False(string.IsNullOrEmpty(stash.ErrorMessage));

        // A successful push clears the earlier error and adds a second stash.
        await stash.PushCommand.ExecuteAsync(null);
        Assert.Null(stash.ErrorMessage);
        Assert.Equal(2, stash.Stashes.Count);
    }
}
