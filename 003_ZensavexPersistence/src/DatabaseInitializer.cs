using System.Globalization;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Persistence;

/// <summary>
/// Applies EF Core migrations during application startup and then sanitizes remote-checkout
/// sidecar maps. UI drivers must await this and route failures instead of booting a shell
/// against a database that has not reached the required schema version.
/// </summary>
public static class DatabaseInitializer
{
	/// <summary>How old a migration lock can be before it is treated as left behind by a crash.</summary>
	internal static readonly TimeSpan StaleMigrationLockAge = TimeSpan.FromMinutes(2);

	/// <summary>
	/// How long we'll wait for <c>MigrateAsync</c> before giving up. Far longer than a tiny
	/// settings file takes to migrate, but short enough that an unattended launch doesn't sit
	/// on a spinner while EF polls a lock held by another instance.
	/// </summary>
	internal static readonly TimeSpan MigrationTimeout = TimeSpan.FromSeconds(60);

	internal const string LockTable = "__EFMigrationsLock";

	/// <summary>
	/// The settings key that marks the database as eligible for the first-run wizard. Written
	/// or re-armed by the upsert in <see cref="ConsumeEligibilityAsync"/>.
	/// </summary>
	internal const string OnboardingEligibleKey = "onboarding.setup.eligible";

	/// <summary>
	/// Suffix of the eligibility sidecar written when migrations create the schema from scratch; this
	/// initializer consumes it into the onboarding setting. It holds no wizard data.
	/// </summary>
	private const string EligibilitySidecarSuffix = "-onboarding-eligible";

