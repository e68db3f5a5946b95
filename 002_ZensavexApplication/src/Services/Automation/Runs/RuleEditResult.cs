using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// One rule's body after an edit, with a summary of the change or the error
/// that refused it.
/// </summary>
public sealed record RuleEditResult(ProjectRuleBody Body, string Summary, string Error);
