namespace Zensavex.Application.Services;

/// <summary>
/// Mirrors the Attention Inbox's unread count onto the macOS Dock tile, with the "!" overlay
/// the Attention Inbox design reserves for critical alerts. The Windows taskbar badge is a
/// deliberate no-op today, per the design's requirements. Failures are swallowed and logged:
/// badge sync is optional work that must never affect the inbox (Logging and Diagnostics).
/// </summary>
public interface IAppBadgeService
{
	/// <summary>Sets the Dock badge to <paramref name="count"/>; zero clears it.</summary>
	void SetCount(int count);
}
