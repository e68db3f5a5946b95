/*
 * Immutable record of setup inputs: the positional lists and strings are required, while the
 * init-only extras below are optional.
 */
namespace Zensavex.Application.Services.Automation.Setup;

public sealed record SetupTemplateContext(
    IReadOnlyList<string> Repositories,
    string JiraConnection,
    IReadOnlyList<string> IssuePrefixes,
    string TimeZone,
    IReadOnlyList<string> Statuses)
{
    public bool TelegramConnected { get; init; }

    /// <summary>
    /// Starts empty, not null, when no initializer sets it.
    /// </summary>
    public IReadOnlyList<SetupOption> JiraAccounts { get; init; } = [];

    public IReadOnlyList<string> CodeHostRepositories { get; init; } = [];

    public IReadOnlyList<string> ConnectedTrackers { get; init; } = [];
}
