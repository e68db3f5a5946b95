namespace Zensavex.Application.Services;

/// <summary>Category names for event log entries.</summary>
public static class EventLogCategories
{
	/// <summary>
	/// The category string is matched by value, so renaming it detaches existing entries and
	/// listeners.
	/// </summary>
	public const string NewInboxItem = "inbox.newItem";
}