	/// <summary>
	/// Applies any pending migrations to the configured database. Safe to call at every startup
	/// — EF's migration history table records what's already been applied, and when the
	/// database is already up to date this is a quick SELECT against that history.
	/// </summary>
	public static async Task RunAsync(IServiceProvider services, CancellationToken cancellationToken = default)
	{
		// The scope owns the context, so the connection and context are disposed when RunAsync
		// returns or throws.
		using var scope = services.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
		// Captured before anything can fail so every wrapped exception can name the database;
		// "(unknown)" keeps the message readable when DataSource is null.
		var databasePath = db.Database.GetDbConnection().DataSource ?? "(unknown)";

		try
		{
			// Open the connection up front so pragmas can be applied before the migration
			// runner reads _EFMigrationsHistory — WAL mode in particular needs to land before
			// we issue any schema-writing work.
			await db.Database.OpenConnectionAsync(cancellationToken);
			try
			{
				await TrySetWalAsync(db, cancellationToken);

				// The folder-session wizard is armed once per eligible database. A fresh schema writes the
				// sidecar; an existing sidecar keeps the database eligible until it has been consumed.
				var sidecar = SidecarPathFor(databasePath);
				// No applied migrations means this launch is about to create the schema, which is
				// the only case that arms onboarding for a database without a sidecar.
				var freshSchema = (await db.Database.GetAppliedMigrationsAsync(cancellationToken)).Any() is false;
				// The sidecar is written before migrating so eligibility survives a migration that
				// fails or times out; the next launch sees a non-empty history but still finds the
				// file.
				if (freshSchema && sidecar is not null) TryWriteEligibilitySidecar(sidecar);
				// A database that is not fresh stays eligible only while its sidecar remains, so a
				// crash between arming and consuming still arms the wizard on the next boot.
				var eligible = freshSchema || (sidecar is not null && File.Exists(sidecar));

				// Hot path — if there's nothing pending, skip the migrator entirely.
				// MigrateAsync grabs the __EFMigrationsLock mutex before it checks for
				// pending work, so calling it on every launch would serialize every
				// Zensavex instance against a no-op and leave the DB blocked whenever
				// two instances boot at the same moment.
				var pending = await db.Database.GetPendingMigrationsAsync(cancellationToken);
				if (!pending.Any())
				{
					// The remote-cache repair has no schema version; run it on warm DBs too.
					await RemoteCacheSanitizer.RunAsync(db, cancellationToken);
					// Eligibility is consumed here too, covering a sidecar left by an earlier
					// launch whose migration finished but whose consume never ran.
					if (eligible) await ConsumeEligibilityAsync(db, sidecar, cancellationToken);
					return;
				}

				// A crashed/killed prior instance can leave the mutex marked as held and
				// block our MigrateAsync forever. Clear it before we try, while EF still
				// has the connection owned. Only removes rows older than StaleMigrationLockAge.
				await ClearStaleMigrationLockAsync(db, DateTimeOffset.UtcNow, cancellationToken);

				// Cap the migrator's wait so an unattended launch fails fast instead of
				// hanging a multi-instance smoke run on a spinner.
				using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
				// The linked source cancels on either the caller's token or the 60-second cap, and
				// the catch below uses the caller's token to tell the two apart.
				timeout.CancelAfter(MigrationTimeout);

				try
				{
					await db.Database.MigrateAsync(timeout.Token);
					// The sanitizer shares the migration time budget, so a slow repair also
					// surfaces as a timeout.
					await RemoteCacheSanitizer.RunAsync(db, timeout.Token);
				}
				catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
				{
					// Only cancellation from the cap reaches this; caller cancellation propagates
					// unchanged so shutdown is not reported as a database failure.
					throw new TimeoutException(
						$"Applying database migrations took longer than {MigrationTimeout.TotalSeconds:0}s. " +
						"Another process is most likely holding the EF migration lock.");
				}

				// The schema is complete now, so the onboarding setting can be seeded. The DB may already
				// contain rows, so the seeding is an upsert that preserves them.
				if (eligible) await ConsumeEligibilityAsync(db, sidecar, cancellationToken);
			}
			finally
			{
				// Closing explicitly releases the connection opened above even when migration or
				// seeding throws.
				await db.Database.CloseConnectionAsync();
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// Caller cancellation is rethrown as is rather than wrapped and classified.
			throw;
		}
		catch (Exception ex) when (ex is not DatabaseInitializationException)
		{
			// Exceptions that are already DatabaseInitializationException pass through, so
			// failures are never wrapped twice.
			throw new DatabaseInitializationException($"The database at '{databasePath}' could not be initialized: {ex.Message}", databasePath, Classify(ex), ex);
		}
	}

	/// <summary>The eligibility-sidecar path for a local database file, or null when the path is not a
	/// fully-qualified filesystem path (an in-memory or relative DataSource, which the migrator can't order against).</summary>
	internal static string? SidecarPathFor(string databasePath)
		=> Path.IsPathFullyQualified(databasePath) ? databasePath + EligibilitySidecarSuffix : null;

	/// <summary>
	/// Records that onboarding is armed by writing a one-byte, fsync'd sidecar adjacent to the database.
	/// Best-effort and idempotent (overwriting an existing one just re-arms).
	/// </summary>
    private static void TryWriteEligibilitySidecar(string path)
    {
        try
        {
			// FileMode.Create truncates any existing sidecar, so rewriting it only re-arms;
			// WriteThrough and the flush below push the byte to disk before migration starts.
			using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1,
 		 FileOptions.WriteThrough);
            stream.WriteByte((byte)1);
            stream.Flush(flushToDisk: true);
        }
        catch (Exception)
        {
            // Best-effort: a failed write only loses the sidecar, never the startup.
        }
    }

	/// <summary>
	/// Seeds the first-run folder-session onboarding gate, then removes its eligibility sidecar. Must run
	/// only after schema-completing migrations, before any request/response handling.
	/// </summary>
	private static async Task ConsumeEligibilityAsync(ZensavexDbContext db, string? sidecar, CancellationToken cancellationToken)
	{
		try
		{
			// Upsert, not a plain insert: the DB may already hold an onboarding row, and a fresh eligibility
			// arming must not fail on the unique-key conflict. Overwriting keeps the arming idempotent no matter
			// what boot path wrote the row first.
			var connection = (SqliteConnection)db.Database.GetDbConnection();
			// Raw SQL on the context's already-open connection, so it runs after migrations
			// without going through the EF model.
			await using var upsert = connection.CreateCommand();
			upsert.CommandText =
				"INSERT INTO \"settings\" (\"Key\", \"ValueJson\", \"UpdatedAt\") VALUES ($key, 'true', $now)\r\n" +
				"ON CONFLICT(\"Key\") DO UPDATE SET \"ValueJson\" = 'true', \"UpdatedAt\" = $now;";
			upsert.Parameters.AddWithValue("$key", OnboardingEligibleKey);
			upsert.Parameters.AddWithValue("$now", DateTime.UtcNow);
			await upsert.ExecuteNonQueryAsync(cancellationToken);
			// The sidecar is deleted only after the upsert succeeds; if the upsert throws, the
			// file stays and the next launch retries.
			if (sidecar is not null) File.Delete(sidecar);
		}
        catch (Exception) when (!cancellationToken.IsCancellationRequested) { }
    }

