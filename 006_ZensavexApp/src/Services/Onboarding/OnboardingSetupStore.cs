using Zensavex.Application.Services;
using Zensavex.Application.Services.Onboarding;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services.Onboarding;

/// <summary>
/// The one place Onboarding's setup state is read and written: the snapshot the pages show,
/// the change notification, and every write. Every read re-assembles one coherent snapshot
/// from the per-slot store.
/// </summary>
internal sealed class OnboardingSetupStore
{
    private IServiceScopeFactory? scopes;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private const string UnreadableAttempt =
        "The attempt would not read back as itself: it needs its id, a known target kind, its target id, its agent and its start time, and a Replaced attempt that reads back too.";

    public OnboardingSetupStore(IServiceScopeFactory scopes)
    {
        this.scopes = scopes;
        Current = OnboardingSetupSnapshot.Empty;
    }

    public OnboardingSetupSnapshot Current { get; private set; }

    /// <summary>
    /// Fires after every successful write of Onboarding's setup state.
    /// </summary>
    public event Action<OnboardingSetupSnapshot>? Changed;

    public async Task<OnboardingSetupSnapshot> ReloadAsync()
    {
        // With no scope factory there is nothing to read, so the last published snapshot stands.
        if (scopes == null)
            return Current;

        // Reads take the same gate as writes, so a reload can't publish a snapshot older than a
        // write that finished before it.
        await _gate.WaitAsync();
        try
        {
            using var scope = scopes.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings == null)
                return Current;

            Publish(OnboardingSetupSettings.FromValues(await ReadStoredAsync(settings)));
            return Current;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task WriteAsync(IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Attempt writes must go through the gated swap methods so their id checks can't be
        // skipped by a plain write.
        RejectAttemptKey(values, nameof(values));
        // Nothing to write means no settings call and no Changed event.
        if (values.Count == 0)
            return;

        await RunAsync((_) => values);
    }

    /// <summary>
    /// Puts this attempt in front of the next page. The swap is one read and one write under
    /// the gate, because that pair is what lets a later setup's write stand: swapping first and
    /// writing after would let a write from the attempt it replaced land, and the attempt that
    /// read it would carry it into its own snapshot.
    ///
    /// <paramref name="expectedAttemptId"/> is checked after the gate is taken: a caller that
    /// read the attempt before the previous swap's notification landed holds a stale view, and
    /// swapping over it would throw away that previous attempt's rollback path.
    /// </summary>
    public Task<bool> ReplaceAttemptAsync(Guid? expectedAttemptId, OnboardingAttempt next,
        IReadOnlyDictionary<string, string>? alsoWrite = null)
    {
        if (next == null) throw new ArgumentNullException(nameof(next));
        RejectAttemptKey(alsoWrite, nameof(alsoWrite));
        if (!ReadsBack(next))
            throw new ArgumentException(UnreadableAttempt, nameof(next));

        return RunAsync((stored) =>
        {
            // The stored attempt is read inside the gate, so this check sees every earlier swap;
            // no expected id matches only an empty slot, and an expected id matches only the
            // attempt that is current.
            var current = stored.Attempt;
            var unknown = current == null
                ? expectedAttemptId == null
                : expectedAttemptId is Guid expected && current.Id == expected;
            // A mismatch writes nothing and the caller gets false, leaving the current attempt and
            // its rollback path in place.
            if (!unknown)
                return null;

            // The caller builds the swap before the gate, so its copy may be a step behind the
            // one the user has: keep the sign-in it recorded after it read its copy. Such a
            // stored sign-in was itself confirmed against this attempt id, and ReadsBack above
            // passed, so it reads back.
            return With(alsoWrite, KeepConfirmation(current, next).Serialize());
        });
    }

    /// <summary>
    /// Applies <paramref name="change"/> to the attempt that is current, under the gate, and
    /// writes the result. <see langword="false"/> when the attempt is no longer current:
    /// something else swapped it after it was read, and its copy is out of date.
    ///
    /// This, and not a caller's update followed by its own write, is what makes recording an
    /// attempt's sign-in safe: a sign-in recorded and written on a copy of an attempt that was
    /// swapped meanwhile would put the attempt it replaced back as current, ahead of the
    /// replacement the user sees.
    /// </summary>
    public Task<bool> UpdateAttemptAsync(Guid attemptId,
        Func<OnboardingAttempt, OnboardingAttempt> change,
        IReadOnlyDictionary<string, string>? alsoWrite = null)
    {
        if (change == null) throw new ArgumentNullException(nameof(change));
        RejectAttemptKey(alsoWrite, nameof(alsoWrite));

        return RunAsync((stored) =>
        {
            var current = stored.Attempt;
            if (current == null || current.Id != attemptId)
                return null;

            var next = change(current)
                ?? throw new InvalidOperationException("An attempt update returned no attempt.");
            // The id is what later updates and clears match on; letting it change would make the
            // stored attempt unreachable by its owner.
            if (next.Id != attemptId)
                throw new InvalidOperationException("An attempt update cannot change the attempt's id.");

            // A change built from the stored copy cannot lose a sign-in already confirmed for this
            // same id.
            next = KeepConfirmation(current, next);
            if (!ReadsBack(next))
                throw new InvalidOperationException(UnreadableAttempt);

            return With(alsoWrite, next.Serialize());
        });
    }

    /// <summary>
    /// Removes the attempt, under the gate. As with
    /// <see cref="UpdateAttemptAsync"/>, <see langword="false"/> when it is not the one that
    /// is current: another owner already swapped it, and clearing it now would lose that
    /// attempt's rollback path.
    /// </summary>
    public Task<bool> ClearAttemptAsync(Guid attemptId,
        IReadOnlyDictionary<string, string>? alsoWrite = null)
    {
        RejectAttemptKey(alsoWrite, nameof(alsoWrite));

        return RunAsync((stored) =>
        {
            var current = stored.Attempt;
            // An empty string in the attempt slot is how the attempt is cleared.
            return current != null && current.Id == attemptId ? With(alsoWrite, "") : null;
        });
    }

    /// <summary>
    /// Reads the stored snapshot and lets <paramref name="plan"/> choose the writes, all under
    /// the gate. <see langword="false"/> if it chose to write nothing, and when no settings
    /// store is available (the app before the host is up), so there is nothing to write to.
    /// </summary>
    private async Task<bool> RunAsync(Func<OnboardingSetupSnapshot, IReadOnlyDictionary<string, string>?> plan)
    {
        if (scopes == null)
            return false;

        await _gate.WaitAsync();
        try
        {
            using var scope = scopes.CreateScope();
            var settings = scope.ServiceProvider.GetService<ISettingsService>();
            if (settings == null)
                return false;

            var stored = await ReadStoredAsync(settings);
            var writes = plan(OnboardingSetupSettings.FromValues(stored));
            if (writes == null)
                return false;

            // If this write throws, nothing is published and the gate is still released in the
            // finally block.
            await settings.SetManyAsync(writes);

            // The snapshot is built from what was read plus what was just written, not from a
            // second read, so the published state is exactly this write under the same gate.
            var merged = new Dictionary<string, string>(stored, StringComparer.Ordinal);
            foreach (var (key, value) in writes)
                merged[key] = value;
            Publish(OnboardingSetupSettings.FromValues(merged));
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static Task<IReadOnlyDictionary<string, string>> ReadStoredAsync(ISettingsService settings) =>
        settings.GetManyAsync(OnboardingSetupSettings.SnapshotKeys);

    private void Publish(OnboardingSetupSnapshot snapshot)
    {
        Current = snapshot;
        // Handlers run inside the gate on the writing thread; a handler that awaits another write
        // on this store would wait on the gate it is already inside.
        Changed?.Invoke(snapshot);
    }

    // What it can be asked to read back is an attempt's own record. A serialized attempt
    // that no longer parses is invisible to both halves of the migration rule: for a
    // rollback attempt against a saved setup the writer would treat it as absent and
    // migrate, and the next reader would then read the saved setup it had just written.
    private static bool ReadsBack(OnboardingAttempt attempt)
    {
        var read = OnboardingAttempt.Parse(attempt.Serialize());
        // Only the id and the replaced attempt's id are compared, since those are what the swap
        // and rollback rules match on.
        return read != null && read.Id == attempt.Id
            && read.Replaced?.Id == attempt.Replaced?.Id;
    }

    // An attempt swap can carry a fresher sign-in than the attempt it swaps in on: the
    // swap is built from a copy a caller read off this store, and a sign-in recorded on
    // that same copy before the swap landed would otherwise be dropped by it. Taking over
    // the attempt's own sign-in is only safe when that sign-in was confirmed for the same
    // attempt id.
    private static OnboardingAttempt KeepConfirmation(OnboardingAttempt? stored, OnboardingAttempt next)
    {
        // Only the stored sign-in time is carried over, and only when the ids match; a sign-in
        // from a different attempt is never moved onto this one.
        if (stored?.ConfirmedAtUtc is { } confirmedAtUtc && stored.Id == next.Id)
            return next with { ConfirmedAtUtc = confirmedAtUtc };

        return next;
    }

    private static Dictionary<string, string> With(IReadOnlyDictionary<string, string>? alsoWrite, string attempt)
    {
        var combined = alsoWrite == null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(alsoWrite, StringComparer.Ordinal);
        // The attempt entry is set last, so it overrides any same key in alsoWrite, though
        // RejectAttemptKey already refuses that key.
        combined["onboarding.setup.attempt"] = attempt;
        return combined;
    }

    private static void RejectAttemptKey(IReadOnlyDictionary<string, string>? values, string paramName)
    {
        if (values != null && values.ContainsKey("onboarding.setup.attempt"))
            throw new ArgumentException(
                "The attempt changes only through ReplaceAttemptAsync, UpdateAttemptAsync and ClearAttemptAsync.",
                paramName);
    }
}
