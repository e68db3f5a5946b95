/*
 * Walks a repository and a worktree through IRepoService and IWorktreeService. A real git
 * repository is created with one commit and added twice, to show the second add returns the same
 * row. A worktree on a new branch is then created, listed beside the primary worktree and deleted
 * together with its local branch, and each step is checked through the file system and git.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;

namespace Zensavex.Tests.Application;

public sealed class WorktreeTests
{
    [Fact]
    public async Task A_repository_is_added_and_a_worktree_created_listed_and_removed()
    {
        await using var host = await AppCoreHost.StartAsync();
        var repoPath = Path.Combine(host.Root, "app");
        Directory.CreateDirectory(repoPath);
        CommitTests.Git(repoPath, "init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(repoPath, "README.md"), "hello\n");
        CommitTests.Git(repoPath, "add", "README.md");
        CommitTests.Git(repoPath, "commit", "-q", "-m", "initial");

        using var scope = host.Services.CreateScope();
        var repos = scope.ServiceProvider.GetRequiredService<IRepoService>();
        var worktrees = scope.ServiceProvider.GetRequiredService<IWorktreeService>();

        var repo = await repos.AddLocalRepositoryAsync(repoPath);
        Assert.Equal("app", repo.DisplayName);
        Assert.Equal("main", repo.DefaultBranch);
        // Adding the same folder again gives the same repository.
        Assert.Equal(repo.Id, (await repos.AddLocalRepositoryAsync(repoPath)).Id);

        var target = Path.Combine(host.Root, "app-feature");
        // CreateNewBranch with BaseBranch main makes feature/login from main and checks it out in
        // the new folder, which the branch --show-current check confirms.
        var created = await worktrees.CreateWorktreeAsync(new CreateWorktreeRequest(repo.Id, target, "feature/login", CreateNewBranch: true, BaseBranch: "main"));
        Assert.True(File.Exists(Path.Combine(target, "README.md")));
        Assert.Equal("feature/login", CommitTests.Git(target, "branch", "--show-current"));

        var listed = await repos.ListWorktreesAsync(repo.Id);
        Assert.Contains(listed, w => w.Id == created.Id && w.BranchName == "feature/login");
        // The repository's own folder is listed as the primary worktree; no worktree service call
        // created it.
        Assert.Contains(listed, w => w.IsPrimary && w.Path == repoPath);

        var deleted = await worktrees.DeleteWorktreeAsync(created.Id, deleteLocalBranch: true);
        Assert.Equal(WorktreeDeleteOutcome.Removed, deleted.Outcome);
        Assert.False(Directory.Exists(target));
        Assert.DoesNotContain(await repos.ListWorktreesAsync(repo.Id), w => w.Id == created.Id);
        // deleteLocalBranch: true also removes the branch, so git lists nothing for it in the main
        // repository.
        Assert.Equal("", CommitTests.Git(repoPath, "branch", "--list", "feature/login"));
    }
}
