/*
 * Immutable feed entry; the tool, call and exit fields default to null.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public sealed record AgentFeedItem(
	long Seq,
	DateTimeOffset At,
	AgentFeedKind Kind,
	string Text,
	string? Tool = null,
	string? CallId = null,
	int? ExitCode = null,
	bool IsError = false,
	bool Truncated = false);
