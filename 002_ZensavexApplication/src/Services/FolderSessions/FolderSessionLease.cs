using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.Diagnostics;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>The single writer lease for folder session logs.</summary>
/// <remarks>
/// Exclusion rides an exclusive open of <see cref="FolderSessionPaths.LeaseLock"/>, which the OS releases
/// when the process exits. Volumes where that open does not exclude, or where file locking is disabled,
/// fall back to the record alone: the owner file with a PID, process start time and name, checked
/// against <c>SessionLedger</c>'s start-time tolerance.
/// </remarks>
internal sealed class FolderSessionLease : IDisposable
{
    private const string DisableFileLockingSwitch = "System.IO.DisableFileLocking";
    private const string DisableFileLockingVariable = "DOTNET_SYSTEM_IO_DISABLEFILELOCKING";
    private const long MaxOwnerFileBytes = 65536;

    /// <summary>
    /// Claims of leases held in this process, so a record written by this process is read as live only
    /// while its lease is held.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, byte> LiveFallbackClaims = new();

    /// <summary>The process-wide verdict on whether the exclusive open of the lock file excludes other handles.</summary>
    private static int s_osLockState; // 0 unknown, 1 enforced, 2 not enforced

    private readonly FolderSessionPaths _paths;
    private readonly FileStream? _lockStream;
    private readonly Guid _claim;
    private int _disposed;

    private FolderSessionLease(FolderSessionPaths paths, FileStream? lockStream, FolderSessionLeaseOwner owner)
    {
        _paths = paths;
        _lockStream = lockStream;
        _claim = owner.Claim;
        Owner = owner;
    }

    public FolderSessionLeaseOwner Owner { get; }
    public FolderSessionLeasePurpose Purpose => Owner.Purpose;

    /// <summary>True when the record-only mechanism holds.</summary>
    public bool IsFallback => _lockStream is null;

    /// <summary>
    /// Whether the record-only mechanism is used, decided without creating a lock file.
    /// </summary>
    public static bool UsesFallback(FolderSessionLeaseSettings settings) =>
        settings.FallbackOnly
        || FileLockingDisabled()
        || Volatile.Read(ref s_osLockState) == 2;

    /// <summary>
    /// Attempts the lease.
    /// </summary>
    /// <param name="enteredFallback">
    /// True when an OS lock attempt found the lock not enforced, so this call's result came from the record.
    /// </param>
    public static FolderSessionLease? TryAcquire(
        FolderSessionPaths paths,
        FolderSessionLeasePurpose purpose,
        FolderSessionLeaseSettings settings,
        out FolderSessionLeaseOwner? holder,
        out bool enteredFallback)
    {
        // Set only when the OS path was tried and found not to exclude. It stays false when
        // fallback was decided up front.
        enteredFallback = false;
        if (!UsesFallback(settings))
        {
            var lease = TryAcquireOsLock(paths, purpose, settings, out holder, out var lockEnforced);
            // When the lock is enforced a null lease means busy, and the record path must not be
            // tried, or a second writer could slip in.
            if (lockEnforced) return lease;
            enteredFallback = true;
        }
        return TryAcquireByRecord(paths, purpose, settings, out holder);
    }

