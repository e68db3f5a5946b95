using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>The folder-session services, registered where the application registers its services.</summary>
public static class FolderSessionsRegistration
{
    /// <summary>
    /// Adds the folder-session services. They take the git engine, the folder file system, persistence and the
    /// application core's repository and worktree services from the same collection.
    /// </summary>
    public static IServiceCollection AddFolderSessions(this IServiceCollection services)
    {
        // One gate per process, so every scoped folder-session service that takes it serialises
        // through the same instance.
        services.AddSingleton<FolderSessionGate>();
        services.AddSingleton<IFolderSessionChangeNotifier, FolderSessionChangeNotifier>();
        // Durable root-state snapshot: the layout slice of a session's root.
        services.AddSingleton<IRootSnapshotRepository, RootSnapshotRepository>();
        services.AddScoped<FolderSessionStore>();
        services.AddScoped<FolderSessionReconciliation>();
        services.AddScoped<IFolderSessionScanner, FolderSessionScanner>();
        services.AddScoped<IFolderService, FolderService>();
        services.AddScoped<IFolderSessionMaterializer, FolderSessionMaterializer>();
        services.AddScoped<IFolderSessionRepoProvider, FolderSessionRepoProvider>();
        services.AddScoped<FolderSessionCleanup>();
        services.AddScoped<FolderSessionOrchestrator>();
        services.AddScoped<IFolderSessionService, FolderSessionService>();
        services.AddScoped<IFolderSessionRecoveryService, FolderSessionRecoveryService>();
        // LooseHashCache is a feature-level singleton.
        services.AddSingleton<LooseHashCache>();
        services.AddScoped<ICompositeChangeCollector, CompositeChangeCollector>();

        // Loose-folder apply/undo — the non-repo counterpart of Review.
        services.AddScoped<LooseFileApplyService>();
        // Forwarding to the concrete registration lets code that injects LooseFileApplyService
        // directly and code that injects the interface share one instance per scope.
        services.AddScoped<ILooseFileApplyService>(
            sp => sp.GetRequiredService<LooseFileApplyService>());
        services.AddScoped<IFolderSessionReviewService, FolderSessionReviewService>();
        services.AddScoped<FolderSessionIntegrationService>();
        // Same concrete-then-interface forwarding as the loose-file apply service, giving one
        // instance per scope for both entry points.
        services.AddScoped<IFolderSessionIntegrationService>(
            sp => sp.GetRequiredService<FolderSessionIntegrationService>());
        return services;
    }
}
