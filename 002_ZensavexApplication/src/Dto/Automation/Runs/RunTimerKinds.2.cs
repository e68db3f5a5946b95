/*
 * Lower-case timer kind strings. The JoinLimit value is camel-case "joinLimit", unlike the
 * all-lowercase others.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public static class RunTimerKinds
{
    public const string Delay = "delay";
    public const string Retry = "retry";
    public const string Timeout = "timeout";
    public const string Remind = "remind";
    public const string Deadline = "deadline";
    public const string JoinLimit = "joinLimit";
}
