using Zensavex.App.ViewModels;

namespace Zensavex.Tests.App.Settings;

public sealed class SettingsSaveTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("zensavex-settings-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_data, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>The General pane's notification switches wired to the window's one commit queue, as SettingsViewModel wires them.</summary>
    private static (GeneralSettingsViewModel General, SettingsCommitCoordinator Commits) Pane(SettingsHost host)
    {
        var general = new GeneralSettingsViewModel(host.Scopes);
        var commits = new SettingsCommitCoordinator();
        general.Notifications.Commits = commits;
        return (general, commits);
    }

    [Fact]
    public async Task A_switched_off_notification_is_still_off_after_a_restart()
    {
        await using (var host = await SettingsHost.StartAsync(_data))
        {
            var (general, commits) = Pane(host);
            await general.Notifications.LoadAsync();
            Assert.True(general.Notifications.InboxSoundOn);

            general.Notifications.InboxSoundOn = false;
            await commits.DrainAsync();

            Assert.Null(general.Notifications.SoundState.ErrorMessage);
            Assert.False(general.Notifications.HasUnsavedChanges);
        }

        await using (var restarted = await SettingsHost.StartAsync(_data))
        {
            var (general, _) = Pane(restarted);
            await general.Notifications.LoadAsync();

            Assert.False(general.Notifications.InboxSoundOn);
            Assert.True(general.Notifications.InboxDesktopOn);
        }
    }

    [Fact]
    public async Task A_switch_whose_save_fails_goes_back_and_keeps_the_error()
    {
        var host = await SettingsHost.StartAsync(_data);
        var (general, commits) = Pane(host);
        await general.Notifications.LoadAsync();
        // The services are gone before the write, so the commit's scope cannot be made.
        await host.DisposeAsync();

        general.Notifications.InboxBadgeOn = false;
        await commits.DrainAsync();

        Assert.True(general.Notifications.InboxBadgeOn);
        Assert.NotNull(general.Notifications.BadgeState.ErrorMessage);
        Assert.NotNull(commits.ErrorMessage);
    }
}
