/*
 * Registers the integration services in the dependency-injection container: a credential store,
 * six providers, an issue image fetcher, two catalog clients and a Telegram Bot API client. Each
 * service is a singleton, and all but one are built by a factory lambda that pulls
 * IHttpClientFactory and loggers from the container on first resolution. Each HTTP-facing area
 * gets named clients whose handler pipelines are configured here and looked up by their string
 * name through IHttpClientFactory.
 */
using Zensavex.Domain.Interfaces;
using Zensavex.Integrations.Catalog;
using Zensavex.Integrations.Credentials;
using Zensavex.Integrations.Http;
using Zensavex.Integrations.Providers;
using Zensavex.Integrations.Telegram;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Integrations;

public static class DependencyInjection
{
    /// <summary>
    /// Calling this more than once appends a second copy of every IProvider registration, so
    /// enumerating providers would yield duplicates.
    /// </summary>
    public static IServiceCollection AddZensavexIntegrations(this IServiceCollection services)
    {
        // Registers IHttpClientFactory itself, which the factory lambdas below resolve with
        // GetRequiredService; without it those resolutions would throw.
        services.AddHttpClient();

        services.AddSingleton<ICredentialStore>(sp =>
        {
            // GetService returns null when logging is not registered, and that null is passed on
            // to CredentialStoreFactory.Create.
            var loggerFactory = sp.GetService<ILoggerFactory>();
            return CredentialStoreFactory.Create(loggerFactory);
        });

        // The IProvider registrations accumulate: resolving IEnumerable<IProvider> yields all six
        // in registration order, while resolving a single IProvider returns only the last one,
        // YouTrackProvider.
        services.AddSingleton<IProvider>(sp =>
            new GitHubProvider(
                sp.GetRequiredService<IHttpClientFactory>(),
                sp.GetRequiredService<ILogger<GitHubProvider>>()));
        // Built by the container from its constructor rather than by an explicit lambda like its
        // siblings.
        services.AddSingleton<IProvider, AzureDevOpsProvider>();
        services.AddSingleton<IProvider>(sp =>
            new GitLabProvider(
                sp.GetRequiredService<IHttpClientFactory>(),
                sp.GetRequiredService<ILogger<GitLabProvider>>()));
        // The concrete JiraProvider is registered once and then forwarded to both IProvider and
        // IIssueTrackerAutomation, so both interfaces resolve to this one shared instance rather
        // than two separate ones.
        services.AddSingleton<JiraProvider>(sp =>
            new JiraProvider(sp.GetRequiredService<IHttpClientFactory>(), sp.GetRequiredService<ILogger<JiraProvider>>()));
        services.AddSingleton<IProvider>(sp => sp.GetRequiredService<JiraProvider>());
        services.AddSingleton<IIssueTrackerAutomation>(sp => sp.GetRequiredService<JiraProvider>());
        services.AddSingleton<IProvider>(sp =>
            new LinearProvider(
                sp.GetRequiredService<IHttpClientFactory>(),
                sp.GetRequiredService<ILogger<LinearProvider>>()));
        services.AddSingleton<IProvider>(sp =>
            new YouTrackProvider(
                sp.GetRequiredService<IHttpClientFactory>(),
                sp.GetRequiredService<ILogger<YouTrackProvider>>()));

        // Issue image fetcher — a private-network guard on its own inner SocketsHttpHandler,
        // with auto-redirect turned off.
        services.AddHttpClient("zensavex-issue-images").ConfigurePrimaryHttpMessageHandler(() =>
            new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.All,
                ConnectCallback = PrivateNetworkGuard.ConnectAsync,
            });

        // On-prem host client — same handler minus the private-network guard.
        services.AddHttpClient("zensavex-issue-images-onprem").ConfigurePrimaryHttpMessageHandler(() =>
            new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.All,
            });

        // TimeProvider is optional here; when none is registered the fetcher receives null.
        services.AddSingleton<IIssueImageFetcher>(sp => new IssueImageFetcher(
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<ILogger<IssueImageFetcher>>(),
            sp.GetService<TimeProvider>()));

        // Catalog clients — two named HttpClients with an infinite client timeout,
        // each wrapped by a request guard with its own policy.
        services.AddHttpClient("zensavex-catalog-anon", client => client.Timeout = System.Threading.Timeout.InfiniteTimeSpan)
            .ConfigurePrimaryHttpMessageHandler(CatalogHttp.CreateHandler)
            // OUTERMOST — added last so it wraps the whole shared catalog pipeline.
            .AddHttpMessageHandler(() => new CatalogRequestGuard(CatalogHttp.AnonymousPolicy));
        // Shares the anonymous client's primary handler factory and outer guard shape; only the
        // policy passed to CatalogRequestGuard differs.
        services.AddHttpClient("zensavex-catalog-github", client => client.Timeout = System.Threading.Timeout.InfiniteTimeSpan)
            .ConfigurePrimaryHttpMessageHandler(CatalogHttp.CreateHandler)
            .AddHttpMessageHandler(() => new CatalogRequestGuard(CatalogHttp.GitHubPolicy));
        // Unlike the providers, the catalog clients and the Telegram client take their loggers
        // through GetService, so a missing logger yields null instead of an exception.
        services.AddSingleton<IAnthropicDirectoryClient>(sp => new AnthropicDirectoryClient(
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetService<ILogger<AnthropicDirectoryClient>>()));
        services.AddSingleton<IGitHubCatalogClient>(sp => new GitHubCatalogClient(
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetService<ILogger<GitHubCatalogClient>>()));

        // Telegram Bot API client. Its own named client: no auto-redirect, no cookies,
        // an infinite client timeout (bounded by the caller's token) and no attached loggers.
        services.AddHttpClient("telegram", client => client.Timeout = System.Threading.Timeout.InfiniteTimeSpan)
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                AutomaticDecompression = System.Net.DecompressionMethods.All,
            })
            .RemoveAllLoggers();
        services.AddSingleton<ITelegramBotApi>(sp => new TelegramBotApi(
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetService<ILogger<TelegramBotApi>>()));

        // Returns the same collection so further registrations can be chained.
        return services;
    }
}
