using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// The in-process serialisation point for folder sessions; every caller that targets a session
/// reaches it through here.
/// </summary>
/// <remarks>
/// <para>
/// Each session key gets two things: a <see cref="SemaphoreSlim"/> so only one caller is inside a
/// critical section at a time, and a record of which <see cref="FolderSessionLeasePurpose"/> holds
/// it. The semaphore is what makes a second operation fail; the purpose recorded alongside it is
/// what lets that refusal be specific.
/// </para>
/// <para>
/// It also owns the single acquisition path for the cross-process leases. The
/// first call for a session takes the operating-system lease; every other call just adds a
/// reference, so two operations never contend with each other just because they belong
/// to the same session. Contention with another process is reported straight away rather than
/// turning into a stall.
/// </para>
/// </remarks>
internal sealed class FolderSessionGate
{
    private readonly ILogger<FolderSessionGate> _logger;
    private readonly IFolderFileSystem _fileSystem;
    /// <summary>
    /// Set to 1 by the first fallback warning and never reset, so the warning is logged at most
    /// once per gate instance.
    /// </summary>
    private int _fallbackWarned;



    /// <summary>
    /// Per-entry bookkeeping. Nullable state, because "nothing in flight" is meaningful here and a
    /// leftover purpose after the semaphore is released would let an unrelated reject mislabel its
    /// guidance; null returns the entry to the resting state.
    /// </summary>
    /// <remarks>
    /// The semaphore guarantees a second operation fails. This slot guarantees it knows
    /// <i>what</i> it collided with - one field per entry means there's exactly one occupant to
    /// describe and no bookkeeping to keep in step.
    /// </remarks>
    internal sealed class EntrySlot
    {
        /// <summary>
        /// Stored as an int so it can be read and written with Volatile; -1 encodes "no purpose",
        /// which is why the enum values cast here must be non-negative.
        /// </summary>
        private int _current = -1;

        /// <summary>Reads and writes as a single volatile cell; a negative value means no purpose.</summary>
        public FolderSessionLeasePurpose? Current
        {
            get
            {
                int raw = Volatile.Read(ref _current);
                return raw < 0 ? null : (FolderSessionLeasePurpose)raw;
            }

            set => Volatile.Write(ref _current, value.HasValue ? (int)value.Value : -1);
        }

        /// <summary>
        /// One permit per entry: a second caller for the same session is refused or waits, never
        /// admitted alongside the first.
        /// </summary>
        public SemaphoreSlim Semaphore { get; } = new(1, 1);
    }

    /// <summary>How long an operation waits before reporting a busy session. Not a queue - the wait ends either way.</summary>
    internal static readonly TimeSpan DefaultEnterTimeout = TimeSpan.FromSeconds(5);

    private readonly object _sync = new();
    private readonly Dictionary<string, EntrySlot> _entries = new(StringComparer.Ordinal);

    /// <summary>Leases this process holds. Guarded by the gate lock.</summary>
    private readonly Dictionary<string, HeldLease> _held = new(StringComparer.Ordinal);

    /// <summary>
    /// Maps each handle token back to its session key so Release and Retain can find the held lease
    /// from the token alone.
    /// </summary>
    private readonly Dictionary<Guid, string> _tokenKeys = [];

    /// <summary>The process identity function; tests can replace it.</summary>
    internal Func<int, ProcessIdentity>? Probe { get; set; } = ProcessIdentity.Probe;

    /// <summary>This process's own pid, threaded down so the lock file it writes names it.</summary>
    internal int OwnPid { get; init; } = Environment.ProcessId;

    public FolderSessionGate(ILogger<FolderSessionGate> logger, IFolderFileSystem fileSystem)
    {
        _logger = logger;
        _fileSystem = fileSystem;
    }

    /// <summary>Test seam: take the fallback lease instead of the ordinary one.</summary>
    internal bool FallbackOnly { get; init; }

    /// <summary>Everything a lease acquisition needs to know, assembled per call so the test seams are read fresh.</summary>
    private FolderSessionLeaseSettings Settings => new(Probe, OwnPid, FallbackOnly, _fileSystem);

    /// <summary>
    /// Takes the per-session slot without waiting, or reports that someone already has it.
    /// </summary>
    /// <remarks>
    /// For callers with nowhere to wait. <paramref name="purpose"/> is recorded against the entry
    /// while the ticket is held: it describes the occupant for every later rejection, and clears
    /// when the ticket is disposed.
    /// </remarks>
    public bool TryEnter(Guid sessionId, FolderSessionLeasePurpose purpose, out FolderSessionGateTicket ticket)
    {
        EntrySlot slot = SlotFor(sessionId);
        // A zero timeout makes this a pure try: it never blocks, even briefly.
        bool enter = slot.Semaphore.Wait(0);
        if (!enter)
        {
            // The ticket is null on failure; callers must check the return value before using it.
            ticket = null!;
            return false;
        }

        // Recorded only after the semaphore is taken, so the purpose always describes the current
        // occupant.
        slot.Current = purpose;
        ticket = new FolderSessionGateTicket(slot);
        return true;
    }

