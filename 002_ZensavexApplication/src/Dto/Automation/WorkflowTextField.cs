using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Dto.Automation;

// One writable string.
public sealed record WorkflowTextField(
	string NodeId,
	YamlPath Path,
	WorkflowTextKind Kind,
	string Value,
	YamlSpan? Span);
