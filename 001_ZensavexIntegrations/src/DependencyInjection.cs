/*
 * Registers the integration layer's services with a Microsoft.Extensions.DependencyInjection
 * container through three extension methods on IServiceCollection. Every service added is a
 * singleton built by a factory lambda or by constructor activation, so no provider, credential
 * store or environment variable is touched until something first resolves it. Provider classes are
 * registered once as concrete types and then exposed under one or more interfaces by forwarding
 * lambdas, so each of those interfaces shares that one instance. Named HTTP clients are configured
 * here and handed out by IHttpClientFactory by name; asking for a name that isn't registered
 * yields a client with default configuration, not these handlers. The server secret store resolves
 * the ICredentialStore registered by AddZensavexIntegrations, so a host using
 * AddZensavexServerClient needs both on the same collection, in either order.
 */
namespace Zensavex.Integrations;
/// <summary>
/// Static holder for the extension methods; each returns the collection it received so
/// registrations can be chained.
/// </summary>
public static class DependencyInjection
{
    /// Register the provider integrations, the credential store and the
    /// named HTTP clients for issue images, the plugin catalogs and Telegram.
    public static Microsoft.Extensions.DependencyInjection.IServiceCollection AddZensavexIntegrations(this Microsoft.Extensions.DependencyInjection.IServiceCollection services)
    {
        // Registers IHttpClientFactory and its default infrastructure directly, so every lambda
        // below that calls GetRequiredService<IHttpClientFactory> can resolve it whatever named
        // clients follow.
        Microsoft.Extensions.DependencyInjection.HttpClientFactoryServiceCollectionExtensions.AddHttpClient(services);
        // GetService rather than GetRequiredService means the factory receives null, instead of
        // resolution throwing, when no ILoggerFactory is registered. CredentialStoreFactory.Create
        // runs once, on the first resolution of ICredentialStore.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.ICredentialStore>((services), (sp) => global::Zensavex.Integrations.Credentials.CredentialStoreFactory.Create(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<Microsoft.Extensions.Logging.ILoggerFactory>(sp)));
        // GitHubProvider is built explicitly from the factory and a typed logger; the next two
        // lines forward IProvider and IProviderRepositoryCatalog to this registration, so all
        // three resolve to one instance and any state it holds is shared.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Integrations.Providers.GitHubProvider>((services), (sp) => new global::Zensavex.Integrations.Providers.GitHubProvider(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<System.Net.Http.IHttpClientFactory>(sp), Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Microsoft.Extensions.Logging.ILogger<global::Zensavex.Integrations.Providers.GitHubProvider>>(sp)));
        // Each AddSingleton<IProvider> adds another registration rather than replacing one:
        // resolving IEnumerable<IProvider> yields six instances in registration order (GitHub,
        // Azure DevOps, GitLab, Jira, Linear, YouTrack), while resolving a single IProvider yields
        // only the last one.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IProvider>((services), (sp) => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::Zensavex.Integrations.Providers.GitHubProvider>(sp));
        // Three providers are registered as IProviderRepositoryCatalog (GitHub, Azure DevOps,
        // GitLab); Jira, Linear and YouTrack are not.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IProviderRepositoryCatalog>((services), (sp) => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::Zensavex.Integrations.Providers.GitHubProvider>(sp));
        // Unlike the neighbouring providers, AzureDevOpsProvider is created by constructor
        // activation, so the container chooses its constructor and resolves every parameter from
        // the registrations; a parameter with no registration fails at first resolution, not here.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Integrations.Providers.AzureDevOpsProvider>(services);
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IProvider>((services), (sp) => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::Zensavex.Integrations.Providers.AzureDevOpsProvider>(sp));
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IProviderRepositoryCatalog>((services), (sp) => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::Zensavex.Integrations.Providers.AzureDevOpsProvider>(sp));
        // GitLab follows the same pattern as GitHub: one concrete singleton forwarded to both
        // IProvider and IProviderRepositoryCatalog.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Integrations.Providers.GitLabProvider>((services), (sp) => new global::Zensavex.Integrations.Providers.GitLabProvider(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<System.Net.Http.IHttpClientFactory>(sp), Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Microsoft.Extensions.Logging.ILogger<global::Zensavex.Integrations.Providers.GitLabProvider>>(sp)));
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IProvider>((services), (sp) => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::Zensavex.Integrations.Providers.GitLabProvider>(sp));
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IProviderRepositoryCatalog>((services), (sp) => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::Zensavex.Integrations.Providers.GitLabProvider>(sp));
        // The Jira instance is forwarded to IProvider, IIssueTrackerAutomation and
        // IJiraDeploymentProbe, so automation calls and deployment probes act on the same object
        // that appears in the provider list.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Integrations.Providers.JiraProvider>((services), (sp) => new global::Zensavex.Integrations.Providers.JiraProvider(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<System.Net.Http.IHttpClientFactory>(sp), Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Microsoft.Extensions.Logging.ILogger<global::Zensavex.Integrations.Providers.JiraProvider>>(sp)));
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IProvider>((services), (sp) => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::Zensavex.Integrations.Providers.JiraProvider>(sp));
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IIssueTrackerAutomation>((services), (sp) => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::Zensavex.Integrations.Providers.JiraProvider>(sp));
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IJiraDeploymentProbe>((services), (sp) => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::Zensavex.Integrations.Providers.JiraProvider>(sp));
        // Linear and YouTrack are built inside the IProvider lambdas with no concrete registration
        // of their own, so they can be reached only through IProvider resolution, not by their
        // class type.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IProvider>((services), (sp) => new global::Zensavex.Integrations.Providers.LinearProvider(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<System.Net.Http.IHttpClientFactory>(sp), Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Microsoft.Extensions.Logging.ILogger<global::Zensavex.Integrations.Providers.LinearProvider>>(sp)));
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IProvider>((services), (sp) => new global::Zensavex.Integrations.Providers.YouTrackProvider(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<System.Net.Http.IHttpClientFactory>(sp), Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Microsoft.Extensions.Logging.ILogger<global::Zensavex.Integrations.Providers.YouTrackProvider>>(sp)));
        // The organization directory takes only the factory and no logger; it is not registered as
        // a provider, so it doesn't appear in IProvider enumeration.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IAzureDevOpsOrganizationDirectory>((services), (sp) => new global::Zensavex.Integrations.Providers.AzureDevOpsOrganizationDirectory(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<System.Net.Http.IHttpClientFactory>(sp)));
        // Type mapping: the container constructs ProviderFailureClassifier and resolves its
        // constructor parameters itself.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IProviderFailureClassifier, global::Zensavex.Integrations.Providers.ProviderFailureClassifier>(services);
        // Named client for the issue-image resolver. Redirects are disabled
        // here on purpose: the resolver walks them one hop at a time so that
        // every hop can be re-checked (the destination of an open
        // "https://is.gd/unshorten" is whatever the link's creator chose — a
        // loopback address or a cloud metadata endpoint behind an innocent
        // HTTPS face) and so the token-host rule can decide, hop by hop,
        // whether to attach a credential.
        //
        // AutomaticDecompression is enabled here because the primary handler
        // is replaced wholesale; without this, a gzip/brotli body would be
        // handed to the magic-byte sniff still compressed.
        Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.ConfigurePrimaryHttpMessageHandler(Microsoft.Extensions.DependencyInjection.HttpClientFactoryServiceCollectionExtensions.AddHttpClient(services, "zensavex-issue-images"), () => new System.Net.Http.SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            ConnectCallback = global::Zensavex.Integrations.Http.PrivateNetworkGuard.ConnectAsync
        });
        // The on-prem client is DELIBERATELY unguarded: it exists for exactly
        // one destination — the operator's own Jira or Azure DevOps base URL —
        // which is very often an intranet address. Routing it through
        // PrivateNetworkGuard would refuse every legitimate server image, so
        // the SSRF backstop stays on the public client above.
        Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.ConfigurePrimaryHttpMessageHandler(Microsoft.Extensions.DependencyInjection.HttpClientFactoryServiceCollectionExtensions.AddHttpClient(services, "zensavex-issue-images-onprem"), () => new System.Net.Http.SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All
        });
        // TimeProvider is optional: GetService passes null when the host registers none, while the
        // factory and typed logger are required and resolution throws without them.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IIssueImageFetcher>((services), (sp) => new global::Zensavex.Integrations.Providers.IssueImageFetcher(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<System.Net.Http.IHttpClientFactory>(sp), Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Microsoft.Extensions.Logging.ILogger<global::Zensavex.Integrations.Providers.IssueImageFetcher>>(sp), Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<System.TimeProvider>(sp)));
        // The two catalog clients (anonymous directory and authenticated
        // GitHub) share CatalogHttp.CreateHandler as their primary handler,
        // each behind a CatalogRequestGuard with its own policy.
        Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.AddHttpMessageHandler(Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.ConfigurePrimaryHttpMessageHandler(Microsoft.Extensions.DependencyInjection.HttpClientFactoryServiceCollectionExtensions.AddHttpClient(services, "zensavex-catalog-anon", client =>
        {
            // InfiniteTimeSpan replaces HttpClient's default 100-second timeout, so a catalog
            // request ends only when its CancellationToken fires or a handler in the pipeline ends
            // it.
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        }), global::Zensavex.Integrations.Catalog.CatalogHttp.CreateHandler), () => new global::Zensavex.Integrations.Catalog.CatalogRequestGuard(global::Zensavex.Integrations.Catalog.CatalogHttp.AnonymousPolicy));
        // AddHttpMessageHandler places the guard as a delegating handler in front of the primary
        // handler from CatalogHttp.CreateHandler. Its lambda runs each time the factory builds a
        // new handler pipeline, giving every pipeline a fresh guard, as a delegating handler
        // instance can't be reused across pipelines. This client matches the anonymous one except
        // for GitHubPolicy.
        Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.AddHttpMessageHandler(Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.ConfigurePrimaryHttpMessageHandler(Microsoft.Extensions.DependencyInjection.HttpClientFactoryServiceCollectionExtensions.AddHttpClient(services, "zensavex-catalog-github", client =>
        {
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        }), global::Zensavex.Integrations.Catalog.CatalogHttp.CreateHandler), () => new global::Zensavex.Integrations.Catalog.CatalogRequestGuard(global::Zensavex.Integrations.Catalog.CatalogHttp.GitHubPolicy));
        // Both catalog clients take the factory and an optional logger; GetService hands them null
        // when logging is not registered.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IAnthropicDirectoryClient>((services), (sp) => new global::Zensavex.Integrations.Catalog.AnthropicDirectoryClient(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<System.Net.Http.IHttpClientFactory>(sp), Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<Microsoft.Extensions.Logging.ILogger<global::Zensavex.Integrations.Catalog.AnthropicDirectoryClient>>(sp)));
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IGitHubCatalogClient>((services), (sp) => new global::Zensavex.Integrations.Catalog.GitHubCatalogClient(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<System.Net.Http.IHttpClientFactory>(sp), Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<Microsoft.Extensions.Logging.ILogger<global::Zensavex.Integrations.Catalog.GitHubCatalogClient>>(sp)));
        // Named Telegram client. The bot token travels in the request URL, so
        // request logging must not copy this client's requests: see
        // RemoveAllLoggers below.
        //
        // UseCookies = false removes the handler's default CookieContainer —
        // Telegram's API sets no cookies.
        //
        // AutomaticDecompression is enabled here because the primary handler
        // is replaced wholesale.
        //
        // PooledConnectionLifetime is deliberately not set here.
        Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.RemoveAllLoggers(Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.ConfigurePrimaryHttpMessageHandler(Microsoft.Extensions.DependencyInjection.HttpClientFactoryServiceCollectionExtensions.AddHttpClient(services, "telegram", client =>
        {
            // As with the catalog clients, the default 100-second timeout is removed; with
            // AllowAutoRedirect = false a redirect response from the Bot API server reaches
            // TelegramBotApi as is instead of being followed.
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        }), () => new System.Net.Http.SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All
        }));
        // ZENSAVEX_TELEGRAM_ENDPOINT names another Bot API server (a stand-in on this machine) in place of Telegram's.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.ITelegramBotApi>((services), (sp) => System.Environment.GetEnvironmentVariable("ZENSAVEX_TELEGRAM_ENDPOINT") is { Length: > 0 } endpoint
            ? new global::Zensavex.Integrations.Telegram.TelegramBotApi(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<System.Net.Http.IHttpClientFactory>(sp), Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<Microsoft.Extensions.Logging.ILogger<global::Zensavex.Integrations.Telegram.TelegramBotApi>>(sp), new System.Uri(endpoint))
            : new global::Zensavex.Integrations.Telegram.TelegramBotApi(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<System.Net.Http.IHttpClientFactory>(sp), Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<Microsoft.Extensions.Logging.ILogger<global::Zensavex.Integrations.Telegram.TelegramBotApi>>(sp)));
        // The Telegram lambda above reads ZENSAVEX_TELEGRAM_ENDPOINT on the first resolution of
        // ITelegramBotApi, not at registration; an unset or empty value selects the constructor
        // without an endpoint, and a value that isn't an absolute URI makes new Uri throw
        // UriFormatException at that resolution.
        return services;
    }

    /// Register the <see cref="global::Zensavex.Domain.Interfaces.IWebhookCallbackClient"/>
    /// used for the webhook callback channel.
    public static Microsoft.Extensions.DependencyInjection.IServiceCollection AddWebhookCallbackClient(this Microsoft.Extensions.DependencyInjection.IServiceCollection services)
    {
        // A null collection fails here with ArgumentNullException instead of inside AddSingleton.
        System.ArgumentNullException.ThrowIfNull(services);
        // The lambda ignores the provider because the webhook client takes no dependencies; the
        // singleton is still created only on first resolution.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IWebhookCallbackClient>(services, _ => new global::Zensavex.Integrations.Webhooks.WebhookCallbackClient());
        return services;
    }

    /// Register the Zensavex server surface: a named
    /// <see cref="System.Net.Http.HttpClient"/> for the Zensavex server, the
    /// loopback redirect listener and the
    /// <see cref="global::Zensavex.Domain.Interfaces.IZensavexServerSecretStore"/>
    /// built on the registered credential store. The client is deliberately
    /// bare — no auth handler, caller-supplied CancellationToken per call.
    public static Microsoft.Extensions.DependencyInjection.IServiceCollection AddZensavexServerClient(this Microsoft.Extensions.DependencyInjection.IServiceCollection services, string clientVersion, System.Func<System.IServiceProvider, string> secretsRoot)
    {
        // Both checks run at registration time, so a null argument fails during startup wiring
        // rather than when a service is first resolved.
        System.ArgumentNullException.ThrowIfNull(services);
        // secretsRoot is a delegate rather than a string so the path can be computed from other
        // registered services when the secret store is first resolved; it is called once, since
        // the store is a singleton.
        System.ArgumentNullException.ThrowIfNull(secretsRoot);
        // Nothing logs this client's requests and responses (see
        // RemoveAllLoggers): they carry a session token.
        Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.RemoveAllLoggers(Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.ConfigurePrimaryHttpMessageHandler(Microsoft.Extensions.DependencyInjection.HttpClientFactoryServiceCollectionExtensions.AddHttpClient(services, "zensavex-server", client =>
        {
            // Lifetime is governed per call by its CancellationToken.
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        }), () => new System.Net.Http.SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            // Bound connection reuse: SocketsHttpHandler's default lifetime
            // is unlimited.
            PooledConnectionLifetime = System.TimeSpan.FromMinutes(5)
        }));
        // clientVersion is captured by the closure and passed unchanged to the single client
        // instance built on first resolution.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IZensavexServerClient>(services, sp => new global::Zensavex.Integrations.ZensavexServer.ZensavexServerClient(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<System.Net.Http.IHttpClientFactory>(sp), clientVersion));
        // Type mapping: the container resolves the listener's constructor parameters itself.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.ILoopbackRedirectListener, global::Zensavex.Integrations.ZensavexServer.LoopbackRedirectListener>(services);
        // GetRequiredService throws InvalidOperationException at first resolution if no
        // ICredentialStore is registered, so this store depends on AddZensavexIntegrations or
        // another ICredentialStore registration; when present, the secret store wraps that same
        // credential-store singleton.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Zensavex.Domain.Interfaces.IZensavexServerSecretStore>(services, sp => global::Zensavex.Integrations.Credentials.ZensavexServerSecretStoreFactory.Create(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::Zensavex.Domain.Interfaces.ICredentialStore>(sp), secretsRoot(sp)));
        // Returning the collection lets a host chain the calls, for example
        // services.AddZensavexIntegrations().AddZensavexServerClient(version, root), which also
        // satisfies the credential-store dependency above.
        return services;
    }
}
