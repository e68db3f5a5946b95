/*
 * Immutable link shown on a run, made up of a kind, a label, a URL and state text.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public sealed record WorkflowRunLink(WorkflowRunLinkKind Kind, string Label, string Url, string State);
