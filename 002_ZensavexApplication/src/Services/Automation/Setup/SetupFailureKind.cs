namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Same failures as HeadlessModelFailure, plus Interrupted; there is no None value.
/// </summary>
public enum SetupFailureKind
{
    CliMissing, NotLoggedIn, Timeout, BadOutput, Failed, Interrupted,
    /// <summary>
    /// The kinds the session's pieces name besides: no failure, the engine not installed, a history
    /// that could not be read, a discovery that found nothing to use, a connection the workflow
    /// lacks, an answer without a statement, and a turn the user stopped.
    /// </summary>
    None, NotInstalled, HistoryMissing, Discovery, Connection, NoStatement, Aborted,
}
