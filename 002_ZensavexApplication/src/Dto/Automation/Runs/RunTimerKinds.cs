namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// The shared timer kinds. Every timer records a display deadline and a monotonic
/// remaining duration, and firing revalidates against the durable record — the
/// wall clock is never the scheduling source of truth (design.md timers).
/// </summary>
public static class RunTimerKinds
{
	/// <summary>
	/// Each string is stored on the timer record, so changing a value breaks firing for timers
	/// already persisted.
	/// </summary>
	public const string Delay = "delay";
	public const string Retry = "retry";
	public const string Timeout = "timeout";
	public const string Remind = "remind";
	public const string Deadline = "deadline";
	/// <summary>
	/// Camel case here, unlike the other kinds; the exact string is what gets matched.
	/// </summary>
	public const string JoinLimit = "joinLimit";
}
