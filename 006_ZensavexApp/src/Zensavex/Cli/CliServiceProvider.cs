/*
 * Answers service requests for the CLI. The GUI client, launcher, problem-report factory,
 * automation context and scope factory come straight from fields, so asking for them never builds
 * the full host. Any other type builds the host through the supplied factory on first use and is
 * resolved from it. Scopes come from the host's own scope factory, so asking for a scope also
 * builds the host.
 */
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Application.Services.Diagnostics.Scrubbing;
using Zensavex.Cli.Ipc;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Zensavex.Cli;

/// <summary>
/// Builds the Zensavex host on first use so the CLI stays fast for GUI-proxied commands.
/// </summary>
internal sealed class CliServiceProvider : IServiceProvider
{
    private IGuiClient _guiClient;
    private IAppLauncher _appLauncher;
    private readonly LazyScopeFactory _scopeFactory;
    private readonly Func<IProblemReportService> _reporting;
    private readonly CliAutomationContext _automation;

    public CliServiceProvider(
        IGuiClient guiClient,
        IAppLauncher appLauncher,
        Func<IServiceProvider> hostFactory,
        Func<IProblemReportService>? reporting = null,
        CliAutomationContext? automation = null)
    {
        _guiClient = guiClient;
        _appLauncher = appLauncher;
        _scopeFactory = new LazyScopeFactory(hostFactory);
        _reporting = reporting ?? DefaultReporting;
        _automation = automation ?? CliAutomationContext.Default;
    }

    /// <summary>
    /// Builds reporting from the default data directory and the CLI build facts alone, so it works
    /// without the host.
    /// </summary>
    internal static IProblemReportService DefaultReporting() =>
        ProblemReporting.Create(CliPaths.GetDefaultDataDirectory(), CliBuildInfo.AppFacts);

    internal bool HostBuilt => _scopeFactory.HostBuilt;

    public object? GetService(Type serviceType)
    {
        if (serviceType == typeof(IGuiClient))
        {
            return _guiClient;
        }

        if (serviceType == typeof(IAppLauncher))
        {
            return _appLauncher;
        }

        if (serviceType == typeof(IServiceScopeFactory))
        {
            return _scopeFactory;
        }

        if (serviceType == typeof(Func<IProblemReportService>))
        {
            return _reporting;
        }

        if (serviceType == typeof(CliAutomationContext))
        {
            return _automation;
        }

        return _scopeFactory.Host.GetService(serviceType);
    }

    private sealed class LazyScopeFactory : IServiceScopeFactory
    {
        private readonly Lazy<IServiceProvider> _host;

        public LazyScopeFactory(Func<IServiceProvider> hostFactory)
        {
            // ExecutionAndPublication runs the factory at most once, even under concurrent calls.
            // If the factory throws, Lazy caches that exception and rethrows it on every later
            // access.
            _host = new Lazy<IServiceProvider>(hostFactory, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        /// <summary>
        /// Stays false until the factory has returned a value.
        /// </summary>
        public bool HostBuilt => _host.IsValueCreated;

        public IServiceProvider Host => _host.Value;

        public IServiceScope CreateScope() => Host.GetRequiredService<IServiceScopeFactory>().CreateScope();
    }
}
