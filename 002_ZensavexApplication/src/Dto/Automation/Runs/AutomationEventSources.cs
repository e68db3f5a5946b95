namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// Who delivered an accepted event.
/// </summary>
public static class AutomationEventSources
{
    /// <summary>
    /// The in-process GitHub poller.
    /// </summary>
    public const string Poller = "poller";

    /// <summary>
    /// The zensavex automation CLI.
    /// </summary>
    public const string Cli = "cli";

    /// <summary>
    /// The Zensavex Telegram broker.
    /// </summary>
    public const string Telegram = "telegram";

    /// <summary>
    /// An operator's in-app action.
    /// </summary>
    public const string Manual = "manual";

    /// <summary>
    /// A delivery made by the ledger pass.
    /// </summary>
    public const string Reconcile = "reconcile";

    /// <summary>
    /// Server-side emission.
    /// </summary>
    public const string Server = "server";
}
