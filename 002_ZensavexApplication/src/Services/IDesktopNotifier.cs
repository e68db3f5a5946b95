namespace Zensavex.Application.Services;

/// <summary>
/// Shows a desktop notification, optionally with the target it activates (<c>docs/desktop-notifications.md</c>).
/// </summary>
public interface IDesktopNotifier
{
	/// <summary>
	/// A null target shows the notification with no activation target.
	/// </summary>
	void Show(string title, string body, NotificationTarget? target = null);
}
