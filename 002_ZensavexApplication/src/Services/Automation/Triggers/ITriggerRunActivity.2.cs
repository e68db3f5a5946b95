using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Triggers;

// The automation panel's view of trigger deliveries: a Changed event and consistent reads.
// The panel registers first and then rescans once, so timer gaps and missed deltas cannot stale it.
public interface ITriggerRunActivity
{
    // Fired once per activity change; the panel handler REPLACES its keyed set wholesale from List().
    event EventHandler Changed;

    // Unresolved rows AND rows whose run still needs attention, newest first; a delivery with
    // neither is absent (cleared).
    IReadOnlyList<TriggerRunActivityItem> List();

    // Removes the row; false when the id is not in the set.
    bool Dismiss(string deliveryId);

    /// <summary>
    /// The answer a delivery's run got.
    /// </summary>
    TriggerRunAnswer AnswerOf(string runId, string deliveryId);
    // The failure reason when the trigger is not allowed to start (paused or incomplete).
    Task<string> ResendAsync(string deliveryId, CancellationToken ct);
}
