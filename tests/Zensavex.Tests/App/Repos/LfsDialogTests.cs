/*
 * Creates a linked worktree on a new "art" branch and opens the LFS dialog for that worktree
 * rather than the main checkout. It then tracks a pattern and checks the pattern both in that
 * worktree's .gitattributes and in the dialog's tracked list.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Repos;

public sealed class LfsDialogTests
{
    [Fact]
    public async Task A_pattern_tracked_in_a_worktree_that_is_not_the_main_checkout_lists_in_the_lfs_dialog()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.Repository(host.Root);
        var (repositoryId, _) = await RepoFixtures.AddAsync(host, path);
        var target = Path.Combine(host.Root, "repo-art");
        Guid worktreeId;
        using (var scope = host.Scopes.CreateScope())
        {
            var worktrees = scope.ServiceProvider.GetRequiredService<IWorktreeService>();
            // CreateNewBranch with base "main" gives the worktree a branch of its own in its own
            // folder, apart from the repository path.
            worktreeId = (await worktrees.CreateWorktreeAsync(
                new CreateWorktreeRequest(repositoryId, target, "art", CreateNewBranch: true, BaseBranch: "main"))).Id;
        }

        // As MainWindowViewModel.OpenLfsAsync opens it for the current workspace.
        var lfs = new LfsDialogViewModel(worktreeId, host.Scopes);
        await lfs.LoadAsync();
        lfs.NewPattern = "*.psd";
        await lfs.TrackPatternCommand.ExecuteAsync(null);

        // The file is read under target, not the repository path, so a pattern written to the main
        // checkout would not pass.
        Assert.Contains("*.psd", File.ReadAllText(Path.Combine(target, ".gitattributes")));
        Assert.Equal("*.psd", Assert.Single(lfs.TrackedPatterns));
    }
}
