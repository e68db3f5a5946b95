/*
 * Builds a throwaway environment for folder-session tests. It has a temp root holding a source
 * folder and a data folder, a container set up by AddZensavexApplication with a SQLite file under
 * the data folder, and a helper that runs the git command line. CreateAsync is the only way to
 * build one: it builds the container, initialises the database, then writes two loose files and a
 * one-commit repository at app. Tests take a fresh scope per step from Scope. Disposing tears down
 * the container, then the SQLite pools, then the temp root, in that order.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.Application;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Git;
using Zensavex.Git.FileSystem;
using Zensavex.Integrations;
using Zensavex.Persistence;

namespace Zensavex.Tests.FolderSessions;

/// <summary>
/// A temp folder holding loose files and a git repository, a data folder of its own, and the folder-session
/// services registered by <c>AddZensavexApplication</c> as the program registers them.
/// </summary>
internal sealed class FolderSessionHarness : IAsyncDisposable
{
    private FolderSessionHarness(string root, Action<IServiceCollection>? configure = null)
    {
        Root = root;
        Source = Path.Combine(root, "source");
        DataRoot = Path.Combine(root, "data");
        Directory.CreateDirectory(Source);
        Directory.CreateDirectory(DataRoot);

        var services = new ServiceCollection();
        // Only warnings and above are logged.
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddZensavexApplication(databasePath: Path.Combine(DataRoot, "state.db"));
        // Registered after AddZensavexApplication, so this instance is the one resolved and every
        // data path points into the temp data folder.
        services.AddSingleton<IAppPaths>(new HarnessPaths(DataRoot));
        // The program hands the container its one event log.
        services.AddSingleton<IEventLogService>(new EventLogService());
        // configure runs last, so a test's own registrations take precedence over the ones made
        // above.
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    public string Root { get; }
    public string Source { get; }
    public string DataRoot { get; }
    public ServiceProvider Services { get; }

    /// <summary>The folder: two loose files, and a repository "app" with one commit.</summary>
    /// <param name="configure">What the screen under test adds to the container (the GUI's own services).</param>
    public static async Task<FolderSessionHarness> CreateAsync(Action<IServiceCollection>? configure = null)
    {
        // Eight hex characters of a new GUID keep parallel harnesses in separate roots.
        var root = Path.Combine(Path.GetTempPath(), "zensavex-folder-" + Guid.NewGuid().ToString("N")[..8]);
        var harness = new FolderSessionHarness(root, configure);
        // The database is ready before any test opens a scope.
        await harness.Services.InitializeDatabaseAsync();
        await File.WriteAllTextAsync(Path.Combine(harness.Source, "notes.txt"), "first notes\n");
        Directory.CreateDirectory(Path.Combine(harness.Source, "docs"));
        await File.WriteAllTextAsync(Path.Combine(harness.Source, "docs", "plan.md"), "# plan\n");
        var app = Path.Combine(harness.Source, "app");
        Directory.CreateDirectory(app);
        await File.WriteAllTextAsync(Path.Combine(app, "main.txt"), "main\n");
        // -b main names the first branch, so the repository starts on main whatever git's default
        // branch setting is.
        Git(app, "init", "-q", "-b", "main");
        Git(app, "add", "-A");
        Git(app, "commit", "-q", "-m", "first");
        return harness;
    }

    public AsyncServiceScope Scope() => Services.CreateAsyncScope();

    /// <summary>The folder's row, as adding the folder leaves it.</summary>
    public async Task<Guid> AddFolderAsync()
    {
        await using var scope = Scope();
        // The folder is stored only when SaveChangesAsync runs on the unit of work from the same
        // scope.
        var folder = Folder.Add(Source, "source", null, DateTime.UtcNow);
        scope.ServiceProvider.GetRequiredService<IFolderRepository>().Add(folder);
        await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        return folder.Id;
    }

    public static string Git(string directory, params string[] args)
    {
        // Both streams are redirected, so stdout can be returned and stderr can go into the error
        // message.
        var start = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        // Identity and signing are passed per command with -c, so commits work without any
        // user-level git config.
        foreach (var a in new[] { "-c", "user.name=Zensavex Test", "-c", "user.email=test@localhost", "-c", "commit.gpgsign=false" })
            start.ArgumentList.Add(a);
        foreach (var a in args)
            start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit throws with git's stderr; on success the trimmed output comes back, so
        // one-line answers compare without a trailing newline.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"git {string.Join(' ', args)} failed: {error}");
        return output.Trim();
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        // Pools are cleared after the container is disposed, so pooled connections release the
        // database file before the folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Deletion failures are swallowed, so cleanup never fails a test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Every path hangs off the harness's temp data root.
    /// </summary>
    private sealed class HarnessPaths(string dataRoot) : IAppPaths
    {
        public string DataRoot { get; } = dataRoot;
        public string ArtifactsRoot => Path.Combine(DataRoot, "artifacts");
        public string RepositoriesRoot => Path.Combine(DataRoot, "repositories");
        public string EditorProxyPath => Path.Combine(DataRoot, "editor-proxy");
    }
}
