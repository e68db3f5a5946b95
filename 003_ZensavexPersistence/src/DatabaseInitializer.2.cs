using System.Data.Common;
using System.Globalization;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Enums;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Persistence;

/// <summary>
/// Brings the application's SQLite database up to its current schema at
/// startup, with any pending migrations applied automatically.
///
/// <para>
/// <c>MigrateAsync</c> is only called when migrations the application was built
/// with are still pending against the database. Otherwise the database is left
/// untouched apart from the WAL pragma and the sanitizer run.
/// </para>
///
/// <para>
/// The pending-check reads EF's own <c>__EFMigrationsHistory</c> table. That is
/// what makes a restart a cheap no-op. <c>journal_mode = WAL</c> is applied first.
/// See <see cref="SqlitePragmaInterceptor"/> for the per-connection pragmas.
/// </para>
/// </summary>
public static class DatabaseInitializer
{
    /// <summary>
    /// The name of the EF Core migration lock table. EF takes <c>Id = 1</c> here
    /// before applying pending migrations and deletes it only on a clean exit, so
    /// it exists only transiently. The literal matches
    /// <c>HistoryRepositoryBase.MigrationsLockTableName</c>. A mismatch here would
    /// make the stale scan silently find nothing.
    /// </summary>
    internal const string LockTable = "__EFMigrationsLock";

