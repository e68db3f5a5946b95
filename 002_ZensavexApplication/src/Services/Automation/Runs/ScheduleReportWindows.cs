/*
 * Builds a report run's payload by merging the input with its window bounds and the schedule node
 * id. The "yesterday" and "day" periods are computed from the current time alone. Any other period
 * scans this workflow's runs, starting from a per-workflow report cursor, and saves the latest
 * completed end back to that cursor.
 */
namespace Zensavex.Application.Services.Automation.Runs;

using Zensavex.Application.Dto.Automation.Runs;
using System.Globalization;

/// <summary>
/// Derives report windows from the registration and the execution history and cursor. A report
/// covers from the previous successful report or cursor floor through now, and its computed bounds
/// are exported as a payload overlay — no shell date calculus in action argv.
/// </summary>
internal sealed class ScheduleReportWindows(IRunStore store, RunIndex index, CursorStore cursors)
{
    public async Task<RunMap> PayloadAsync(
        WorkflowTrigger trigger, AutomationSchedule schedule, DateTimeOffset now, RunValue input, CancellationToken ct)
    {
        // By default the window ends now and reaches back by FirstWindow; for example, now 10:00
        // with one hour gives 09:00.
        var until = now;
        var previous = now - schedule.FirstWindow;
        if (schedule.Period == "yesterday")
        {
            // Both bounds are midnights in the schedule's zone, so at 10:00 local time the window
            // covers the whole previous local day.
            var today = TimeZoneInfo.ConvertTime(now, schedule.Zone).Date;
            previous = schedule.Instant(today.AddDays(-1));
            until = schedule.Instant(today);
        }
        else if (schedule.Period == "day")
        {
            previous = now.AddDays(-1);
        }
        else
        {
            var prefix = ScheduleAutomationPoller.Prefix(trigger.Workflow.Id);
            var mark = "report:" + trigger.Workflow.Id;
            var stored = ReadTime(cursors.Get(mark));
            var oldest = previous;
            DateTimeOffset? newest = stored;
            // Identifiers that sort ordinally below this text for the cursor's UTC day are
            // skipped. With no cursor, every identifier is read.
            var floor = stored?.UtcDateTime.ToString("'r-'yyyyMMdd", CultureInfo.InvariantCulture);
            var identifiers = index.FindAll(prefix, "").Concat(store.FindAllArchived(prefix, ""))
                .Distinct(StringComparer.Ordinal)
                .Where(id => floor is null || string.CompareOrdinal(id, floor) >= 0);
            foreach (var identifier in identifiers)
            {
                var run = await store.ReadAsync(identifier, ct).ConfigureAwait(false);
                if (run is null) continue;
                // oldest ends as the earliest recorded start, never later than the default. newest
                // is the latest end of a completed run, seeded from the cursor.
                if (ReadTime(run.Trigger["previous"]) is { } value && value < oldest) oldest = value;
                if (run.Status == RunStatus.Completed && ReadTime(run.Trigger["until"]) is { } done &&
                    (newest is null || done > newest.Value)) newest = done;
            }
            if (newest is not null)
            {
                cursors.Set(mark, ActionArgs.Time(newest));
                cursors.Save();
            }
            // An end later than now is ignored in favour of oldest.
            previous = newest is { } after && after <= now ? after : oldest;
        }
        // A non-map input is kept under "input". SetItem overwrites any input entries with the
        // same names.
        var values = input is RunMap map ? map.Entries : RunValue.Map(("input", input)).Entries;
        return new RunMap(values
            .SetItem("previous", ActionArgs.Time(previous))
            .SetItem("until", ActionArgs.Time(until))
            .SetItem("scheduleNode", RunValue.Of(trigger.Node.Id)));
    }

    private static DateTimeOffset? ReadTime(RunValue? value) =>
        DateTimeOffset.TryParse(value?.AsText(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time) ? time : null;
}
