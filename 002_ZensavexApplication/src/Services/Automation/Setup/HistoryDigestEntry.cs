/*
 * Immutable record for one text item with its id, project and At string.
 */
namespace Zensavex.Application.Services.Automation.Setup;

public sealed record HistoryDigestEntry(
	string Id,
	string Project,
	string At,
	string Text);