    /// <summary>
    /// Whether a lease acquisition would succeed right now, without taking one.
    /// </summary>
    public static bool IsFree(FolderSessionPaths paths, FolderSessionLeaseSettings settings, out FolderSessionLeaseOwner? holder)
    {
        // holder stays null whenever the lease is free, and is only set when something is seen
        // holding it.
        holder = null;
        if (UsesFallback(settings))
        {
            // Mirrors TryAcquireByRecord: a record is a lease only while its owner is alive. A dead one's
            // file lingers, and reporting those bytes as busy tells the caller a scan is running when
            // nothing is running. The holder is returned only for the caller's diagnostics.
            var owner = ReadOwner(paths);
            if (owner is not null && IsAlive(owner, settings))
            {
                holder = owner;
                return false;
            }
            return true;
        }
        try
        {
            // A probe only: the handle is closed at once, so this answer can be stale by the time
            // the caller acts on it.
            using var stream = new FileStream(paths.LeaseLock, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.ReadWrite,
                Share = FileShare.None,
            });
            return true;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // No lock file or directory yet means no process has ever held the lease here.
            return true;
        }
        catch (IOException)
        {
            // Another handle holds the lock file. The record may still be missing or half written,
            // so holder can be null even though the lease is busy.
            holder = ReadOwner(paths);
            return false;
        }
    }

    /// <summary>The recorded holder.</summary>
    public static FolderSessionLeaseOwner? ReadOwner(FolderSessionPaths paths)
    {
        try
        {
            using var stream = FolderSessionFiles.OpenShared(paths.LeaseOwner);

            // Cap before parse: a foreign file in the shared data directory would otherwise be read whole.
            if (stream.Length > MaxOwnerFileBytes) return null;
            return JsonSerializer.Deserialize<FolderSessionLeaseOwner>(stream, FolderSessionJson.Lines);
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Exchange makes Dispose idempotent and safe against a concurrent second call.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        if (_lockStream is not null)
        {
            // Delete the record before releasing, so the next holder never finds a stale one.
            DiagnosticsJson.TryDelete(_paths.LeaseOwner);

            // No unlink: the lock is released by the dispose and the lock file is kept.
            _lockStream.Dispose();
            return;
        }

        // This lease's claim, not its PID: another lease may reuse the pid.
        var current = ReadOwner(_paths);
        if (current is not null && current.Claim == _claim) DiagnosticsJson.TryDelete(_paths.LeaseOwner);
        // Removed after the delete, so until then a reader in this process still treats the record
        // as live.
        LiveFallbackClaims.TryRemove(_claim, out _);
    }

    /// <param name="lockEnforced">
    /// Whether the OS lock can be trusted on this volume. False means the exclusive open does not exclude
    /// here and the record was not consulted.
    /// </param>
    private static FolderSessionLease? TryAcquireOsLock(
        FolderSessionPaths paths,
        FolderSessionLeasePurpose purpose,
        FolderSessionLeaseSettings settings,
        out FolderSessionLeaseOwner? holder,
        out bool lockEnforced)
    {
        holder = null;
        // Assumed enforced until the probe says otherwise. An open failure leaves it true, so busy
        // is reported without falling back.
        lockEnforced = true;

        var options = new FileStreamOptions
        {
            Mode = FileMode.OpenOrCreate,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None,
        };
        if (!OperatingSystem.IsWindows())
        {
            // Owner-only permissions on create. Others could otherwise open the lock file and
            // interfere.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        FileStream lockStream;
        try
        {
            lockStream = new FileStream(paths.LeaseLock, options);
        }
        catch (IOException ex) when (ex is not FileNotFoundException
                                       and not DirectoryNotFoundException
                                       and not PathTooLongException)
        {
            // The lock file is held elsewhere: report the recorded holder.
            holder = ReadOwner(paths);
            return null;
        }

        try
        {
            if (!OsLockIsEnforced(paths))
            {
                // The exclusive open does not exclude on this volume, so the lock is not the arbiter here.
                // The caller decides what follows.
                lockStream.Dispose();
                lockEnforced = false;
                return null;
            }

            var owner = NewOwner(purpose, settings);
            // The record is written only after the lock is held and known to exclude, so its bytes
            // always belong to the lock holder. The parent is fsynced so the new entry survives a
            // crash.
            FolderSessionFiles.WriteDurably(paths.LeaseOwner, JsonSerializer.SerializeToUtf8Bytes(owner, FolderSessionJson.Lines), overwrite: true, settings.FileSystem);

            return new FolderSessionLease(paths, lockStream, owner);
        }
        catch
        {
            // On a failed record write the handle is closed, so a failed acquire never keeps the
            // lock.
            lockStream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Whether an exclusive open of the lock file excludes other handles on this volume.
    /// Answered by opening the held lock file a second time. The answer is cached for the process and
    /// published with CompareExchange so a losing writer cannot overturn the value another thread won.
    /// </summary>
    private static bool OsLockIsEnforced(FolderSessionPaths paths)
    {
        var cached = Volatile.Read(ref s_osLockState);
        if (cached is not 0) return cached is 1;

        try
        {
            // The first handle is still open with FileShare.None. If this second open succeeds,
            // the volume is not enforcing the share mode.
            using var second = new FileStream(paths.LeaseLock, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.ReadWrite,
                Share = FileShare.None,
            });
            Interlocked.CompareExchange(ref s_osLockState, 2, 0);
        }
        catch (IOException)
        {
            Interlocked.CompareExchange(ref s_osLockState, 1, 0);
        }

        // This is read again instead of trusting this call's own verdict, so every thread returns
        // the value that won.
        return Volatile.Read(ref s_osLockState) == 1;
    }

    private static FolderSessionLease? TryAcquireByRecord(
        FolderSessionPaths paths,
        FolderSessionLeasePurpose purpose,
        FolderSessionLeaseSettings settings,
        out FolderSessionLeaseOwner? holder)
    {
        holder = null;

        // Two tries: the first may clear a dead owner's record and the second claims it. A live
        // racer after that is reported as the holder.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var owner = NewOwner(purpose, settings);
            // The claim is registered before the write, so a reader in this process never sees
            // this record as dead while it is being written.
            LiveFallbackClaims[owner.Claim] = 0;
            try
            {
                FolderSessionFiles.WriteDurably(paths.LeaseOwner, JsonSerializer.SerializeToUtf8Bytes(owner, FolderSessionJson.Lines), overwrite: false, settings.FileSystem);
            }
            catch (IOException) when (File.Exists(paths.LeaseOwner))
            {
                LiveFallbackClaims.TryRemove(owner.Claim, out _);
                var current = ReadOwner(paths);
                if (current is not null && IsAlive(current, settings))
                {
                    holder = current;
                    return null;
                }
                // The recorded owner is dead or unreadable, so its stale file is removed before
                // retrying.
                DiagnosticsJson.TryDelete(paths.LeaseOwner);
                continue;
            }
            catch
            {
                // Unowned-record cleanup: the claim must not outlive a lease that never wrote one.
                LiveFallbackClaims.TryRemove(owner.Claim, out _);
                throw;
            }

            return new FolderSessionLease(paths, null, owner);
        }

        // Both attempts lost to a record that reappeared, so the last reader's view is reported as
        // the holder.
        holder = ReadOwner(paths);
        return null;
    }

    /// <summary>
    /// Whether the recorded owner still holds, for the record-only mechanism: PID, start time within
    /// SessionLedger's tolerance, and process name.
    /// </summary>
    private static bool IsAlive(FolderSessionLeaseOwner owner, FolderSessionLeaseSettings settings)
    {
        // Own process: liveness is the in-process claim set, nothing else.
        if (owner.Pid == settings.OwnPid) return LiveFallbackClaims.ContainsKey(owner.Claim);

        ProcessIdentity? process;
        try
        {
            process = settings.Probe(owner.Pid);
        }
        catch
        {
            // A probe that throws proves nothing, so the owner is presumed alive rather than
            // displaced.
            return true;
        }
        if (process is null) return false; // the pid is gone

        var started = process.StartUtc;
        if (started is null || owner.ProcessStart is null)
        {
            return true; // no evidence to contradict
        }

        // Duration makes the tolerance symmetric, so clock skew in either direction counts the
        // same.
        var drift = (started.Value - owner.ProcessStart.Value).Duration();
        if (drift > SessionLedger.StartTimeTolerance)
        {
            return false; // the pid was reused
        }

        if (process.Name is not null && owner.ProcessName is not null)
        {
            // Same PID and start time under a different name is taken as a reused PID.
            return string.Equals(process.Name, owner.ProcessName, StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    private static FolderSessionLeaseOwner NewOwner(FolderSessionLeasePurpose purpose, FolderSessionLeaseSettings settings)
    {
        ProcessIdentity? identity;
        try
        {
            identity = settings.Probe(settings.OwnPid);
        }
        catch
        {
            // A failed self-probe still yields a record. Readers then skip the start-time and name
            // checks for it.
            identity = null;
        }

        return new FolderSessionLeaseOwner(
            settings.OwnPid,
            identity?.StartUtc,
            identity?.Name,
            purpose,
            DateTime.UtcNow,
            Guid.NewGuid());
    }

    /// <summary>The runtime's file-locking switch, read from the AppContext switch or the environment variable.</summary>
    private static bool FileLockingDisabled()
    {
        // Not consulted on Windows.
        if (OperatingSystem.IsWindows()) return false;

        // An accepted environment value is "1" or "true" in any case. The switch takes precedence
        // only by being checked first.
        return AppContext.TryGetSwitch(DisableFileLockingSwitch, out var disabled) && disabled
            || Environment.GetEnvironmentVariable(DisableFileLockingVariable) is { } value
               && (value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase));
    }
}
