/*
 * Drives the init-repository dialog the way the main window does and then passes its result to the
 * repository service. It checks the .git folder, the branch and the gitignore on disk, and that
 * the repository is listed. The dialog only collects choices, and InitRepositoryAsync creates the
 * repository afterwards.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Repos;

public sealed class AddRepositoryTests
{
    [Fact]
    public async Task A_repository_created_from_the_init_dialog_is_on_disk_with_its_gitignore_and_listed()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = Path.Combine(host.Root, "new-repo");

        // The dialog as MainWindowViewModel.OpenInitRepositoryAsync opens it; it closes with true.
        var dialog = new InitRepoDialogViewModel(host.Scopes);
        bool? closedWith = null;
        dialog.RequestClose = ok => closedWith = ok;
        // The padded path checks that the dialog trims it, because the asserts below look under
        // the unpadded path.
        dialog.Path = "  " + path + " ";
        dialog.DefaultBranch = "trunk";
        dialog.SelectedGitignoreTemplate = ".NET";
        dialog.InitCommand.Execute(null);

        Assert.True(closedWith);
        Assert.NotNull(dialog.Result);

        // What the main window does with the result.
        Guid repositoryId;
        // Each service call runs in its own scope, so the id is carried out of this scope for the
        // listing check in a second one.
        using (var scope = host.Scopes.CreateScope())
        {
            var repos = scope.ServiceProvider.GetRequiredService<IRepoService>();
            var initialized = await repos.InitRepositoryAsync(dialog.Result!);
            repositoryId = initialized.RepositoryId;
        }

        Assert.True(Directory.Exists(Path.Combine(path, ".git")));
        // symbolic-ref on HEAD names the branch the new repository starts on, which must be the
        // chosen "trunk".
        Assert.Equal("trunk", CommitTests.Git(path, "symbolic-ref", "--short", "HEAD").Trim());
        Assert.Contains("bin/", File.ReadAllText(Path.Combine(path, ".gitignore")));
        using (var scope = host.Scopes.CreateScope())
        {
            var listed = await scope.ServiceProvider.GetRequiredService<IRepoService>().ListRepositoriesAsync();
            Assert.Contains(listed, r => r.Id == repositoryId);
        }
    }
}
