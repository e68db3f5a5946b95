using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App;
using Zensavex.Persistence;

namespace Zensavex.Tests.App;

public class StartupFailureTests
{
    [Fact]
    public async Task A_corrupt_database_becomes_a_startup_failure_that_names_it_and_the_way_out()
    {
        var dataRoot = Path.Combine(Path.GetTempPath(), "zensavex-startup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataRoot);
        var dbPath = Path.Combine(dataRoot, "state.db");
        await File.WriteAllBytesAsync(dbPath, Enumerable.Repeat((byte)0x5A, 8192).ToArray());
        try
        {
            // The database step of the startup path: register, initialize, and turn what it throws
            // into the failure the startup error window shows.
            await using var services = new ServiceCollection().AddZensavexPersistence(dbPath).BuildServiceProvider();
            var thrown = await Record.ExceptionAsync(() => services.InitializeDatabaseAsync());
            var failure = StartupFailure.From(thrown!, dataRoot, dbPath);

            Assert.Equal("Zensavex's database file is damaged and cannot be opened.", failure.Summary);
            Assert.Contains("move state.db", failure.Hint);
            Assert.Equal(dbPath, failure.DatabasePath);
            Assert.Equal(Path.Combine(dataRoot, "logs"), failure.LogsDirectory);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(dataRoot, recursive: true);
        }
    }
}
