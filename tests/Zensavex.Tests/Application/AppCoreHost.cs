using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.Application;
using Zensavex.Application.Services;
using Zensavex.Domain.Interfaces;
using Zensavex.Integrations;
using Zensavex.Integrations.Credentials;
using Zensavex.Persistence;

namespace Zensavex.Tests.Application;

/// <summary>
/// The Application's services over a temp data folder and database, registered by
/// <c>AddZensavexApplication</c> as the program registers them,
/// with the credential store rooted in the temp folder.
/// </summary>
internal sealed class AppCoreHost : IAsyncDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "zensavex-app-" + Guid.NewGuid().ToString("N"));

    public ServiceProvider Services { get; }

    public IServiceScopeFactory Scopes => Services.GetRequiredService<IServiceScopeFactory>();

    private AppCoreHost(Action<IServiceCollection>? configure = null)
    {
        Directory.CreateDirectory(Root);
        var services = new ServiceCollection();
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddZensavexApplication(databasePath: Path.Combine(Root, "zensavex.db"));
        services.AddSingleton<IAppPaths>(new TempAppPaths(Root));
        // Program registers the one event log its log sink writes to; the git operations record into it.
        services.AddSingleton<IEventLogService>(new EventLogService());

        // Secrets stay in the temp folder instead of the user's data folder.
        services.AddSingleton<ICredentialStore>(new FileCredentialStore(Path.Combine(Root, "secrets", "credentials")));
        // What the GUI's Program adds on top, where a test needs it.
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    public static async Task<AppCoreHost> StartAsync(Action<IServiceCollection>? configure = null)
    {
        var host = new AppCoreHost(configure);
        await host.Services.InitializeZensavexAsync();
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    internal sealed class TempAppPaths(string root) : IAppPaths
    {
        public string DataRoot { get; } = root;
        public string ArtifactsRoot { get; } = Path.Combine(root, "artifacts");
        public string RepositoriesRoot { get; } = Path.Combine(root, "repositories");
        public string EditorProxyPath { get; } = Path.Combine(root, "git-editor-proxy");
    }
}
