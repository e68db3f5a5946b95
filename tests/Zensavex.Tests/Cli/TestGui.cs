using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zensavex.App.Services;
using Zensavex.App.Services.Ipc;
using Zensavex.Application;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Tests.Cli;

/// <summary>
/// The GUI's side of the pipe, in the test: the App's own <see cref="NamedPipeIpcServer"/> and
/// dispatcher over the Application's services on the sandbox's data root (as the App's Program
/// registers them), serving the socket the sandboxed program connects to. Tests add the ports a
/// command reaches that the Application does not provide itself.
/// </summary>
internal sealed class TestGui : IAsyncDisposable
{
    private readonly ServiceProvider _services;
    private readonly NamedPipeIpcServer _server;

    private TestGui(ServiceProvider services, NamedPipeIpcServer server)
    {
        _services = services;
        _server = server;
    }

    public IServiceProvider Services => _services;

    public static async Task<TestGui> StartAsync(CliSandbox sandbox, Action<IServiceCollection>? configure = null)
    {
        var provider = await BuildServicesAsync(sandbox, configure);
        var server = new NamedPipeIpcServer(provider, NullLogger<NamedPipeIpcServer>.Instance, sandbox.PipePath);
        // The first listening socket is opened before StartAsync returns.
        await server.StartAsync(CancellationToken.None);
        return new TestGui(provider, server);
    }

    /// <summary>The Application's services on the sandbox's database, migrated; shared with the CLI.</summary>
    public static async Task<ServiceProvider> BuildServicesAsync(CliSandbox sandbox, Action<IServiceCollection>? configure = null)
    {
        Directory.CreateDirectory(sandbox.DataRoot);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddZensavexApplication(sandbox.DatabasePath);
        services.AddSingleton<IAppPaths>(new AppPaths(sandbox.DataRoot));
        configure?.Invoke(services);
        var provider = services.BuildServiceProvider();
        await provider.InitializeZensavexAsync();
        return provider;
    }

    public async ValueTask DisposeAsync()
    {
        await _server.StopAsync(CancellationToken.None);
        _server.Dispose();
        await _services.DisposeAsync();
    }
}
