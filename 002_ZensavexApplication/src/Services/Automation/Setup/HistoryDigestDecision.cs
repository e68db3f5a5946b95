/*
 * Immutable record pairing a pattern and count with an After string and a project list.
 */
namespace Zensavex.Application.Services.Automation.Setup;

public sealed record HistoryDigestDecision(
	string Pattern,
	int Count,
	string After,
	System.Collections.Immutable.ImmutableArray<string> Projects);
