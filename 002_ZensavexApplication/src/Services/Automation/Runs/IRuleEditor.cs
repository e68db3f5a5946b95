using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// The model path behind "Update now": one bounded call turns the owner's correction into a proposed
// body, which the caller hands to QualityRuleValidator before anything may store it.
public interface IRuleEditor
{
    /// <summary>
    /// The result is only a proposal; it must pass QualityRuleValidator before it can be stored.
    /// </summary>
    Task<RuleEditResult> ApplyAsync(
        ProjectRuleBody current, string correction, string language, CancellationToken ct);
}
