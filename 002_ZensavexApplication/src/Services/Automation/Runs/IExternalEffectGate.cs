using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The effect kinds the gate separates; each outbound call names one.
/// </summary>
public enum ExternalEffect { Model, Push, PullRequest, Action, Conversation, Callback }

// Every outbound operation passes through here once. Single consultation — never a second
// prompt and then the effect.
public interface IExternalEffectGate
{
    /// <summary>
    /// Call once per effect and act on that decision; asking again before acting would prompt
    /// twice.
    /// </summary>
    Task<ExternalEffectDecision> AuthorizeAsync(AutomationRun run, ExternalEffect effect, CancellationToken ct);
}
