using Zensavex.App.ViewModels;

namespace Zensavex.Tests.App.Settings;

public sealed class ClaudeAccountsTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("zensavex-claude-accounts-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_data, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    [Fact]
    public async Task A_Claude_account_added_in_settings_is_listed_after_a_restart()
    {
        await using (var host = await SettingsHost.StartAsync(_data))
        {
            var commits = new SettingsCommitCoordinator();
            var workspaces = new WorkspacesSettingsViewModel(host.Scopes) { Commits = commits };
            await workspaces.LoadAsync();
            Assert.Null(workspaces.ErrorMessage);

            workspaces.StartAddAccountCommand.Execute(null);
            workspaces.NewClaudeProfileName = "  Work ";
            await workspaces.NewAccountDraft.SaveCommand.ExecuteAsync(null);
            await commits.DrainAsync();

            Assert.Null(workspaces.NewAccountDraft.State.ErrorMessage);
            Assert.Contains(workspaces.ClaudeProfiles, row => row.Profile.Name == "Work");
        }

        await using (var restarted = await SettingsHost.StartAsync(_data))
        {
            var workspaces = new WorkspacesSettingsViewModel(restarted.Scopes) { Commits = new SettingsCommitCoordinator() };
            await workspaces.LoadAsync();

            var work = Assert.Single(workspaces.ClaudeProfiles, row => row.Profile.Name == "Work");
            Assert.True(work.IsRemovable);
        }
    }
}
