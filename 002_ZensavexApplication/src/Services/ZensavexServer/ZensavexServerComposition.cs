namespace Zensavex.Application.Services.ZensavexServer;

using Zensavex.Domain.Interfaces;
using Zensavex.Integrations;
using Zensavex.Integrations.ZensavexServer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using DiscoveryClient = Zensavex.Integrations.ZensavexServer.ZensavexServerClient;

/// <summary>Registers the Zensavex server account, and wires it to the client.</summary>
public static class ZensavexServerComposition
{
    /// <summary>
    /// Registers the client, the account service, and the refresh of a signed-in server's sign-in.
    /// </summary>
    /// <remarks>
    /// The resolver roots the secret store in the data root rather than the configuration root:
    /// server tokens are credentials.
    /// </remarks>
    /// <param name="services">The service collection.</param>
    /// <param name="appVersion">This application's version, for User-Agent and refusal.</param>
    /// <param name="allowLoopbackHttp">For inner-loop development against a local server only.</param>
    /// <param name="account">Which credentials location this desktop uses; release by default.</param>
    /// <returns>The collection.</returns>
    public static IServiceCollection AddZensavexServerAccount(this IServiceCollection services, string appVersion, bool allowLoopbackHttp, ZensavexAccountOptions? account = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The same options instance is registered and captured below for the record file name, so
        // both always agree.
        ZensavexAccountOptions options = account ?? ZensavexAccountOptions.Release;
        _ = services.AddSingleton(options);

        // The version is normalized once and the same string is used for the User-Agent, the
        // options, and the minimum-version check.
        string normalizedVersion = DiscoveryClient.NormalizeVersion(appVersion);
        Zensavex.Integrations.DependencyInjection.AddZensavexServerClient(
            services,
            normalizedVersion,
            static sp => ZensavexServerAccountStore.SecretsRootOf(sp.GetRequiredService<IAppPaths>().DataRoot));
        _ = services.AddSingleton<ZensavexServerOptions>(new ZensavexServerOptions(normalizedVersion, allowLoopbackHttp));
        _ = services.AddSingleton<ZensavexServerAccountStore>(sp => new ZensavexServerAccountStore(sp.GetRequiredService<IAppPaths>(), sp.GetRequiredService<IFolderFileSystem>(), sp.GetService<ILogger<ZensavexServerAccountStore>>(), options.RecordFileName));
        _ = services.AddSingleton<ZensavexServerAccountService>(
            sp => new ZensavexServerAccountService(
                sp.GetRequiredService<IZensavexServerClient>(),
                sp.GetRequiredService<ILoopbackRedirectListener>(),
                sp.GetRequiredService<IZensavexServerSecretStore>(),
                sp.GetRequiredService<ZensavexServerAccountStore>(),
                sp.GetRequiredService<IFilesystemOpener>(),
                sp.GetRequiredService<ZensavexServerOptions>(),
                sp.GetRequiredService<TimeProvider>(),
                sp.GetService<ILogger<ZensavexServerAccountService>>()));
        // The interface and IZensavexServerConnection both forward to the one concrete singleton, so
        // they share the sign-in state. Registering them separately would create independent
        // instances.
        _ = services.AddSingleton<IZensavexServerAccountService>(sp => sp.GetRequiredService<ZensavexServerAccountService>());

        _ = services.AddSingleton<IZensavexServerConnection>(sp => sp.GetRequiredService<ZensavexServerAccountService>());

        _ = services.AddSingleton<ZensavexAccountKeeper>(sp => new ZensavexAccountKeeper(sp.GetRequiredService<IZensavexServerAccountService>(), sp.GetRequiredService<IZensavexServerConnection>(), sp.GetRequiredService<TimeProvider>(), sp.GetService<ILogger<ZensavexAccountKeeper>>()));
        // The hosted service resolves the keeper singleton, so the background refresher is the
        // same instance the rest of the app can reach.
        _ = services.AddHostedService(sp => sp.GetRequiredService<ZensavexAccountKeeper>());

        return services;
    }
}
