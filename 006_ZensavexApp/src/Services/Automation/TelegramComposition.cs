using Zensavex.Application.Services.Automation.Telegram;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services.Automation;

/// <summary>
/// Composition glue for the Telegram host.
/// </summary>
public static class TelegramComposition
{
    /// <summary>
    /// Registers the long-poll host as a singleton and runs that same instance as the hosted service,
    /// so there is one poller per process.
    /// </summary>
    public static IServiceCollection AddZensavexTelegramHost(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The same poller instance is the singleton, and the hosted service resolves it rather
        // than building a second one.
        services.AddSingleton<TelegramUpdatePoller>();
        // A factory is used here because AddHostedService<TelegramUpdatePoller>() would create a
        // separate instance and start a second poller.
        services.AddHostedService(sp => sp.GetRequiredService<TelegramUpdatePoller>());
        return services;
    }
}
