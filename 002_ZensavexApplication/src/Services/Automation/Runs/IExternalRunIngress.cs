using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

// The entry points an external trigger starts and stops its runs through.
public interface IExternalRunIngress
{
    // Nothing enqueued is ever lost; a full queue declines and records nothing; a store failure
    // records nothing and starts nothing. The idempotency key is the receipt's.
    Task<ReceiptStartResult> StartForReceiptAsync(ExternalRunStart start, CancellationToken ct);

    /// <summary>
    /// A start driven by test data rather than a receipt.
    /// </summary>
    Task<StartResult> StartTestRunAsync(
        string workflowId, RunValue data, CancellationToken ct);

    /// <summary>
    /// Returns the outcome as a string.
    /// </summary>
    Task<string> StopExternalRunAsync(string runId, string reason, CancellationToken ct);
}
