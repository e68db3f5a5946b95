/*
 * Drives AgentSessionStatusTracker with agent status events and checks what each Apply returns.
 * The first test takes IAgentStatusNotifier from the started application host and forwards every
 * AgentStatusChanged event into one tracker, so results holds one TrackerResult per Notify call,
 * in call order. Its indexed asserts run right after the calls, so they hold only if the event is
 * raised before Notify returns. The other two tests call Apply directly on a fresh tracker: one
 * covers a pause on the usage limit, the other eviction once MaxSessions sessions are tracked.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;
using Zensavex.Application.Services.AgentStatus;
using Zensavex.Domain.Enums;

namespace Zensavex.Tests.Application;

public sealed class AgentStatusTests
{
    [Fact]
    public async Task An_agent_status_event_from_the_notifier_becomes_a_waiting_status_once()
    {
        await using var host = await AppCoreHost.StartAsync();
        var notifier = host.Services.GetRequiredService<IAgentStatusNotifier>();
        var tracker = new AgentSessionStatusTracker();
        var results = new List<AgentSessionStatusTracker.TrackerResult>();
        notifier.AgentStatusChanged += (_, e) => results.Add(tracker.Apply(e));

        notifier.Notify(new AgentStatusEvent(AgentEventKind.Working, "/work/app", "", "s-1"));
        notifier.Notify(new AgentStatusEvent(AgentEventKind.Waiting, "/work/app", "Allow Bash?", "s-1", NotificationType: "permission_prompt"));
        // Same session, message and notification type as the previous event. The tracker already
        // shows this session waiting, so results[2] must not report a new wait.
        notifier.Notify(new AgentStatusEvent(AgentEventKind.Waiting, "/work/app", "Allow Bash?", "s-1", NotificationType: "permission_prompt"));

        Assert.Equal(AgentEventKind.Working, results[0].VisibleKind);
        Assert.Equal(AgentEventKind.Waiting, results[1].VisibleKind);
        Assert.True(results[1].BecameWaiting);
        Assert.Equal("Allow Bash?", results[1].Message);
        // A repeated prompt is not announced as a new wait.
        Assert.False(results[2].BecameWaiting);
    }

    [Fact]
    public void A_turn_that_ends_on_the_usage_limit_pauses_the_session_instead_of_finishing_it()
    {
        var tracker = new AgentSessionStatusTracker();
        tracker.Apply(new AgentStatusEvent(AgentEventKind.Working, "/work/app", "", "s-2"));

        // An Idle event that carries a rate_limit error after Working must set Paused and leave
        // AnnounceDone false.
        var result = tracker.Apply(new AgentStatusEvent(AgentEventKind.Idle, "/work/app", "", "s-2", Error: "rate_limit", ErrorMessage: "Usage limit reached"));

        Assert.True(result.Paused);
        Assert.False(result.AnnounceDone);
    }

    [Fact]
    public void A_full_tracker_evicts_the_least_recently_active_session_not_one_that_just_reported()
    {
        var tracker = new AgentSessionStatusTracker();
        // Fills the tracker with exactly MaxSessions distinct keys, starting with s-0.
        for (var i = 0; i < AgentSessionStatusTracker.MaxSessions; i++)
            tracker.Apply(new AgentStatusEvent(AgentEventKind.Working, "/work/app", "", $"s-{i}"));

        // s-0 reports again, so s-1 is now the one heard from longest ago.
        tracker.Apply(new AgentStatusEvent(AgentEventKind.Waiting, "/work/app", "Allow Bash?", "s-0", NotificationType: "permission_prompt"));
        // A key not yet tracked pushes the count past MaxSessions, so one session must go. Because
        // s-0 was just refreshed, s-1 is the one heard from longest ago.
        tracker.Apply(new AgentStatusEvent(AgentEventKind.Working, "/work/app", "", "s-new"));

        var keys = tracker.Snapshots.Select(s => s.SessionKey).ToList();
        Assert.Contains("s-0", keys);
        Assert.DoesNotContain("s-1", keys);
    }
}
