namespace Zensavex.Application.Services;

/// <summary>Fires an OS-level desktop notification. No network.</summary>
/// <remarks>Distinct from the push <c>IPushNotifier</c>, which sends to <c>ntfy.sh</c>.</remarks>
public interface IDesktopNotifier
{
    /// <summary>
    /// Posts a desktop notification. <paramref name="target"/> identifies the surface +
    /// item the notification is about, so the platform notifier can thread the body
    /// back through <see cref="IInboxFocusNotifier"/> on click. A null target produces
    /// a banner with no actionable click handler.
    /// </summary>
    void Show(string title, string body, NotificationTarget? target = null);
}
