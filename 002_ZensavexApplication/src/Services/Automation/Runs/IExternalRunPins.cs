using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Automation.Runs;

// The external trigger's pins for a workflow, served by the connections owner, which alone knows
// pin semantics. Tests substitute capture collaborators.
public interface IExternalRunPins
{
    /// <summary>
    /// All four parts form the lookup key; a mismatch on any one finds a different pinning.
    /// </summary>
    ExternalRunPinning Find(
        string issuer, string accountId, string triggerId, string workflowId);
}
