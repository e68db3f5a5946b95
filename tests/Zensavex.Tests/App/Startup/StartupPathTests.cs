/*
 * Builds and starts the app's host the way Program does, with each test on its own temp folder
 * that holds the database and telemetry. One test starts on a fresh folder and round-trips a
 * setting through the newly created database. The other writes a file of repeated bytes where the
 * database goes, expects StartHost to throw before the host reports started, and maps the
 * exception to the startup failure text. Cleanup clears the SQLite pools before deleting the
 * folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zensavex.App;
using Zensavex.App.Services;
using Zensavex.Application.Services;

namespace Zensavex.Tests.App.Startup;

/// <summary>
/// The startup path as <c>Program.Main</c> joins it (<c>Program.BuildHost</c>, then <c>Program.StartHost</c>),
/// on a temp data folder of its own. (<c>global::</c>: a stub server's top-level <c>Program</c> shadows the GUI's.)
/// </summary>
public class StartupPathTests
{
    [Fact]
    public async Task The_host_starts_on_a_fresh_data_folder_with_its_database_created_and_usable()
    {
        var root = NewRoot();
        var dbPath = Path.Combine(root, "state.db");
        try
        {
            using var host = global::Zensavex.App.Program.BuildHost([], dbPath, Path.Combine(root, "telemetry"), new AppPaths(root), new EventLogService(), sessionLedger: null);
            global::Zensavex.App.Program.StartHost(host, dbPath);
            try
            {
                // ApplicationStarted's token is cancelled once the host has started, so a true
                // value here means StartHost completed.
                Assert.True(host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStarted.IsCancellationRequested);
                Assert.True(File.Exists(dbPath));
                using var scope = host.Services.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                // Writing and then reading a settings key shows the created database is usable.
                await settings.SetAsync("startup.test", "ready");
                Assert.Equal("ready", await settings.GetAsync("startup.test"));
            }
            finally
            {
                // The host is given five seconds to stop, even if an assertion above failed.
                await host.StopAsync(TimeSpan.FromSeconds(5));
            }
        }
        finally
        {
            Cleanup(root);
        }
    }

    [Fact]
    public void A_database_that_cannot_be_opened_fails_the_start_and_becomes_the_startup_failure_the_error_window_shows()
    {
        var root = NewRoot();
        var dbPath = Path.Combine(root, "state.db");
        // 8192 bytes with no SQLite header, so the file exists but cannot be opened as a database.
        File.WriteAllBytes(dbPath, Enumerable.Repeat((byte)0x5A, 8192).ToArray());
        try
        {
            using var host = global::Zensavex.App.Program.BuildHost([], dbPath, Path.Combine(root, "telemetry"), new AppPaths(root), new EventLogService(), sessionLedger: null);
            var thrown = Record.Exception(() => global::Zensavex.App.Program.StartHost(host, dbPath));

            Assert.NotNull(thrown);
            // Main turns what the start threw into the failure App shows in the startup error window.
            var failure = StartupFailure.From(thrown, root, dbPath);
            Assert.Equal("Zensavex's database file is damaged and cannot be opened.", failure.Summary);
            Assert.Contains("move state.db", failure.Hint);
            Assert.Equal(dbPath, failure.DatabasePath);
            // False here means the host never reached started.
            Assert.False(host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStarted.IsCancellationRequested);
        }
        finally
        {
            Cleanup(root);
        }
    }

    private static string NewRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "zensavex-startup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }

    private static void Cleanup(string root)
    {
        SqliteConnection.ClearAllPools();
        // UnauthorizedAccessException is ignored alongside IOException, so a leftover read-only or
        // locked entry does not fail the run.
        try { Directory.Delete(root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
