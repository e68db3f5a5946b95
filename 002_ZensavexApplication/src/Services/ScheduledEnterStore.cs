#nullable enable

using System;
using System.Collections.Generic;

namespace Zensavex.Application.Services;

/// <summary>
/// The single pending schedule per terminal tab (keyed by tab directory), with a tick that fires once any
/// are due. Arming a tab again replaces its timer — the newest request wins. Times are UTC.
///
/// <para>Not thread-safe: all access is expected to come from one thread (the shell plus the automation
/// background loop, which marshals to the UI dispatcher before touching terminal tabs).</para>
/// </summary>
public sealed class ScheduledEnterStore
{
    /// <summary>
    /// Keys compare ordinally, so two directory strings that differ only in case or separators are
    /// separate tabs.
    /// </summary>
    private readonly Dictionary<string, ScheduledEnter> _byDir = new(StringComparer.Ordinal);

    /// <summary>Raised whenever the pending set changes (a tab armed, cancelled, or fired) so a
    /// surface can refresh its countdown indicator. Argument: the affected directory.</summary>
    public event EventHandler<string>? Changed;

    /// <summary>The pending schedule for this tab directory, or <c>null</c> when it has none.</summary>
    public ScheduledEnter? TryGet(string dir)
        => _byDir.TryGetValue(dir, out var schedule) ? schedule : null;

    /// <summary>Arm a one-shot Enter: replaces any schedule already pending for the tab.</summary>
    public void Schedule(string dir, string tabKey, DateTime dueUtc, DateTime armedAtUtc)
    {
        // The indexer overwrites, so re-arming a tab replaces its schedule and still raises
        // Changed.
        _byDir[dir] = new ScheduledEnter(dir, tabKey, dueUtc, armedAtUtc);
        Changed?.Invoke(this, dir);
    }

    /// <summary>Cancel the pending schedule for this tab. Returns <c>true</c> when one was removed.</summary>
    public bool Cancel(string dir)
    {
        // Changed is raised only when something was actually removed, so cancelling an unarmed tab
        // is silent.
        if (!_byDir.Remove(dir))
            return false;

        Changed?.Invoke(this, dir);
        return true;
    }

    /// <summary>Drop every pending schedule (app shutdown). Raises no per-tab events.</summary>
    public void Clear() => _byDir.Clear();

    /// <summary>Remove and return every schedule whose due time has passed.</summary>
    public IReadOnlyList<ScheduledEnter> Tick(DateTime nowUtc)
    {
        // The list is allocated lazily, so a tick with nothing due allocates nothing and returns
        // the shared empty array.
        List<ScheduledEnter>? due = null;
        foreach (var schedule in _byDir.Values)
        {
            // Due is inclusive: a schedule whose due time equals nowUtc fires on this tick.
            if (schedule.DueUtc <= nowUtc)
                (due ??= []).Add(schedule);
        }

        if (due is null)
            return Array.Empty<ScheduledEnter>();

        // Removal happens after enumeration because changing the dictionary while iterating its
        // Values would throw; Changed then fires once per fired tab, in dictionary order.
        foreach (var schedule in due)
        {
            _byDir.Remove(schedule.Directory);
            Changed?.Invoke(this, schedule.Directory);
        }

        return due;
    }
}
