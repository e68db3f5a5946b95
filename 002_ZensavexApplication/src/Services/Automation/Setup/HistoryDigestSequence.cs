/*
 * Immutable record pairing a From string and a To string with a count.
 */
namespace Zensavex.Application.Services.Automation.Setup;

public sealed record HistoryDigestSequence(
	string From,
	string To,
	int Count);
