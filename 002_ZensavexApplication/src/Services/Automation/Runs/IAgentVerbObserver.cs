using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// Told about every run verb an agent applied, together with its result.
public interface IAgentVerbObserver
{
    /// <summary>
    /// Called once per applied verb, whatever its result.
    /// </summary>
    void Observed(RunVerb verb, RunVerbResult result);
}
