/*
 * Immutable record of one template listing with its trigger count.
 */
namespace Zensavex.Application.Dto.Automation;

public sealed record WorkflowTemplateEntry(
	string Source,
	string TemplateId,
	string Name,
	string Version,
	string Summary,
	string TriggerEvent,
	int TriggerCount);
