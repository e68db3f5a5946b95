using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Repos;

public sealed class WorktreePushTests
{
    [Fact]
    public async Task Push_in_the_worktree_detail_sends_the_checked_out_branch_to_its_remote()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.Repository(host.Root);
        var remote = Path.Combine(host.Root, "remote.git");
        RepoFixtures.Git(host.Root, "init", "-q", "--bare", remote);
        RepoFixtures.Git(path, "remote", "add", "origin", remote);
        RepoFixtures.Git(path, "push", "-q", "-u", "origin", "main");
        File.WriteAllText(Path.Combine(path, "greeting.txt"), "hello again\n");
        RepoFixtures.Git(path, "commit", "-q", "-am", "second");
        var detail = await RepoFixtures.DetailAsync(host, path);
        await detail.LoadStatusCommand.ExecuteAsync(null);
        await RepoFixtures.WaitUntil(() => detail.HasUpstream);

        // The Push button: the sync service passes no branch name, the engine pushes HEAD.
        await detail.PushOrPublishCommand.ExecuteAsync(null);

        Assert.Null(detail.NetworkError);
        Assert.Equal("second", RepoFixtures.Git(remote, "log", "-1", "--format=%s", "main"));
    }
}