	/// <summary>
	/// Switches the database to WAL journaling. WAL mode is persistent in the DB file header,
	/// so a failure here (e.g. a read-only mount) is non-fatal — we fall back to default
	/// journaling and let the busy_timeout handle write contention the same way it always has.
	/// </summary>
	private static async Task TrySetWalAsync(ZensavexDbContext db, CancellationToken cancellationToken)
	{
		var connection = (SqliteConnection)db.Database.GetDbConnection();
		await using var pragma = connection.CreateCommand();
		pragma.CommandText = "PRAGMA journal_mode=WAL;";
		try
		{
			await pragma.ExecuteNonQueryAsync(cancellationToken);
		}
		catch (SqliteException)
		{
			// Non-fatal: WAL is a perf optimisation, not a correctness requirement.
		}
	}

    /// <summary>
    /// Drops the __EFMigrationsLock row when its Timestamp is unparseable or older than
    /// <see cref="StaleMigrationLockAge"/>, so a lock left behind by a killed instance
    /// can be taken again.
    /// </summary>
    internal static async Task ClearStaleMigrationLockAsync(ZensavexDbContext db, DateTimeOffset utcNow, CancellationToken cancellationToken)
    {
        var connection = (SqliteConnection)db.Database.GetDbConnection();

        await using (var exists = connection.CreateCommand())
        {
            exists.CommandText = "SELECT COUNT(*) FROM \"sqlite_master\" WHERE \"type\" = 'table' AND \"name\" = $name;";
            exists.Parameters.AddWithValue("$name", LockTable);
            // A database that never migrated has no lock table, and querying it would throw
            // instead of returning nothing.
            var found = Convert.ToInt64(await exists.ExecuteScalarAsync(cancellationToken) ?? 0L, CultureInfo.InvariantCulture);
            if (found == 0) return;
        }

        string? heldAt;
        await using (var read = connection.CreateCommand())
        {
            read.CommandText = "SELECT \"Timestamp\" FROM \"__EFMigrationsLock\" WHERE \"Id\" = 1;";
            var raw = await read.ExecuteScalarAsync(cancellationToken);
            heldAt = raw as string;
        }

        // No row, or a non-text Timestamp, counts as no lock held and is left untouched.
        if (heldAt is null) return;

        var parsedOk = DateTimeOffset.TryParse(heldAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed);
        // An unparseable timestamp is treated as infinitely old, so a malformed lock row is always
        // cleared instead of blocking forever.
        var age = parsedOk ? utcNow - parsed : TimeSpan.MaxValue;
        // Example: a lock stamped 90 seconds before utcNow is kept; one stamped 3 minutes before
        // is deleted.
        if (parsedOk && age < StaleMigrationLockAge) return;

        await using (var delete = connection.CreateCommand())
        {
            // Only the singleton row with Id 1 is removed, so the table itself stays for EF's
            // migrator to use.
            delete.CommandText = "DELETE FROM \"__EFMigrationsLock\" WHERE \"Id\" = 1;";
            await delete.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    internal static DatabaseFailureReason Classify(Exception ex)
    {
        // TimeoutException comes from the migration cap in RunAsync, not from SQLite.
        if (ex is TimeoutException) return DatabaseFailureReason.TimedOut;

        if (ex is SqliteException sqlite)
        {
            return sqlite.SqliteErrorCode switch
            {
                5 or 6 => DatabaseFailureReason.Locked,        // SQLITE_BUSY / SQLITE_LOCKED
                8 or 14 => DatabaseFailureReason.Unreadable,   // SQLITE_READONLY / SQLITE_CANTOPEN
                11 or 26 => DatabaseFailureReason.Corrupt,  // SQLITE_CORRUPT / SQLITE_NOTADB
                _ => DatabaseFailureReason.Unknown,
            };
        }

        // IOException also covers sidecar and file-system failures, which are reported as
        // permission problems.
        if (ex is IOException) return DatabaseFailureReason.Unreadable;
        if (ex is UnauthorizedAccessException) return DatabaseFailureReason.Unreadable;

        // Unmatched wrappers are unwrapped one level at a time until a known cause or the end of
        // the chain.
        if (ex?.InnerException is { } inner) return Classify(inner);

        return DatabaseFailureReason.Unknown;
    }
}
