namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Cached loose-file SHA-256 hashes. The hash is the expensive part of folder
/// comparison, and unlike "is this file changed" it moves independently of
/// that decision: a refresh that found a file alone can find it paired after
/// triage catches up with the tree.
/// <para>
/// Entries are keyed by path and revalidated against a <see cref="Domain.Dto.AnchoredIdentity"/>:
/// any change to the file since the hash was computed changes the identity and
/// misses, so the write paths that already call <see cref="FileDigest.Invalidate"/>
/// are not depended on. Only full identities are cached; a coarse one cannot
/// reliably tell two files apart. Bounded, with wholesale eviction: the
/// alternative is LRU bookkeeping on the part of the pipeline that matters,
/// and a miss costs one file hash.
/// </para>
/// </summary>
internal sealed class LooseHashCache
{
    /// <summary>Maximum live entries across all sessions.</summary>
    internal const int MaxEntries = 50000;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<Key, Entry> _entries = new();

    internal int Count => _entries.Count;

    public bool TryGet(System.Guid sessionId, LooseHashSide side, string relativePath,
        Domain.Dto.AnchoredIdentity identity, out string sha256)
    {
        // A hit needs both the same key and an equal identity; a path whose file changed since the
        // hash was stored misses rather than returning the old hash.
        if (IsKnown(identity)
            && _entries.TryGetValue(new Key(sessionId, side, relativePath), out var entry)
            && entry.Identity == identity)
        {
            sha256 = entry.Sha256;
            return true;
        }

        // Callers must check the return value, because a miss yields an empty string.
        sha256 = string.Empty;
        return false;
    }

    public void Put(System.Guid sessionId, LooseHashSide side, string relativePath,
        Domain.Dto.AnchoredIdentity identity, string sha256)
    {
        if (!IsKnown(identity))
            return;

        // Wholesale eviction: at the cap the whole cache empties rather than tracking recency, so
        // the entry about to be added becomes the first of a fresh set. The check and clear are
        // not atomic, so concurrent puts can briefly push the count a little past MaxEntries.
        if (_entries.Count >= MaxEntries)
            _entries.Clear();

        _entries[new Key(sessionId, side, relativePath)] = new Entry(identity, sha256);
    }

    /// <summary>
    /// Drop everything recorded for a session. Purely a memory release: the
    /// identity check already prevents a stale hash being served.
    /// </summary>
    public void Forget(System.Guid sessionId)
    {
        // Enumerating a ConcurrentDictionary's keys while removing is allowed; entries added for
        // the session during the loop may survive.
        foreach (var key in _entries.Keys)
        {
            if (key.SessionId == sessionId)
                _entries.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// A zero inode is treated as a coarse identity: such files are neither stored nor looked up,
    /// so they are always hashed again.
    /// </summary>
    private static bool IsKnown(Domain.Dto.AnchoredIdentity identity) => identity.Inode != 0;

    private readonly record struct Key(System.Guid SessionId, LooseHashSide Side, string Path);

    private readonly record struct Entry(Domain.Dto.AnchoredIdentity Identity, string Sha256);
}
