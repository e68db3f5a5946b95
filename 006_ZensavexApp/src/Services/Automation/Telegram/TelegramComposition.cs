using Zensavex.Application.Services.Automation.Telegram;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.Services.Automation.Telegram;

/// <summary>The wiring for the Telegram channel's background service.</summary>
public static class TelegramComposition
{
    /// <summary>
    /// Hosts the Telegram poller: it runs while the app is open and does nothing until the user turns
    /// Telegram on. Registered once, after the settings and the triggers it gets its channel from.
    /// </summary>
    /// <remarks>
    /// Registered as the singleton AND the hosted service, so the Settings view can ask it to check a
    /// token or to start and stop it the moment the toggle is flipped.
    /// </remarks>
    public static IServiceCollection AddZensavexTelegramHost(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Registering the concrete type first lets anything that injects the poller receive the
        // instance the host runs.
        services.AddSingleton<TelegramUpdatePoller>();
        // The hosted service resolves the same singleton instead of building a second poller, so
        // the Settings view and the host drive one instance.
        services.AddHostedService(sp => sp.GetRequiredService<TelegramUpdatePoller>());
        return services;
    }
}