    /// <summary>
    /// Waits for the per-session slot, up to <paramref name="timeout"/>, then takes it.
    /// </summary>
    /// <remarks>
    /// <see cref="FolderSessionBusyReason.BusyHere"/> if the wait runs out. The rejection carries
    /// whatever the occupant recorded about itself.
    /// </remarks>
    public async Task<FolderSessionGateTicket> EnterAsync(Guid sessionId,
        FolderSessionLeasePurpose purpose, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        EntrySlot slot = SlotFor(sessionId);
        // A cancelled token throws OperationCanceledException here rather than returning false, so
        // cancellation is never reported as BusyHere.
        bool entered = await slot.Semaphore
            .WaitAsync(timeout, cancellationToken)
            .ConfigureAwait(false);
        if (!entered)
        {
            // slot.Current is read after the timeout, so it names whoever holds the slot at that
            // moment and may be null if the occupant left in between.
            throw new FolderSessionBusyException(FolderSessionBusyReason.BusyHere, slot.Current, ownerPid: null);
        }

        slot.Current = purpose;
        return new FolderSessionGateTicket(slot);
    }

    /// <summary>
    /// Joins the lease this process already holds, or opens and takes it.
    /// </summary>
    /// <remarks>
    /// Fails immediately with <see cref="FolderSessionBusyReason.HeldElsewhere"/> when the lease
    /// can't be taken, naming the holder when it is known.
    /// </remarks>
    public FolderSessionLeaseHandle AcquireLease(FolderSessionPaths paths, FolderSessionLeasePurpose purpose)
    {
        lock (_sync)
        {
            // Only the first reference for a key reaches the operating system; later callers join
            // the existing lease, so operations from this process never contend with each other
            // for it.
            if (!_held.TryGetValue(paths.Key, out HeldLease? held))
            {
                FolderSessionLease? lease = FolderSessionLease.TryAcquire(
                    paths, purpose, Settings, out FolderSessionLeaseOwner? holder, out bool fallback);

                // Warns whether fallback was reported by the acquisition attempt or by the lease
                // it returned, including a failed attempt that tried the fallback.
                if (fallback || (lease is not null && lease.IsFallback))
                {
                    WarnFallbackOnce();
                }

                if (lease is null)
                {
                    // Nothing is added to _held on failure, so a later call tries the
                    // operating-system lease again.
                    throw new FolderSessionBusyException(
                        FolderSessionBusyReason.HeldElsewhere, holder?.Purpose, holder?.Pid);
                }

                held = new HeldLease(lease);
                _held[paths.Key] = held;
            }

            return AddReference(paths.Key, held, purpose);
        }
    }

    /// <summary>Adds another reference to a lease this process already holds.</summary>
    public FolderSessionLeaseHandle Retain(FolderSessionLeaseHandle handle,
        FolderSessionLeasePurpose purpose)
    {
        lock (_sync)
        {
            // Both lookups must succeed: a token that was already released is gone from
            // _tokenKeys, and a key whose last reference dropped is gone from _held.
            if (!_tokenKeys.TryGetValue(handle.Token, out string? key)
                || !_held.TryGetValue(key, out HeldLease? held))
            {
                throw new InvalidOperationException("A released lease can't be retained.");
            }

            return AddReference(key, held, purpose);
        }
    }

    /// <summary>Drops one reference; the last one releases the operating-system lease too.</summary>
    public bool Release(Guid token)
    {
        // The lease is disposed outside the lock so operating-system release work never runs while
        // other gate callers are blocked on _sync.
        FolderSessionLease? toDispose = null;
        lock (_sync)
        {
            // Removing the token first makes a second Release of the same token return false
            // instead of double-counting, so disposing a handle twice is harmless.
            if (!_tokenKeys.Remove(token, out string? key) || !_held.TryGetValue(key, out HeldLease? held))
            {
                return false;
            }

            held.References.Remove(token);

            // Releasing the last reference removes the entry in the same lock, so a concurrent
            // AcquireLease either joins before this point or takes a fresh lease afterwards.
            if (held.References.Count == 0)
            {
                _held.Remove(key);
                toDispose = held.Lease;
            }
        }

        toDispose?.Dispose();
        return true;
    }

    /// <summary>Releases every reference a session holds under one purpose, for a finishing cleanup.</summary>
    public bool ReleaseRetained(Guid sessionId, FolderSessionLeasePurpose purpose)
    {
        Guid[] tokens;
        lock (_sync)
        {
            if (!_held.TryGetValue(FolderSessionLayout.KeyFor(sessionId), out HeldLease? held))
            {
                return false;
            }

            // Tokens are copied under the lock and released afterwards, because Release takes the
            // lock itself and would modify References during enumeration.
            tokens = [.. held.References.Where(r => r.Value == purpose).Select(r => r.Key)];
        }

        bool released = false;
        foreach (Guid token in tokens)
        {
            // Each token is released separately; a token another caller released in between simply
            // returns false.
            released |= Release(token);
        }

        return released;
    }

