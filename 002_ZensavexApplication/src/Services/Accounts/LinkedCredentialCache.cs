using System.Collections.Concurrent;

namespace Zensavex.Application.Services.Accounts;

/// <summary>Remembers what an external tool has already handed over, so a sync that makes a request per entity does not ask once per entity.</summary>
/// <remarks>
/// <para>
/// This is a latency cache, not a credential cache, and the distinction is the whole point of it.
/// Zensavex already keeps what is needed across runs, in the secret store under a locator rather than under
/// the copied token, which is what lets a token that an external tool refreshes be picked up on the next
/// run rather than going stale here. Nothing in it lives longer than a process.
/// </para>
/// <para>
/// <b>Sync is the right granularity.</b> One sync is one run, and a token handed over at a run boundary is
/// good for the whole of it, so there is no window in which this could be wrong that the per-request read
/// was not already exposed to.
/// </para>
/// <para>
/// <b>The expiry of what was handed over is part of the entry</b>, because a long sync is what makes
/// re-reading interesting: one that runs past the horizon re-reads, rather than carrying a token it can no
/// longer outlive. The entry survives a provider being forgotten and re-created, so the reload it buys is
/// not spent on that, and is dropped when the provider is removed, since nothing will ask for it again.
/// </para>
/// <para>
/// Concurrent sync starts (the header badge debounces but does not serialize) share one read per locator
/// rather than each spawning the same external process.
/// </para>
/// </remarks>
public sealed class LinkedCredentialCache : ILinkedCredentialResolver
{
    /// <summary>How long one handed-over token is believed, at most.</summary>
    /// <remarks>
    /// GitHub's installation tokens last an hour, gitea's last an hour, jira-cli refreshes well inside its
    /// own window, and a token that lasts a day is the considered ones, which this cap only leaves
    /// unexploited. Anything shorter-lived arrives with a recorded <c>ExpiresAt</c>, which is believed
    /// instead of this.
    /// </remarks>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    /// <summary>How far in front of a recorded expiry a token handed over is no longer re-used.</summary>
    public static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(5);

    private readonly Func<LinkedCredentialLocator, CancellationToken, Task<LinkedCredential>> _read;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Lazy<Task<LinkedCredential>>> _reads = new(StringComparer.Ordinal);

    /// <summary>Wraps the read that each miss performs.</summary>
    public LinkedCredentialCache(
        Func<LinkedCredentialLocator, CancellationToken, Task<LinkedCredential>> read,
        TimeProvider? timeProvider = null)
    {
        // A missing read fails at construction rather than on the first cache miss.
        _read = read ?? throw new ArgumentNullException(nameof(read));
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<LinkedCredential> ResolveAsync(LinkedCredentialLocator locator, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(locator);

        // Under the canonical text, so the same credential arrives under one key whatever order its
        // parameters were written in, and an environment variable holding a different locator or
        // address does not come back as one that was read elsewhere.
        var key = locator.ToString();
        // An entry is only believed strictly before its ValidUntil; at that instant it is read
        // again.
        if (_entries.TryGetValue(key, out Entry? entry) && entry.ValidUntil > _time.GetUtcNow())
        {
            return entry.Credential;
        }

        // One external read per locator at a time, rather than one per request that wanted it.
        Lazy<Task<LinkedCredential>> read = _reads.GetOrAdd(key, _ => new Lazy<Task<LinkedCredential>>(() => ReadAndKeepAsync(locator, key)));
        // The cancellation only stops this caller waiting; the shared read keeps running for the
        // others and still fills the cache.
        return await read.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops what has been handed over, so that an account whose credential has just changed is read
    /// again rather than believed until its entry lapses.
    /// </summary>
    /// <remarks>
    /// For when a link has been deliberately made, and for when one has been removed: an expiry that has
    /// not yet been reached says the old value is still good, and both starting to use a tool again and
    /// cutting it off are when that stops being true.
    /// </remarks>
    public void ForgetCached() => _entries.Clear();

    /// <summary>
    /// Runs once per key while an entry in the read map exists; several callers await the same
    /// task.
    /// </summary>
    private async Task<LinkedCredential> ReadAndKeepAsync(LinkedCredentialLocator locator, string key)
    {
        try
        {
            // CancellationToken.None because the read is shared, and one caller cancelling must
            // not fail it for every other waiter.
            LinkedCredential credential = await _read(locator, CancellationToken.None).ConfigureAwait(false);
            DateTimeOffset now = _time.GetUtcNow();
            DateTimeOffset validUntil = now + Lifetime;
            // A recorded expiry only shortens the window. Example: read at 12:00 with ExpiresAt
            // 12:08 gives 12:03 rather than 12:10.
            if (credential.ExpiresAt is { } expiresAt && expiresAt - ExpiryMargin < validUntil)
            {
                validUntil = expiresAt - ExpiryMargin;
            }

            // A token already inside its margin, for example ExpiresAt 12:04 read at 12:00, is
            // returned but not kept.
            if (validUntil > now)
            {
                _entries[key] = new Entry(credential, validUntil);
            }

            // Even one that is not worth keeping is the answer to this sync, which is what calling
            // resolution once per request was guaranteed anyway.
            return credential;
        }
        finally
        {
            // Not left behind once it has returned, so the next miss starts from a read rather than
            // from a finished value kept for a caller whose cancelled result was discarded.
            _reads.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// The credential and the instant after which it is read again.
    /// </summary>
    private sealed record Entry(LinkedCredential Credential, DateTimeOffset ValidUntil);
}
