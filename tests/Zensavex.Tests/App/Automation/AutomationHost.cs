/*
 * Builds a service container over a fresh temp folder the way the program composes it, and applies
 * a test's own registrations last. StartAsync is the only way to get a host: it initializes the
 * database, writes the experimental.automation setting and then starts RunEngineHost, so the
 * engine starts with the setting already stored. DisposeAsync stops the engine, disposes the
 * container, clears the SQLite pools and removes the folder. ClaudeStandIn and UntilAsync are
 * static helpers the tests share.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.App.Services.Automation;
using Zensavex.Application;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Interfaces;
using Zensavex.Persistence;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Automation;

/// <summary>
/// The services the automation page reads, over a temp data folder, registered as the program
/// registers them (<c>AddZensavexApplication</c>, then the App's automation host), with
/// <c>experimental.automation</c> on (unless a test turns it off) and the run engine started.
/// </summary>
internal sealed class AutomationHost : IAsyncDisposable
{
    /// <summary>
    /// A new directory with a random name for each host; the database file lives under it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("zensavex-automation-").FullName;

    public ServiceProvider Services { get; }

    public IServiceScopeFactory Scopes => Services.GetRequiredService<IServiceScopeFactory>();

    private AutomationHost(Action<IServiceCollection>? configure)
    {
        var services = new ServiceCollection();
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddSingleton<IAppPaths>(new AppCoreHost.TempAppPaths(Root));
        services.AddZensavexApplication(databasePath: Path.Combine(Root, "zensavex.db"));
        services.AddSingleton<IEventLogService>(new EventLogService());
        AutomationComposition.AddZensavexAutomationHost(services);
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    public static async Task<AutomationHost> StartAsync(Action<IServiceCollection>? configure = null, bool automationOn = true)
    {
        var host = new AutomationHost(configure);
        await host.Services.InitializeZensavexAsync();
        using (var scope = host.Scopes.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<ISettingsService>().SetBoolAsync("experimental.automation", automationOn);
        }
        await host.Services.GetRequiredService<RunEngineHost>().StartAsync(CancellationToken.None);
        return host;
    }

    /// <summary>The Claude Code stand-in (stubs/agent-cli/claude), found above the test's output folder.</summary>
    public static string ClaudeStandIn()
    {
        // Walks from the test output folder up to the filesystem root and returns the first
        // stubs/agent-cli/claude it finds.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var claude = Path.Combine(dir.FullName, "stubs", "agent-cli", "claude");
            if (File.Exists(claude)) return claude;
        }
        throw new FileNotFoundException("stubs/agent-cli/claude");
    }

    /// <summary>Waits until <paramref name="read"/> gives a value (10 s at most).</summary>
    public static async Task<T> UntilAsync<T>(Func<T?> read, string what) where T : class
    {
        // 200 reads with 50 ms between them make the 10 seconds, plus whatever time read itself
        // takes; a null read means the value is not there yet.
        for (var i = 0; i < 200; i++)
        {
            if (read() is { } value) return value;
            await Task.Delay(50);
        }
        throw new TimeoutException("Waited in vain for " + what);
    }

    public async ValueTask DisposeAsync()
    {
        await Services.GetRequiredService<RunEngineHost>().StopAsync(CancellationToken.None);
        await Services.DisposeAsync();
        // Pooled SQLite connections can keep zensavex.db open, which would make the directory
        // delete fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Delete failures are ignored so cleanup never fails a test that passed.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