    /// <summary>
    /// Whether this process currently holds leases on the session's references - any purpose, or one
    /// when given.
    /// </summary>
    /// <remarks>
    /// Not the semaphore: the semaphore is the serialisation point and is held while one operation is
    /// <i>running</i>. The gate records what this process holds, so a rename or delete can ask
    /// whether a live lease would need to move with it.
    ///
    /// Deliberately per process rather than also asking the operating system. A lease another process
    /// holds is somebody else's work; this question is about what <i>we</i> owe.
    /// </remarks>
    public bool IsHeldHere(Guid sessionId, FolderSessionLeasePurpose? purpose = null)
        => IsHeldHere(FolderSessionLayout.KeyFor(sessionId), purpose);

    public bool IsHeldHere(string sessionKey, FolderSessionLeasePurpose? purpose = null)
    {
        lock (_sync)
        {
            return _held.TryGetValue(sessionKey, out HeldLease? held)
                && (purpose is null || held.References.ContainsValue(purpose.Value));
        }
    }

    /// <summary>
    /// Whether the cross-process lease for a session is currently free, reporting the holder when it
    /// isn't.
    /// </summary>
    /// <remarks>
    /// The gate's own leases are answered first, without an operating-system round trip, because the
    /// only ambiguity <see cref="FolderSessionLease.IsFree"/> resolves is whether a <i>different</i>
    /// process holds it - and a process asking about itself already knows.
    /// </remarks>
    public bool IsLeaseFree(FolderSessionPaths paths, out FolderSessionLeaseOwner? holder)
    {
        holder = null;
        // A lease held by this process is reported busy with no holder filled in, because the
        // owner is this process.
        if (IsHeldHere(paths.Key))
        {
            return false;
        }

        return FolderSessionLease.IsFree(paths, Settings, out holder);
    }

    private FolderSessionLeaseHandle AddReference(string key, HeldLease held,
        FolderSessionLeasePurpose purpose)
    {
        // A fresh token per reference lets each handle be released exactly once, even when several
        // share one purpose.
        Guid token = Guid.NewGuid();
        held.References[token] = purpose;
        _tokenKeys[token] = key;
        return new FolderSessionLeaseHandle(this, token, purpose);
    }

    private EntrySlot SlotFor(Guid sessionId)
    {
        string key = FolderSessionLayout.KeyFor(sessionId);
        lock (_sync)
        {
            // Entries are created on first use and never removed, so every caller for a session
            // shares the same semaphore for the life of the gate.
            if (!_entries.TryGetValue(key, out EntrySlot? slot))
            {
                slot = new EntrySlot();
                _entries[key] = slot;
            }

            return slot;
        }
    }
    private void WarnFallbackOnce()
    {
        // Exchange returns the old value, so only the first caller to switch 0 to 1 logs.
        if (Interlocked.Exchange(ref _fallbackWarned, 1) == 0)
        {
            _logger.LogWarning(
                "File locking is unavailable, so folder sessions are arbitrated by their owner record;"
                + " two Zensavex windows starting on one session at the same instant can race");
        }
    }

    /// <summary>One operating-system lease and the references this process holds on it.</summary>
    private sealed class HeldLease(FolderSessionLease lease)
    {
        public FolderSessionLease Lease { get; } = lease;
        public Dictionary<Guid, FolderSessionLeasePurpose> References { get; } = [];
    }
}

/// <summary>
/// Holds the per-session slot until disposed. Exactly one release, however the owner's cleanup path runs.
/// </summary>
/// <remarks>
/// Clears the entry's purpose before freeing the slot, so a contender cannot observe a stale one.
/// Disposing more than once is a no-op, so callers can hold it in a <c>using</c> without having to
/// remember whether an error path already did.
/// </remarks>
internal sealed class FolderSessionGateTicket : IDisposable
{
    private readonly FolderSessionGate.EntrySlot _slot;
    private int _released;

    internal FolderSessionGateTicket(FolderSessionGate.EntrySlot slot)
    {
        _slot = slot;
    }

    public void Dispose()
    {
        // Only the first Dispose passes this check; later calls return without releasing the
        // semaphore a second time.
        if (Interlocked.Exchange(ref _released, 1) != 0)
        {
            return;
        }

        // The purpose is cleared before the release, so a waiter that enters and a contender that
        // is refused never read the previous occupant's purpose.
        _slot.Current = null;
        _slot.Semaphore.Release();
    }
}

/// <summary>One reference on the session's cross-process lease; the last one out releases it.</summary>
internal sealed class FolderSessionLeaseHandle : IDisposable
{
    private readonly FolderSessionGate _gate;

    internal FolderSessionLeaseHandle(FolderSessionGate gate, Guid token, FolderSessionLeasePurpose purpose)
    {
        _gate = gate;
        Token = token;
        Purpose = purpose;
    }

    public Guid Token { get; }

    /// <summary>Why this reference exists, so contention and close rejections stay specific.</summary>
    public FolderSessionLeasePurpose Purpose { get; }

    public void Dispose()
    {
        // Goes through the gate's reference count, so disposing one handle leaves the lease held
        // while other handles remain.
        _gate.Release(Token);
    }
}
