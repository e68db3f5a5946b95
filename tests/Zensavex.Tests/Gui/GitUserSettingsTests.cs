using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.ViewModels;
using Zensavex.Domain.Entities;
using Zensavex.Persistence;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.Gui;

public sealed class GitUserSettingsTests
{
    [Fact]
    public async Task A_repository_user_name_saved_in_settings_is_read_back_by_a_new_settings_view()
    {
        await using var host = await AppCoreHost.StartAsync();
        var repoPath = Path.Combine(host.Root, "repo");
        Directory.CreateDirectory(repoPath);
        CommitTests.Git(repoPath, "init", "-q", "-b", "main");
        Guid repositoryId;
        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
            // The row is added directly so the view model has a repository id to load; Fingerprint
            // is just test text.
            var repo = new Repository { CanonicalPath = repoPath, GitDir = Path.Combine(repoPath, ".git"), Fingerprint = "test", DefaultBranch = "main" };
            db.Repositories.Add(repo);
            await db.SaveChangesAsync();
            repositoryId = repo.Id;
        }

        var settings = new GitUserSettingsViewModel(host.Scopes, repoPath, repositoryId, "repo");
        await settings.LoadAsync();
        Assert.Null(settings.ErrorMessage);
        // The padded name must be saved trimmed, as the git read below checks.
        settings.LocalName = "  Ada Lovelace ";
        Assert.True(settings.LocalNameDraft.CanSave);
        await settings.LocalNameDraft.SaveCommand.ExecuteAsync(null);

        // Read with --local so the value is proven to be in the repository's own config and not
        // the global one.
        Assert.Equal("Ada Lovelace", CommitTests.Git(repoPath, "config", "--local", "user.name").Trim());
        // A second view model reads the name back from git, not from the first one's state.
        var reopened = new GitUserSettingsViewModel(host.Scopes, repoPath, repositoryId, "repo");
        await reopened.LoadAsync();
        Assert.Equal("Ada Lovelace", reopened.LocalName);
        Assert.True(reopened.HasLocalNameOverride);
    }
}
