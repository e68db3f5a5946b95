/*
 * Lower-case string names for where a run answer came from.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public static class RunAnswerSources
{
    public const string Zensavex = "zensavex";
    public const string Telegram = "telegram";
    public const string Feed = "feed";
    public const string Cli = "cli";
}
