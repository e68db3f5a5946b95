using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.App;
using Zensavex.Application;
using Zensavex.Application.Services;
using Zensavex.Domain.Interfaces;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Settings;

/// <summary>
/// The settings screens' services as the program registers them (<c>AddZensavexApplication</c>, the
/// data folder's paths, the build facts) over one data folder. Disposing it and starting another on
/// the same folder is a restart.
/// </summary>
internal sealed class SettingsHost : IAsyncDisposable
{
    private SettingsHost(string dataRoot)
    {
        DataRoot = dataRoot;
        var services = new ServiceCollection();
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddZensavexApplication(databasePath: Path.Combine(dataRoot, "state.db"));
        services.AddSingleton<IAppPaths>(new AppCoreHost.TempAppPaths(dataRoot));
        services.AddSingleton<IEventLogService>(new EventLogService());
        services.AddSingleton(BuildInfo.AppFacts);
        Services = services.BuildServiceProvider();
    }

    public string DataRoot { get; }

    public ServiceProvider Services { get; }

    public IServiceScopeFactory Scopes => Services.GetRequiredService<IServiceScopeFactory>();

    public static async Task<SettingsHost> StartAsync(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        var host = new SettingsHost(dataRoot);
        await host.Services.InitializeZensavexAsync();
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }
}
