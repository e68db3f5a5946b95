/*
 * Lower-case source names for automation events; as consts they compile into every caller.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public static class AutomationEventSources
{
    public const string Poller = "poller";
    public const string Cli = "cli";
    public const string Telegram = "telegram";
    public const string Manual = "manual";
    public const string Reconcile = "reconcile";
}
