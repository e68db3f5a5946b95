/*
 * Publishes one schedule event per trigger for each due slot. A per-node cursor holds the last
 * published slot key, and a trigger is skipped while its cursor already holds the current key, so
 * restarts do not publish the same slot twice.
 */
namespace Zensavex.Application.Services.Automation.Runs;

using Zensavex.Application.Dto.Automation.Runs;
using System.Globalization;

/// <summary>
/// Produces schedule automation events from durable registrations. A cursor per workflow/node captures
/// the last emitted civil slot, so polling survives restarts without relying on wall-clock nearness.
/// </summary>
internal sealed class ScheduleAutomationPoller(
    AutomationTriggerCatalog catalog,
    IAutomationIngress ingress,
    CursorStore cursors,
    TimeProvider time)
{
    /// <summary>
    /// Shared with ScheduleReportWindows, which passes it to run lookups for the same workflow.
    /// </summary>
    internal static string Prefix(string workflow) => "schedule:" + workflow + ":";

    /// <summary>
    /// The key includes the zone id and minute precision, so a changed zone gives a new key for the
    /// same civil time.
    /// </summary>
    internal static string SlotKey(WorkflowTrigger trigger, AutomationSchedule schedule, DateTime slot) =>
        Prefix(trigger.Workflow.Id) + trigger.Node.Id + ":" + schedule.Zone.Id + ":" +
        slot.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);

    public async Task PollAsync(CancellationToken ct)
    {
        foreach (var trigger in await catalog.ListAsync(ct).ConfigureAwait(false))
        {
            var now = time.GetUtcNow();
            var schedule = AutomationSchedule.Read(trigger);
            if (schedule is null) continue;
            var slot = schedule.DueSlot(now);
            if (slot is null) continue;
            var address = new AutomationEventAddress(trigger.Workflow.Id, trigger.Node.Id);
            var cursor = Prefix(address.WorkflowId) + address.NodeId;
            var key = SlotKey(trigger, schedule, slot.Value);
            if (cursors.Get(cursor)?.AsText() == key) continue;
            var result = await ingress.PublishAsync(new AutomationEvent(
                "schedule", trigger.Connection, key, null, now,
                RunValue.Map(("meeting", ActionArgs.Time(schedule.Instant(slot.Value)))), "poller")
            { ForTrigger = address }, ct).ConfigureAwait(false);
            // A duplicate result also advances the cursor. Any other result leaves the cursor
            // unchanged, so the same slot is published again on the next poll.
            if (result.Accepted || result.Duplicate)
            {
                cursors.Set(cursor, RunValue.Of(key));
                cursors.Save();
            }
        }
    }
}
