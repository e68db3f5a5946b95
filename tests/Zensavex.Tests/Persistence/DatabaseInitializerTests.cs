/*
 * Runs the database initializer against PersistenceStore temp folders. A fresh folder is migrated,
 * gets every table the EF model maps, and is armed for onboarding once. A file of garbage bytes
 * fails as Corrupt. A migration lock row is removed only once it is old enough. Each check takes a
 * new ZensavexDbContext from its own scope, so it reads what reached the file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Persistence;

namespace Zensavex.Tests.Persistence;

public class DatabaseInitializerTests
{
    [Fact]
    public async Task Fresh_data_folder_gets_every_table_and_arms_onboarding_once()
    {
        await using var store = PersistenceStore.Uninitialized();
        await store.Services.InitializeDatabaseAsync();

        await using (var scope = store.Scope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
            var tables = await db.Database
                .SqlQueryRaw<string>("SELECT name AS \"Value\" FROM sqlite_master WHERE type = 'table'")
                .ToListAsync();
            // Only the model side is compared, so tables outside the model, such as the migrations
            // history, may exist as well.
            var expected = db.Model.GetEntityTypes().Select(t => t.GetTableName()!).Distinct();
            Assert.Empty(expected.Except(tables));
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());

            // A fresh database records onboarding eligibility as a settings row.
            var eligible = await db.Settings.SingleAsync(s => s.Key == "onboarding.setup.eligible");
            Assert.Equal("true", eligible.ValueJson);
        }

        // The sidecar was consumed, so the database stays armed only through its setting.
        Assert.False(File.Exists(store.DatabasePath + "-onboarding-eligible"));

        // A second start is the warm path and leaves the data alone.
        await using (var scope = store.Scope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
            (await db.Settings.SingleAsync()).ValueJson = "false";
            await db.SaveChangesAsync();
        }
        await store.Services.InitializeDatabaseAsync();
        await using (var scope = store.Scope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
            Assert.Equal("false", (await db.Settings.SingleAsync()).ValueJson);
        }
    }

    [Fact]
    public async Task A_corrupt_database_file_fails_as_Corrupt_naming_the_file()
    {
        await using var store = PersistenceStore.Uninitialized();
        // 8192 copies of one non-zero byte, so the file has no SQLite header and opening it fails
        // inside SQLite.
        await File.WriteAllBytesAsync(store.DatabasePath, Enumerable.Repeat((byte)0x5A, 8192).ToArray());

        var failure = await Assert.ThrowsAsync<DatabaseInitializationException>(
            () => store.Services.InitializeDatabaseAsync());

        Assert.Equal(DatabaseFailureReason.Corrupt, failure.Reason);
        Assert.Equal(store.DatabasePath, failure.DatabasePath);
        // The SQLite error is kept as the inner exception for diagnosis.
        Assert.IsType<SqliteException>(failure.InnerException);
    }

    [Fact]
    public async Task A_stale_migration_lock_is_cleared_and_a_live_one_kept()
    {
        await using var store = await PersistenceStore.InitializedAsync();
        await using var scope = store.Scope();
        var db = scope.ServiceProvider.GetRequiredService<ZensavexDbContext>();
        // Opening the connection explicitly keeps the same connection for the raw statements and
        // the lock checks that follow.
        await db.Database.OpenConnectionAsync();
        await db.Database.ExecuteSqlRawAsync(
            "CREATE TABLE IF NOT EXISTS \"__EFMigrationsLock\" (\"Id\" INTEGER PRIMARY KEY, \"Timestamp\" TEXT NOT NULL)");
        // A fixed now makes the lock ages exact.
        var now = new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);

        // A lock stamped 90 seconds before now is kept at that now. Seen 60 seconds later, when it
        // is 150 seconds old, it is removed, so the stale limit lies above 90 and at most 150
        // seconds.
        await db.Database.ExecuteSqlAsync(
            $"INSERT INTO \"__EFMigrationsLock\" (\"Id\", \"Timestamp\") VALUES (1, {now.AddSeconds(-90).ToString("O")})");
        await DatabaseInitializer.ClearStaleMigrationLockAsync(db, now, CancellationToken.None);
        Assert.Equal(1, await CountLocksAsync(db));

        await DatabaseInitializer.ClearStaleMigrationLockAsync(db, now.AddSeconds(60), CancellationToken.None);
        Assert.Equal(0, await CountLocksAsync(db));
    }

    private static async Task<int> CountLocksAsync(ZensavexDbContext db)
        => await db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS \"Value\" FROM \"__EFMigrationsLock\"").SingleAsync();
}
