/*
 * Fills the clone tab of the add-repository dialog with a local bare repository as the URL and
 * passes the resulting request to the repository service. It checks the worktree layout, the file
 * content, upstream tracking and the listing. Because the bare clone of a fixture repository acts
 * as the remote, no network is used.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;

namespace Zensavex.Tests.App.Repos;

public sealed class CloneRepositoryTests
{
    [Fact]
    public async Task A_repository_cloned_from_the_add_dialog_is_on_disk_and_listed()
    {
        await using var host = await Zensavex.Tests.Application.AppCoreHost.StartAsync();
        var source = RepoFixtures.Repository(host.Root);
        var bare = Path.Combine(host.Root, "origin.git");
        // A bare copy of the fixture gives a URL that git can clone from, with "main" as its
        // branch.
        RepoFixtures.Git(host.Root, "clone", "-q", "--bare", source, bare);
        var parent = Path.Combine(host.Root, "clones");
        Directory.CreateDirectory(parent);

        // The dialog as MainWindowViewModel.OpenAddRepositoryAsync opens it (no code-host account: no picker).
        var dialog = new AddRepositoryDialogViewModel(host.Scopes, await CodeHostAccountsRead.ReadAsync(host.Scopes));
        bool? closedWith = null;
        dialog.RequestClose = ok => closedWith = ok;
        Assert.False(dialog.HasProviderTab);
        dialog.IsCloneTab = true;
        dialog.Url = bare;
        dialog.ParentDirectory = " " + parent + " ";
        // The name comes from the last segment of the URL without ".git", so "origin.git" gives
        // "origin".
        Assert.Equal("origin", dialog.Name);
        Assert.Equal("Clone", dialog.SubmitLabel);
        dialog.SubmitCommand.Execute(null);

        Assert.True(closedWith);
        var request = dialog.Result!.CloneRequest!;
        // The request carries the parent directory trimmed of the padding added above.
        Assert.Equal(parent, request.ParentDirectory);

        // What the main window does with the result.
        Zensavex.Application.Dto.CloneRepositoryResult cloned;
        using (var scope = host.Scopes.CreateScope())
        {
            cloned = await scope.ServiceProvider.GetRequiredService<IRepoService>().CloneRepositoryAsync(request);
        }
        var repositoryId = cloned.RepositoryId;

        // The clone is a bare repository with the default branch checked out beside it.
        Assert.Equal(Path.Combine(parent, "origin", "main"), cloned.WorktreePath);
        Assert.Equal("hello\n", File.ReadAllText(Path.Combine(cloned.WorktreePath, "greeting.txt")));
        // ...tracking origin's branch, so the worktree can pull.
        Assert.Equal("origin/main", RepoFixtures.Git(cloned.WorktreePath, "rev-parse", "--abbrev-ref", "@{u}").Trim());
        using (var scope = host.Scopes.CreateScope())
        {
            var listed = await scope.ServiceProvider.GetRequiredService<IRepoService>().ListRepositoriesAsync();
            Assert.Contains(listed, r => r.Id == repositoryId);
        }
    }
}
