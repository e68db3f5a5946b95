using System.Collections;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>A read-after-write claim store mapping a normalised entity key to a run id.</summary>
/// <remarks>
/// <para>
/// The key-to-run map that <c>one entity is in at most one run</c> rests on.
/// Rebuilt from the run records.
/// </para>
/// <para>
/// <b>Mutations are synchronous and memory-only; callers persist after.</b> A
/// method here awaits nothing, so no second claimant can interleave between the
/// claim and the persist.
/// </para>
/// </remarks>
public sealed class RunIndex
{
    /// <summary>Keys compare case-insensitively.</summary>
    public static StringComparer KeyComparer => StringComparer.OrdinalIgnoreCase;

    private readonly object _gate = new();
    private readonly Dictionary<string, string> _ownerOf = new(KeyComparer);
    private readonly Dictionary<string, HashSet<string>> _keysOf = new(StringComparer.Ordinal);

    /// <summary>The number of keys indexed.</summary>
    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _ownerOf.Count;
            }
        }
    }

    /// <summary>Rebuilds from the run set, ordered by <see cref="AutomationRun.Context"/>'s start then id, for determinism.</summary>
    /// <returns>The collisions encountered, for the caller to log - the caller logs, this does not.</returns>
    /// <remarks>
    /// Ordering matters when two runs claim one key: the first claim wins and the
    /// loser is returned as a collision, and "first" must mean the same thing on
    /// every rebuild.
    /// </remarks>
    public IReadOnlyList<(string Key, string Owner)> Rebuild(IEnumerable<AutomationRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);

        // Sorting happens before taking the gate, so the caller's enumeration runs outside the
        // lock. Ties on StartedAt fall back to an ordinal id compare, which keeps the winner
        // stable.
        List<AutomationRun> ordered = runs
            .OrderBy(r => r.Context.StartedAt)
            .ThenBy(r => r.Id, StringComparer.Ordinal)
            .ToList();

        lock (_gate)
        {
            // Clearing both maps under the same lock keeps _ownerOf and _keysOf consistent; a
            // reader never sees one rebuilt and the other stale.
            _ownerOf.Clear();
            _keysOf.Clear();

            List<(string Key, string Owner)> collisions = [];
            foreach (AutomationRun run in ordered)
            {
                foreach (string key in IndexLocked(run.Id, run.CorrelationKeys))
                {
                    // Each collision is paired with the losing run, not the owner; the owner can
                    // be found with Find(key).
                    collisions.Add((key, run.Id));
                }
            }

            return collisions;
        }
    }

    /// <summary>
    /// Re-indexes one run to exactly its <see cref="AutomationRun.CorrelationKeys"/>.
    /// </summary>
    /// <remarks>
    /// Removes keys the run no longer claims and adds its new ones.
    ///
    /// <para>
    /// A key another run owns is <b>returned as a collision and not indexed</b> -
    /// never stolen.
    /// </para>
    /// </remarks>
    /// <returns>Keys this run should claim but cannot - for the caller to log.</returns>
    public IReadOnlyList<string> Index(AutomationRun run)
    {
        ArgumentNullException.ThrowIfNull(run);

        lock (_gate)
        {
            return IndexLocked(run.Id, run.CorrelationKeys);
        }
    }

    /// <summary>
    /// Claims a key for a run, unless another run already holds it.
    /// </summary>
    /// <remarks>
    /// <b>In-memory and synchronous - callers persist after.</b> An <c>await</c>
    /// between this and the durable save would give a second claimant room to
    /// interleave and both admit.
    /// </remarks>
    /// <returns><c>true</c> when the caller now owns the key (idempotent for the same run).</returns>
    public bool TryClaim(string runId, string key, out string owner)
    {
        ArgumentException.ThrowIfNullOrEmpty(runId);
        ArgumentException.ThrowIfNullOrEmpty(key);

        lock (_gate)
        {
            // The lookup is case-insensitive, so "Abc" and "abc" are one claim, but the owner
            // comparison below is ordinal because run ids are case-sensitive.
            if (_ownerOf.TryGetValue(key, out string? existing))
            {
                owner = existing;
                // When another run holds the key, owner names that run and the call returns false
                // without changing anything.
                return string.Equals(existing, runId, StringComparison.Ordinal);
            }

            Add(runId, key);
            owner = runId;
            return true;
        }
    }

    /// <summary>Releases every key one run holds. Unknown runs are a no-op.</summary>
    public void Remove(string runId)
    {
        ArgumentNullException.ThrowIfNull(runId);

        lock (_gate)
        {
            // Removing from _keysOf first gives the exact set of keys to release, so no scan of
            // _ownerOf is needed.
            if (!_keysOf.Remove(runId, out HashSet<string>? keys))
            {
                return;
            }

            foreach (string key in keys)
            {
                _ownerOf.Remove(key);
            }
        }
    }

    /// <summary>Which run owns a key, or <c>null</c> when none does.</summary>
    public string? Find(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        lock (_gate)
        {
            return _ownerOf.TryGetValue(key, out string? owner) ? owner : null;
        }
    }

    /// <summary>Every owner of keys shaped {prefix}...{suffix} - for ancestor checks.</summary>
    /// <remarks>
    /// Returns the distinct owners rather than the keys: a descendant check needs
    /// <i>which run</i> holds an ancestor entity, not which of its possibly many
    /// keys named it.
    /// </remarks>
    public IReadOnlyList<string> FindAll(string prefix, string suffix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        ArgumentNullException.ThrowIfNull(suffix);

        lock (_gate)
        {
            // The prefix and suffix tests may overlap in a short key, so a key equal to
            // prefix+suffix minus shared characters can match. The result is sorted so callers see
            // a stable order.
            return _ownerOf
                .Where(o =>
                    o.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && o.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                .Select(o => o.Value)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToArray();
        }
    }

    /// <summary>The keys one run holds, ordered.</summary>
    public IReadOnlyList<string> KeysOf(string runId)
    {
        ArgumentNullException.ThrowIfNull(runId);

        lock (_gate)
        {
            return _keysOf.TryGetValue(runId, out HashSet<string>? keys)
                ? keys.Order(StringComparer.Ordinal).ToArray()
                : [];
        }
    }

    /// <summary>Indexes and returns the collisions - keys another run owns, so not indexed here.</summary>
    /// <remarks>
    /// <paramref name="wanted"/> is materialised before anything mutates, because
    /// a caller may pass <c>run.CorrelationKeys</c> itself - removing from our own
    /// set while enumerating it would silently skip keys.
    /// </remarks>
    private List<string> IndexLocked(string runId, IEnumerable<string> wanted)
    {
        // Empty and null keys are dropped, and duplicates that differ only in case collapse to one
        // under the case-insensitive comparer.
        HashSet<string> keys = new(wanted.Where(k => !string.IsNullOrEmpty(k)), KeyComparer);

        if (_keysOf.TryGetValue(runId, out HashSet<string>? previous))
        {
            // ToList copies the stale keys first, because removing from previous while its own
            // Where is enumerating it would throw.
            foreach (string key in previous.Where(k => !keys.Contains(k)).ToList())
            {
                previous.Remove(key);
                // Only keys this run owns sit in previous, so removing them from _ownerOf cannot
                // release another run's claim.
                _ownerOf.Remove(key);
            }
        }

        List<string> collisions = [];
        // Ordinal order makes the collision list the same on every call for the same input.
        foreach (string key in keys.Order(StringComparer.Ordinal))
        {
            if (_ownerOf.TryGetValue(key, out string? owner))
            {
                // A key this run already holds is neither a collision nor re-added; a key another
                // run holds is reported and left with its owner.
                if (!string.Equals(owner, runId, StringComparison.Ordinal))
                {
                    collisions.Add(key);
                }

                continue;
            }

            Add(runId, key);
        }

        return collisions;
    }

    /// <summary>Records one claim. The gate is held by every caller.</summary>
    private void Add(string runId, string key)
    {
        // Callers check _ownerOf first, so this overwrite only ever sets a key that had no owner.
        _ownerOf[key] = runId;
        if (!_keysOf.TryGetValue(runId, out HashSet<string>? keys))
        {
            _keysOf[runId] = keys = new HashSet<string>(KeyComparer);
        }

        keys.Add(key);
    }
}
