namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// Who answered a run's question.
/// </summary>
public static class RunAnswerSources
{
    /// <summary>
    /// The Zensavex client.
    /// </summary>
    public const string Zensavex = "zensavex";

    /// <summary>
    /// The Telegram broker.
    /// </summary>
    public const string Telegram = "telegram";

    /// <summary>
    /// A feed reply.
    /// </summary>
    public const string Feed = "feed";

    /// <summary>
    /// The CLI.
    /// </summary>
    public const string Cli = "cli";
}
