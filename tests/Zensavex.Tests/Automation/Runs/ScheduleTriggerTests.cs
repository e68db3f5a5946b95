/*
 * Checks that a schedule trigger starts one run at its slot and none before it. The harness runs
 * over a SettableClock, and the test moves the clock and calls TickAsync by hand. It then polls
 * the run store until every run it finds has finished.
 */
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Tests.Automation.Runs;

public sealed class ScheduleTriggerTests
{
    /// <summary>
    /// The trigger fires on weekdays at 09:30 UTC with 30 minutes of lead, so each weekday slot is
    /// due from 09:00. A missed slot is skipped.
    /// </summary>
    private const string Workflow = """
        schemaVersion: 1
        name: Morning digest
        nodes:
          T1:
            type: trigger
            event: schedule
            with:
              days: [mon, tue, wed, thu, fri]
              at: "09:30"
              timeZone: UTC
              lead: 30m
              period: day
              ifMissed: skip
            next: E1
          E1:
            type: end
            status: completed
        """;

    [Fact]
    public async Task A_schedule_trigger_fires_once_at_its_slot_and_not_before()
    {
        await using var harness = new RunEngineHarness();
        harness.AddWorkflow("digest", Workflow);
        // Monday 2026-12-14, 08:59 UTC: the 09:30 meeting's run is due from 09:00 (30 minutes of lead).
        var clock = new SettableClock(new DateTimeOffset(2026, 12, 14, 8, 59, 0, TimeSpan.Zero));
        await harness.StartAsync(time: clock);

        // At 08:59 the slot is one minute short of its lead window, so neither store holds a run.
        await harness.Host.TickAsync(CancellationToken.None);
        Assert.Empty(await harness.Store.LoadActiveAsync(CancellationToken.None));
        Assert.Empty(await harness.Store.LoadArchivedAsync(10, CancellationToken.None));

        // 08:59 plus two minutes is 09:01, inside the window that opened at 09:00.
        clock.Now = clock.Now.AddMinutes(2);
        await harness.Host.TickAsync(CancellationToken.None);
        // A second tick in the same slot starts nothing more.
        await harness.Host.TickAsync(CancellationToken.None);

        var runs = await UntilFinishedAsync(harness);
        var run = Assert.Single(runs);
        Assert.Equal("digest", run.WorkflowId);
        Assert.Equal(RunStatus.Completed, run.Status);
        // The trigger's meeting value is the slot time 09:30, not the tick time 09:01.
        Assert.Equal("2026-12-14T09:30:00.0000000+00:00", run.Trigger["meeting"].AsText());
    }

    /// <summary>
    /// Polls up to 200 times, 25 ms apart, about 5 seconds in all. DistinctBy counts a run once if
    /// it shows in both the active and the archived list.
    /// </summary>
    private static async Task<IReadOnlyList<AutomationRun>> UntilFinishedAsync(RunEngineHarness harness)
    {
        for (var i = 0; i < 200; i++)
        {
            var all = (await harness.Store.LoadActiveAsync(CancellationToken.None))
                .Concat(await harness.Store.LoadArchivedAsync(10, CancellationToken.None)).DistinctBy(r => r.Id).ToList();
            if (all.Count > 0 && all.All(r => r.IsFinished))
                return all;
            await Task.Delay(25);
        }

        throw new TimeoutException("The scheduled run did not finish.");
    }

    /// <summary>A clock the test moves by hand.</summary>
    private sealed class SettableClock(DateTimeOffset start) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = start;

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
