/*
 * Holds shared event log category names as string constants.
 */
namespace Zensavex.Application.Services;

public static class EventLogCategories
{
    public const string NewInboxItem = "inbox.newItem";
}
