namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>
/// How old a response may be before the catalog fetches a new one. Declared
/// here, not at the call sites: the TTL belongs to the data, and a
/// per‑call‑site literal is how the same fact ends up in two files that disagree.
/// </summary>
public static class CatalogTtl
{
    /// <summary>Lists, the catalog and saved entries: churn‑prone, fetched at most hourly.</summary>
    public static readonly TimeSpan Lists = TimeSpan.FromHours(1);

    /// <summary>Slow‑moving facts: fetched at most daily.</summary>
    public static readonly TimeSpan Slow = TimeSpan.FromHours(24);
}

/// <summary>
/// One cached catalog response.
/// </summary>
/// <typeparam name="T">The parsed, immutable page object.</typeparam>
/// <remarks>
/// The ETag is stored alongside the payload, but the TTL alone decides freshness.
/// </remarks>
public sealed record CatalogCacheEntry<T>(T Payload, DateTimeOffset FetchedAt, string? ETag)
{
    /// <summary>True while the response is younger than its TTL.</summary>
    public bool IsFresh(TimeSpan ttl, DateTimeOffset now)
    {
        // The upper bound is a backward‑clock guard: an entry dated past now plus
        // skew would otherwise read as fresh for a whole TTL step, serving stale.
        return now - FetchedAt < ttl && FetchedAt <= now + TimeSpan.FromMinutes(5);
    }
}
