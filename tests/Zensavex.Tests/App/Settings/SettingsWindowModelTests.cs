using Zensavex.App.ViewModels;

namespace Zensavex.Tests.App.Settings;

/// <summary>The settings window's view model (<see cref="SettingsViewModel"/>) over the program's services.</summary>
public sealed class SettingsWindowModelTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("zensavex-settings-window-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_data, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    [Fact]
    public async Task A_page_opened_from_the_nav_saves_a_value_that_the_next_window_reads_back()
    {
        await using (var host = await SettingsHost.StartAsync(_data))
        {
            var settings = new SettingsViewModel(host.Scopes);
            settings.IsNotificationsSelected = true;
            Assert.Equal(SettingsPane.Notifications, settings.SelectedPane);
            await settings.EnsureSelectedPaneLoadedAsync();
            Assert.True(settings.IsNotificationsPaneReady);
            Assert.True(settings.Notifications.InboxSoundOn);

            settings.Notifications.InboxSoundOn = false;
            await settings.Commits.DrainAsync();

            Assert.Null(settings.Commits.ErrorMessage);
            Assert.Null(settings.FailedSetting);
        }

        await using (var restarted = await SettingsHost.StartAsync(_data))
        {
            var settings = new SettingsViewModel(restarted.Scopes);
            settings.SelectedPane = SettingsPane.Notifications;
            await settings.EnsureSelectedPaneLoadedAsync();

            Assert.False(settings.Notifications.InboxSoundOn);
        }
    }
}