    /// <summary>
    /// Applies any pending EF Core migrations to the database reachable from
    /// <paramref name="services"/>, then runs the one-shot <see cref="RemoteCacheSanitizer"/>.
    ///
    /// <para>
    /// Cheap and idempotent on a database that is already at the model's schema:
    /// nothing is migrated then.
    /// </para>
    /// </summary>
    public static async Task RunAsync(
        IServiceProvider services,
        CancellationToken cancellationToken = default)
    {
        // The scope owns the context and its connection; disposing it at method exit releases
        // both, after the finally below has closed the connection.
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();

        // Captured up front, outside the try, so a failure can name the file.
        var databasePath = db.Database.GetDbConnection().DataSource ?? "(unknown)";

        try
        {
            // Opened once, so the pragma, the lock lookups and the migration all
            // share the context's connection.
            await db.Database.OpenConnectionAsync(cancellationToken);
            try
            {
                await TrySetWalAsync(db, cancellationToken);

                // Nothing pending (the common restart): return before the migration block.
                var pending = await db.Database.GetPendingMigrationsAsync(cancellationToken);
                if (!pending.Any())
                {
                    // The sanitizer runs here with only the caller's token, unbounded by
                    // MigrationTimeout, because no migration is pending.
                    await RemoteCacheSanitizer.RunAsync(db, cancellationToken);
                    return;
                }

                // Before applying: a process killed mid-migration leaves its lock row
                // behind, and EF's migrate would then wait on it. A lock row older than
                // StaleMigrationLockAge is debris, not state.
                await ClearStaleMigrationLockAsync(db, DateTimeOffset.UtcNow, cancellationToken);

                // Bounded, so a stuck migration fails as a DatabaseInitializationException
                // rather than a hang at startup. MigrateAsync throws OperationCanceledException
                // on cancellation, which covers an expired timeout here, so the caller's own
                // token is checked to tell a shutdown apart from a timeout.
                using var migrationTimeout =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source fires on either the caller's token or the 60-second deadline;
                // the catch below tells them apart by checking only the caller's token.
                migrationTimeout.CancelAfter(MigrationTimeout);
                try
                {
                    // Both the migration and the sanitizer after it share one 60-second budget, so
                    // a slow migration leaves less time for the sanitizer.
                    await db.Database.MigrateAsync(migrationTimeout.Token);

                    // A migration can itself restore a stale remote-cache ref, so the
                    // bounded one-shot runs last.
                    await RemoteCacheSanitizer.RunAsync(db, migrationTimeout.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Raised inside the outer try, so the outer catch wraps it as a
                    // DatabaseInitializationException that Classify maps to Timeout.
                    throw new TimeoutException(
                        $"Applying database migrations took longer than " +
                        $"{MigrationTimeout.TotalSeconds:0}s. Another process is most likely " +
                        $"holding the EF migration lock.");
                }
            }
            finally
            {
                // Runs on success, early return and fault alike, so a failed startup never leaves
                // the context's connection open.
                await db.Database.CloseConnectionAsync();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Shutdown, Ctrl+C, a test cancelling: not a database fault, so it is
            // rethrown as is rather than wrapped.
            throw;
        }
        catch (Exception ex) when (ex is not DatabaseInitializationException)
        {
            // The single boundary at which startup faults become typed: a SqliteException,
            // a wrapping DbUpdateException, or a bare IOException all arrive here. An
            // already-typed fault propagates unchanged.
            throw new DatabaseInitializationException(databasePath, Classify(ex), ex);
        }
    }

    /// <summary>
    /// Sets <c>journal_mode = WAL</c> via the live context connection. Best-effort:
    /// a <see cref="SqliteException"/> is swallowed.
    /// </summary>
    private static async Task TrySetWalAsync(ZensavexDbContext db, CancellationToken cancellationToken)
    {
        // The cast assumes the context was configured with UseSqlite; any other provider would
        // throw InvalidCastException here.
        var connection = (SqliteConnection)db.Database.GetDbConnection();
        await using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA journal_mode=WAL;";
        try
        {
            // A failure here leaves the journal mode as it was; startup still goes on to the
            // pending-migration check.
            await pragma.ExecuteNonQueryAsync(cancellationToken);
        }
        catch (SqliteException)
        {
            // best-effort
        }
    }

    /// <summary>
    /// Removes the EF migration lock row when it was left behind by a dead process,
    /// so the next migrate can run. The row is kept when it has no readable timestamp
    /// or when it is younger than <see cref="StaleMigrationLockAge"/>.
    /// <b>Callers must have opened the context's connection</b>
    /// (<c>db.Database.OpenConnectionAsync</c>) first. These commands run on
    /// <c>db.Database.GetDbConnection()</c>.
    /// </summary>
    internal static async Task ClearStaleMigrationLockAsync(
        ZensavexDbContext db, DateTimeOffset utcNow, CancellationToken cancellationToken)
    {
        const string existsSql =
            "SELECT COUNT(*) FROM \"sqlite_master\" WHERE \"type\" = 'table' AND \"name\" = $name;";
        const string timestampSql =
            "SELECT \"Timestamp\" FROM \"__EFMigrationsLock\" WHERE \"Id\" = 1;";

        var connection = (SqliteConnection)db.Database.GetDbConnection();

        // The existence check comes first because selecting from a table that does not exist
        // raises an error; with no lock table there is no lock.
        await using (var exists = connection.CreateCommand())
        {
            exists.CommandText = existsSql;
            exists.Parameters.AddWithValue("$name", LockTable);

            var first = await exists.ExecuteScalarAsync(cancellationToken);
            // COUNT(*) comes back as a long; a null result is read as zero, meaning the table is
            // absent.
            var present = Convert.ToInt64(first ?? 0L, CultureInfo.InvariantCulture) != 0L;
            if (!present)
            {
                return;
            }
        }

        string? heldAt;
        await using (var readTimestamp = connection.CreateCommand())
        {
            readTimestamp.CommandText = timestampSql;
            var outcome = await readTimestamp.ExecuteScalarAsync(cancellationToken);
            // A missing row, a NULL Timestamp or a non-text value all become null here and leave
            // the lock in place.
            heldAt = outcome as string;
        }

        if (heldAt is null)
        {
            // No lock row with a timestamp: nothing to clear.
            return;
        }

        // A timestamp that does not parse falls through to the delete, as does one aged at least
        // StaleMigrationLockAge. With the two-minute threshold, a lock taken at 12:00:00 and seen
        // at 12:01:59 is kept; one seen at 12:02:00 is deleted.
        if (DateTimeOffset.TryParse(
                    heldAt,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var lockedAt)
                && utcNow - lockedAt < StaleMigrationLockAge)
        {
            // Younger than the threshold — a live neighbour's migration — leave it.
            return;
        }

        await using var delete = connection.CreateCommand();
        // Only row Id = 1 is removed, the one row EF takes as the lock; the table itself stays.
        delete.CommandText = "DELETE FROM \"__EFMigrationsLock\" WHERE \"Id\" = 1;";
        await delete.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Age past which a migration lock row is treated as left behind by a dead process.
    /// </summary>
    internal static readonly TimeSpan StaleMigrationLockAge = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Upper bound on applying pending migrations at startup.
    /// </summary>
    internal static readonly TimeSpan MigrationTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The single boundary at which a raw startup fault is admitted into
    /// <see cref="DatabaseFailureReason"/>'s closed taxonomy: a <see cref="DbException"/>
    /// from EF Core or sqlite ADO.NET, a <see cref="IOException"/> or
    /// <see cref="UnauthorizedAccessException"/>, or a <see cref="TimeoutException"/>
    /// raised here when migrating takes too long. EF reports its failures in several
    /// shapes — a <b>bare</b> <see cref="IOException"/>, or a <see cref="DbUpdateException"/>
    /// wrapping the underlying <see cref="SqliteException"/> — so when the exception
    /// itself is none of these, its inner exception is classified instead.
    /// </summary>
    internal static DatabaseFailureReason Classify(Exception ex)
    {
        // Checked before the switch because this TimeoutException comes from this class, not from
        // a database error.
        if (ex is TimeoutException)
        {
            return DatabaseFailureReason.Timeout;
        }

        switch (ex)
        {
            // Codes with no bucket of their own map to Unknown; the inner
            // exception is not consulted for a SqliteException.
            case SqliteException sqlite:
                // Only the primary result code is switched on, so an extended code that differs
                // from its primary value would land in Unknown.
                switch (sqlite.SqliteErrorCode)
                {
                    case 5: // SQLITE_BUSY
                    case 6: // SQLITE_LOCKED
                        return DatabaseFailureReason.Busy;
                    case 8: // SQLITE_READONLY
                    case 14: // SQLITE_CANTOPEN
                        return DatabaseFailureReason.AccessDenied;
                    case 11: // SQLITE_CORRUPT
                    case 26: // SQLITE_NOTADB
                        return DatabaseFailureReason.Corrupt;
                    default:
                        return DatabaseFailureReason.Unknown;
                }

            case IOException:
            case UnauthorizedAccessException:
                return DatabaseFailureReason.AccessDenied;
        }

        // Recursion walks the InnerException chain until a recognised type matches; a chain with
        // none ends in Unknown.
        return ex?.InnerException is { } inner
            ? Classify(inner)
            : DatabaseFailureReason.Unknown;
    }
}
