/*
 * Tests GitUserSettingsViewModel against real git repositories created under an AppCoreHost root.
 * Values are checked through git config and through a second view model loaded afresh. Each test
 * inits a repository and adds a matching Repository row before building the view model from the
 * host's scopes, the path, the id and a name. One test saves a local user name. The other points
 * GIT_CONFIG_GLOBAL at a temp file and expects signing to show as global only.
 */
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
        var repositoryId = await AddRepositoryAsync(host, repoPath);

        var settings = new GitUserSettingsViewModel(host.Scopes, repoPath, repositoryId, "repo");
        await settings.LoadAsync();
        Assert.Null(settings.ErrorMessage);
        // The spaces around the name check trimming: git must end up with "Ada Lovelace".
        settings.LocalName = "  Ada Lovelace ";
        Assert.True(settings.LocalNameDraft.CanSave);
        await settings.LocalNameDraft.SaveCommand.ExecuteAsync(null);

        // Reading with --local proves the save went to the repository's own config, not a global
        // one.
        Assert.Equal("Ada Lovelace", CommitTests.Git(repoPath, "config", "--local", "user.name").Trim());
        var reopened = new GitUserSettingsViewModel(host.Scopes, repoPath, repositoryId, "repo");
        await reopened.LoadAsync();
        // The second view model sees the saved name on load and marks it as a local override.
        Assert.Equal("Ada Lovelace", reopened.LocalName);
        Assert.True(reopened.HasLocalNameOverride);
    }

    [Fact]
    public async Task Signing_set_only_in_the_global_config_shows_as_global_not_as_a_repository_override()
    {
        await using var host = await AppCoreHost.StartAsync();
        var globalConfig = Path.Combine(host.Root, "gitconfig");
        // The file uses git config syntax to set commit.gpgsign and user.signingkey globally only.
        File.WriteAllText(globalConfig, "[commit]\n\tgpgsign = true\n[user]\n\tsigningkey = ABC123\n");
        var repoPath = Path.Combine(host.Root, "repo");
        var repositoryId = await AddRepositoryAsync(host, repoPath);

        // The old value is saved and restored in finally, since environment variables are
        // process-wide and would otherwise reach other tests.
        var old = Environment.GetEnvironmentVariable("GIT_CONFIG_GLOBAL");
        Environment.SetEnvironmentVariable("GIT_CONFIG_GLOBAL", globalConfig);
        try
        {
            var settings = new GitUserSettingsViewModel(host.Scopes, repoPath, repositoryId, "repo");
            await settings.LoadAsync();
            Assert.Null(settings.ErrorMessage);
            // The global draft's Baseline holds the key read from the global file, while neither
            // local override flag is set.
            Assert.Equal("ABC123", settings.GlobalSigningKeyDraft.Baseline);
            Assert.False(settings.HasLocalSignOverride);
            Assert.False(settings.HasLocalSigningKeyOverride);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GIT_CONFIG_GLOBAL", old);
        }
    }

    /// <summary>A new git repository at repoPath, added to the database as the program adds one.</summary>
    private static async Task<Guid> AddRepositoryAsync(AppCoreHost host, string repoPath)
    {
        Directory.CreateDirectory(repoPath);
        // The -b main branch matches the DefaultBranch stored on the row.
        CommitTests.Git(repoPath, "init", "-q", "-b", "main");
        using var scope = host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
        var repo = new Repository { CanonicalPath = repoPath, GitDir = Path.Combine(repoPath, ".git"), Fingerprint = "test", DefaultBranch = "main" };
        db.Repositories.Add(repo);
        await db.SaveChangesAsync();
        // The Id is read only after SaveChangesAsync has run.
        return repo.Id;
    }
}
