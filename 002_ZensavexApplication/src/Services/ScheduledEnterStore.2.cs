using System;
using System.Collections.Generic;

namespace Zensavex.Application.Services;

/// <summary>
/// Process-local one-shot timers: “press Enter” for a terminal once a card has been visible
/// for the configured dwell.  A hint close cancels a pending timer so a very fast dismissal
/// does not send Enter into the terminal afterwards.
/// </summary>
public sealed record ScheduledEnter(string Directory, string TabKey, DateTime DueUtc, DateTime ArmedAtUtc);

/// <summary>
/// Not synchronized: callers must use one instance from a single thread, and Changed is raised
/// synchronously from inside each mutating call.
/// </summary>
public sealed class ScheduledEnterStore
{
    /// <summary>
    /// One pending timer per directory, matched by exact ordinal string, so differently spelled
    /// paths for the same folder are separate entries.
    /// </summary>
    private readonly Dictionary<string, ScheduledEnter> _byDir = new(StringComparer.Ordinal);

    public ScheduledEnter? TryGet(string dir) => _byDir.TryGetValue(dir, out var s) ? s : null;

    public void Schedule(string dir, string tabKey, DateTime dueUtc, DateTime armedAtUtc)
    {
        // Scheduling again for the same directory replaces the earlier timer rather than adding a
        // second one.
        _byDir[dir] = new ScheduledEnter(dir, tabKey, dueUtc, armedAtUtc);
        Changed?.Invoke(this, dir);
    }

    /// <param name="dir">Repository root as passed to the other methods (not normalized internally).</param>
    /// <returns><c>true</c> when a pending timer existed and was removed.</returns>
    public bool Cancel(string dir)
    {
        if (!_byDir.Remove(dir))
            return false;
        Changed?.Invoke(this, dir);
        return true;
    }

    /// <summary>
    /// Clears without raising Changed, unlike Cancel and Tick.
    /// </summary>
    public void Clear() => _byDir.Clear();

    /// <summary>
    /// Removes and returns all non-cancelled, past-due entries.
    /// </summary>
    public IReadOnlyList<ScheduledEnter> Tick(DateTime nowUtc)
    {
        // Due entries are gathered first and removed afterwards because the dictionary cannot be
        // modified while its values are being enumerated.
        List<ScheduledEnter>? due = null;
        foreach (var s in _byDir.Values)
        {
            // An entry due exactly at nowUtc fires.
            if (s.DueUtc > nowUtc)
                continue;
            due ??= [];
            due.Add(s);
        }

        if (due is null)
            return [];

        foreach (var entry in due)
        {
            _byDir.Remove(entry.Directory);
            // Changed is raised per entry after its removal, so handlers calling TryGet already
            // see it gone.
            Changed?.Invoke(this, entry.Directory);
        }

        return due;
    }

    public event EventHandler<string>? Changed;
}
