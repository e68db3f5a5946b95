using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.Application.Services;
using Zensavex.Domain.Interfaces;
using Zensavex.Integrations;
using Zensavex.Integrations.Credentials;
using Zensavex.Persistence;

namespace Zensavex.Tests.Application;

/// <summary>
/// The Application's services over a temp data folder and database, registered as
/// <c>AddZensavexApplication</c> registers them (persistence, integrations, the same lifetimes),
/// with the credential store rooted in the temp folder. <c>DependencyInjection.cs</c> still waits
/// for parts owned elsewhere, so the slice the tests use is registered here line for line.
/// </summary>
internal sealed class AppCoreHost : IAsyncDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "zensavex-app-" + Guid.NewGuid().ToString("N"));

    public ServiceProvider Services { get; }

    private AppCoreHost()
    {
        Directory.CreateDirectory(Root);
        var services = new ServiceCollection();
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddSingleton<IAppPaths>(new TempAppPaths(Root));

        services.AddZensavexPersistence(Path.Combine(Root, "zensavex.db"));
        services.AddScoped<IGitContextResolver, GitContextResolver>();
        services.AddScoped<IProviderContextResolver, ProviderContextResolver>();
        services.AddScoped<ISettingsService, SettingsService>();
        services.AddScoped<IMainCheckoutResolver, MainCheckoutResolver>();
        services.AddScoped<IRepoService, RepoService>();
        services.AddScoped<IWorktreeService, WorktreeService>();
        services.AddScoped<IWorktreeCarryoverService, WorktreeCarryoverService>();
        services.AddScoped<ICommitService, CommitService>();
        services.AddScoped<ISyncService, SyncService>();
        services.AddScoped<ICommitInspectionService, CommitInspectionService>();
        services.AddScoped<IRepositoryProvisioningService, RepositoryProvisioningService>();
        services.AddSingleton<TimeProvider>(TimeProvider.System);
        services.AddSingleton<IIssueSyncGate, IssueSyncGate>();
        services.AddSingleton<IIssueSyncNotifier, IssueSyncNotifier>();
        services.AddSingleton<IAgentStatusNotifier, AgentStatusNotifier>();
        services.AddSingleton<Zensavex.Git.CliGitEngine>();
        services.AddSingleton<IGitEngine>(sp => sp.GetRequiredService<Zensavex.Git.CliGitEngine>());
        services.AddSingleton<Zensavex.Domain.Interfaces.Git.IGitWorkingCopy>(sp => sp.GetRequiredService<Zensavex.Git.CliGitEngine>());
        services.AddSingleton<Zensavex.Domain.Interfaces.Git.IGitWorktrees>(sp => sp.GetRequiredService<Zensavex.Git.CliGitEngine>());
        services.AddZensavexIntegrations();
        services.AddScoped<IIntegrationAccountService, IntegrationAccountService>();
        services.AddScoped<IIssueService, IssueService>();

        // Secrets stay in the temp folder instead of the user's data folder.
        services.AddSingleton<ICredentialStore>(new FileCredentialStore(Path.Combine(Root, "secrets", "credentials")));
        Services = services.BuildServiceProvider();
    }

    public static async Task<AppCoreHost> StartAsync()
    {
        var host = new AppCoreHost();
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
