/*
 * Merges diverged fixture branches, which conflict on greeting.txt, and resolves the conflict
 * through the resolver view model. It checks the resulting merge commit and the clean status. A
 * second test checks that marking a file resolved before its content has loaded keeps it
 * conflicted. The merge dialog only yields a result, and MergeAsync performs the merge, throwing
 * the conflict exception and leaving the merge in progress for the resolver to read.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Repos;

public sealed class MergeConflictTests
{
    [Fact]
    public async Task A_merge_that_conflicts_is_resolved_in_the_conflict_resolver_and_committed()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.RepositoryWithDivergedBranches(host.Root);
        var (repositoryId, worktreeId) = await RepoFixtures.AddAsync(host, path);

        // The merge dialog as MainWindowViewModel.MergeBranchAsync opens it for the current workspace.
        var merge = new MergeDialogViewModel(repositoryId, worktreeId, "main", null, host.Scopes);
        await merge.LoadAsync();
        Assert.Contains("feature", merge.AvailableBranches);
        merge.SelectedSourceBranch = "feature";
        merge.MergeCommand.Execute(null);
        // The merge command only fills Result with source, mode and message, and nothing has run
        // against git yet.
        Assert.NotNull(merge.Result);

        // RunGitOperationAsync runs the merge; a conflict opens the resolver.
        using (var scope = host.Scopes.CreateScope())
        {
            var ops = scope.ServiceProvider.GetRequiredService<IBranchOpsService>();
            await Assert.ThrowsAsync<GitMergeConflictException>(() =>
                ops.MergeAsync(worktreeId, merge.Result!.SourceRef, merge.Result.Mode, merge.Result.Message));
        }

        var resolver = new ConflictResolverWindowViewModel(worktreeId, path, host.Scopes);
        bool? closedWith = null;
        resolver.RequestClose = ok => closedWith = ok;
        await resolver.LoadAsync();
        var file = Assert.Single(resolver.Files);
        Assert.Equal("greeting.txt", file.Path);
        // Hunks load after the file is selected, so the test waits for them before taking a side.
        await RepoFixtures.WaitUntil(() => resolver.HasConflictHunks);

        // Take the feature side of the one hunk, mark the file resolved, continue the merge.
        resolver.TakeHunkTheirsCommand.Execute(resolver.Hunks[0]);
        // Taking theirs for the one hunk yields the feature line, and CRLF is folded to LF so the
        // comparison ignores line-ending form.
        Assert.Equal("hello from feature\n", resolver.ResultText.Replace("\r\n", "\n"));
        await resolver.MarkResolvedCommand.ExecuteAsync(null);
        // A file marked resolved leaves the conflicted list, and the list being empty is the state
        // Continue runs from.
        Assert.Empty(resolver.Files);
        await resolver.ContinueCommand.ExecuteAsync(null);

        Assert.Null(resolver.ErrorMessage);
        Assert.True(closedWith);
        Assert.Equal("hello from feature\n", File.ReadAllText(Path.Combine(path, "greeting.txt")).Replace("\r\n", "\n"));
        // rev-list --parents prints the commit followed by its parents, so three entries mean a
        // merge commit with two parents.
        var parents = CommitTests.Git(path, "rev-list", "--parents", "-n", "1", "HEAD").Trim().Split(' ');
        Assert.Equal(3, parents.Length);
        // An empty porcelain status means no conflicted, staged or leftover changes remain.
        Assert.Equal(string.Empty, CommitTests.Git(path, "status", "--porcelain").Trim());
    }

    [Fact]
    public async Task Marking_a_file_resolved_before_its_content_has_loaded_leaves_it_conflicted()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.RepositoryWithDivergedBranches(host.Root);
        var (_, worktreeId) = await RepoFixtures.AddAsync(host, path);
        using (var scope = host.Scopes.CreateScope())
        {
            await Assert.ThrowsAsync<GitMergeConflictException>(() => scope.ServiceProvider
                .GetRequiredService<IBranchOpsService>().MergeAsync(worktreeId, "feature", MergeMode.Default, null));
        }

        // Mark resolved right after the first file is selected, before its stage content is read.
        var resolver = new ConflictResolverWindowViewModel(worktreeId, path, host.Scopes);
        await resolver.LoadAsync();
        // No wait for hunks here, so marking resolved runs before the stage content of the
        // selected file has been read.
        await resolver.MarkResolvedCommand.ExecuteAsync(null);

        // The file is still listed and the working file still has the conflicted text with the
        // feature line, so it was not written over or staged.
        Assert.Single(resolver.Files);
        Assert.Contains("hello from feature", File.ReadAllText(Path.Combine(path, "greeting.txt")));
    }
}
