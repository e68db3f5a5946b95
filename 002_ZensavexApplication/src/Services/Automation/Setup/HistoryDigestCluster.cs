/*
 * Immutable record holding one pattern with its counts, projects, share value and example entries.
 */
namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Record equality compares the two ImmutableArray fields by their underlying array reference, not
/// by contents.
/// </summary>
public sealed record HistoryDigestCluster(
	string Id,
	string Pattern,
	int Count,
	int Sessions,
	int Days,
	System.Collections.Immutable.ImmutableArray<string> Projects,
	double OpenerShare,
	string Strength,
	string Typical,
	System.Collections.Immutable.ImmutableArray<HistoryDigestEntry> Examples);
