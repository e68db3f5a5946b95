using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.Application.Services;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Git;
using Zensavex.Integrations;
using Zensavex.Integrations.Credentials;
using Zensavex.Persistence;

namespace Zensavex.Tests.Gui;

/// <summary>
/// The services the settings, integrations and inbox view models reach through their scope factory,
/// registered as <c>AddZensavexApplication</c> registers them (same lifetimes), over a temp data
/// folder, database and credential store. <c>DependencyInjection.cs</c> still waits for parts owned
/// elsewhere, so the slice these view models use is registered here line for line.
/// </summary>
internal sealed class GuiHost : IAsyncDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "zensavex-gui-" + Guid.NewGuid().ToString("N"));

    public ServiceProvider Services { get; }

    public IServiceScopeFactory Scopes => Services.GetRequiredService<IServiceScopeFactory>();

    private GuiHost()
    {
        Directory.CreateDirectory(Root);
        var services = new ServiceCollection();
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddSingleton<IAppPaths>(new TempAppPaths(Root));
        services.AddZensavexPersistence(Path.Combine(Root, "zensavex.db"));
        services.AddScoped<IGitContextResolver, GitContextResolver>();
        services.AddScoped<IProviderContextResolver, ProviderContextResolver>();
        services.AddScoped<ISettingsService, SettingsService>();
        services.AddScoped<IGitUserService, GitUserService>();
        services.AddScoped<IGitConfigService, GitConfigService>();
        services.AddSingleton<TimeProvider>(TimeProvider.System);
        services.AddSingleton<IIssueSyncGate, IssueSyncGate>();
        services.AddSingleton<IIssueSyncNotifier, IssueSyncNotifier>();
        services.AddSingleton<CliGitEngine>();
        services.AddSingleton<IGitEngine>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitWorkingCopy>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddSingleton<IGitConfig>(sp => sp.GetRequiredService<CliGitEngine>());
        services.AddZensavexIntegrations();
        services.AddScoped<IIntegrationAccountService, IntegrationAccountService>();
        services.AddScoped<IIssueService, IssueService>();
        services.AddSingleton<ICredentialStore>(new FileCredentialStore(Path.Combine(Root, "secrets", "credentials")));
        Services = services.BuildServiceProvider();
    }

    public static async Task<GuiHost> StartAsync()
    {
        var host = new GuiHost();
        await host.Services.InitializeDatabaseAsync();
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private sealed class TempAppPaths(string root) : IAppPaths
    {
        public string DataRoot { get; } = root;
        public string ArtifactsRoot { get; } = Path.Combine(root, "artifacts");
        public string RepositoriesRoot { get; } = Path.Combine(root, "repositories");
        public string EditorProxyPath { get; } = Path.Combine(root, "git-editor-proxy");
    }
}
