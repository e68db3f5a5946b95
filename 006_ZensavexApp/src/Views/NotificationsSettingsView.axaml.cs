using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// The Settings → Notifications page. Holds the inbox-arrival notification
/// toggles (sound / desktop / badge), each followed by a
/// <c>SettingsSaveStateView</c> showing its save state.
/// </summary>
public partial class NotificationsSettingsView : UserControl
{
    /// <summary>
    /// DataContext must be a NotificationSettingsViewModel; the XAML bindings are compiled against that type.
    /// </summary>
    public NotificationsSettingsView()
    {
        // Must run before InboxNotificationsSection or any other named control is used; it builds
        // the page from XAML.
        InitializeComponent();
    }
}
