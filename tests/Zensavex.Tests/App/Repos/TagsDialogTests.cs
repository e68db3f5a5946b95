using Zensavex.App.ViewModels;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Repos;

public sealed class TagsDialogTests
{
    [Fact]
    public async Task A_tag_created_in_the_tags_dialog_with_no_target_lands_on_HEAD_and_lists()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.Repository(host.Root);
        var (repositoryId, _) = await RepoFixtures.AddAsync(host, path);

        // As MainWindowViewModel.OpenTagsAsync opens it for the current repository.
        var tags = new TagsDialogViewModel(repositoryId, host.Scopes);
        await tags.LoadAsync();
        tags.NewTagName = "v1.0";
        tags.NewTagMessage = "first release";
        await tags.CreateCommand.ExecuteAsync(null);

        // ^{commit} peels the tag to its commit, whether it is annotated or lightweight.
        Assert.Equal(RepoFixtures.Git(path, "rev-parse", "HEAD"), RepoFixtures.Git(path, "rev-parse", "v1.0^{commit}"));
        Assert.Equal("v1.0", Assert.Single(tags.Tags).Name);
    }

    [Fact]
    public async Task A_tag_on_a_target_that_does_not_exist_is_not_made_and_its_error_stays_shown()
    {
        await using var host = await AppCoreHost.StartAsync();
        var path = RepoFixtures.Repository(host.Root);
        var (repositoryId, _) = await RepoFixtures.AddAsync(host, path);

        var tags = new TagsDialogViewModel(repositoryId, host.Scopes);
        await tags.LoadAsync();
        tags.NewTagName = "v1.0";
        // This target sha resolves to nothing in this repository.
        tags.NewTagTargetSha = "deadbeef123";
        await tags.CreateCommand.ExecuteAsync(null);

        // Empty output means git made no tag at all.
        Assert.Equal("", RepoFixtures.Git(path, "tag", "--list"));
        Assert.Empty(tags.Tags);
        Assert.False(string.IsNullOrEmpty(tags.ErrorMessage));
    }
}
