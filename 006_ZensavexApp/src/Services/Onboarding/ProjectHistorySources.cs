/*
 * Adds two prior-project scanners to the container as singletons under one shared interface,
 * returning the same collection so calls can chain.
 */
using Zensavex.Application.Services.Onboarding;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services.Onboarding;

/// <summary>
/// Where the prior-project scanners get registered.
/// </summary>
internal static class ProjectHistorySources
{
    public static IServiceCollection Register(IServiceCollection services)
    {
        // Registering both under one service type means an IEnumerable of it yields both in this
        // order, while a single resolve yields only the last.
        services.AddSingleton<IProjectHistorySource, ClaudeProjectHistorySource>();
        services.AddSingleton<IProjectHistorySource, CodexProjectHistorySource>();
        return services;
    }
}
