using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// Ingress observes every finished external-trigger run through this seam. Tests substitute a capture.
public interface IExternalRunLedger
{
    /// <summary>
    /// Called once per finished external-trigger run.
    /// </summary>
    void RecordFinished(AutomationRun run);
}
