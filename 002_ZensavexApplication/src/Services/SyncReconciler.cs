using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services;

/// <summary>The outcome of reconciling one provider's feed against the local cache.</summary>
internal sealed record SyncReconcileResult<TEntity>(
    int Added,
    int Updated,
    int Closed,
    /// <summary>Rows created because the dto wasn't there yet - these back the "new" annotation.</summary>
    IReadOnlyList<TEntity> NewEntities,
    /// <summary>Every row that is genuinely open after this sync - created or rewritten.</summary>
    IReadOnlyList<TEntity> SeenEntities,
    /// <summary>Rows that closed because the feed was complete and didn't return them.</summary>
    IReadOnlyList<TEntity> ClosedEntities,
    /// <summary>True on the sync that fills an empty cache, so a fresh install doesn't announce itself.</summary>
    bool SuppressNotifications,
    /// <summary>False when the feed was not complete, so absence means nothing.</summary>
    bool FeedComplete,
    /// <summary>
    /// Rows left open because the feed was not complete and could not vouch for them.
    /// A success that could not close these is failing quietly, so the caller is told about them.
    /// </summary>
    IReadOnlyList<TEntity> StaleSkippedEntities,
    /// <summary>Why the feed was not complete.</summary>
    FeedIncompleteReason? IncompleteReason)
{
    /// <summary>How many rows were left open rather than reconciled against this feed.</summary>
    public int StaleSkipped => StaleSkippedEntities.Count;
}

/// <summary>
/// The reconciliation step of a provider sync, separated from the provider calls so it can be tested
/// against an in-memory stream.
/// </summary>
/// <remarks>
/// <para>
/// A row that is no longer in the feed is closed only when the feed was complete. An incomplete feed -
/// a page that failed part way, or a traversal somebody else still held - is a partial list, and a
/// partial list cannot prove a row is gone.
/// </para>
/// <para>
/// A dto already seen in the same sync is skipped rather than applied twice. A provider enumerator is
/// not obliged to return each item once, so a second row with an id already in the traversal would
/// otherwise be written over the first and counted again.
/// </para>
/// </remarks>
internal static class SyncReconciler
{
    public static async Task<SyncReconcileResult<TEntity>> ReconcileAsync<TDto, TEntity>(
        IReadOnlyList<TEntity> existing,
        IAsyncEnumerable<TDto> stream,
        FeedStatus feedStatus,
        Func<TEntity, string> entityKey,
        Func<TDto, string> dtoKey,
        Action<TEntity, TDto> apply,
        Func<TDto, TEntity> create,
        Action<TEntity> add,
        Func<TEntity, bool> shouldClose,
        Action<TEntity> close)
    {
        ArgumentNullException.ThrowIfNull(feedStatus);
        // Traversal starts before the stream is enumerated, so the feed's completeness reflects
        // only this pass.
        feedStatus.BeginTraversal();

        // ToDictionary throws if two existing rows share a key; keys compare ordinally, so case
        // differences are distinct rows.
        var byKey = existing.ToDictionary(entityKey, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // An empty cache means this is the first fill; every row would otherwise count as new and
        // notify.
        bool suppressNotifications = existing.Count == 0;

        var newEntities = new List<TEntity>();
        var seenEntities = new List<TEntity>();
        int added = 0, updated = 0;

        await foreach (var dto in stream)
        {
            string key = dtoKey(dto);
            // A repeated key is skipped after its first occurrence, so the first dto wins and
            // counts stay exact.
            if (!seen.Add(key)) continue;

            if (byKey.TryGetValue(key, out var current))
            {
                apply(current, dto);
                seenEntities.Add(current);
                updated++;
                continue;
            }

            var created = create(dto);
            add(created);
            newEntities.Add(created);
            seenEntities.Add(created);
            added++;
        }

        // Completeness is read after the stream is drained, since a page can fail part way
        // through.
        bool feedComplete = feedStatus.IsComplete;

        int closed = 0;
        var closedEntities = new List<TEntity>();
        // Rows the feed did not vouch for.
        var staleSkippedEntities = new List<TEntity>();
        foreach (var current in existing)
        {
            // Rows seen this sync are already up to date.
            if (seen.Contains(entityKey(current))) continue;
            // Rows the caller doesn't want closed, for example ones already closed, are neither
            // closed nor reported as stale.
            if (!shouldClose(current)) continue;

            // An incomplete feed cannot prove absence, so the row stays open and is reported
            // instead; with three missing rows and a failed page, Closed is 0 and StaleSkipped is
            // 3.
            if (!feedComplete)
            {
                staleSkippedEntities.Add(current);
                continue;
            }

            close(current);
            closedEntities.Add(current);
            closed++;
        }

        return new SyncReconcileResult<TEntity>(
            added, updated, closed,
            newEntities, seenEntities, closedEntities,
            suppressNotifications,
            feedComplete,
            staleSkippedEntities,
            feedStatus.IncompleteReason);
    }
}
