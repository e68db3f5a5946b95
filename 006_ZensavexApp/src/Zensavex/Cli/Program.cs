/*
 * Runs the zensavex CLI over a service provider that builds the full host only when a command
 * needs more than the directly held services. Building the host creates the data folders, points
 * Serilog at rolling log files, registers application services and initializes them before any
 * command uses them. Ctrl+C cancels the shared token. The exit code is 130 for cancellation, 2 for
 * an unhandled failure, or otherwise the command's own result.
 */
using Zensavex.Application;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Cli.Commands;
using Zensavex.Cli.Ipc;
using Zensavex.Diagnostics;
using Zensavex.Domain;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Zensavex.Cli;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var lifetime = new CancellationTokenSource();
        void OnCancelKeyPress(object? sender, ConsoleCancelEventArgs e)
        {
            // Setting Cancel keeps the runtime from ending the process at once, so commands see
            // the cancelled token and the finally block can still dispose the host and flush logs.
            e.Cancel = true;
            lifetime.Cancel();
        }

        Console.CancelKeyPress += OnCancelKeyPress;

        // Assigned only inside the host factory, so it stays null, and nothing is disposed, when
        // no command needed the host.
        IHost? host = null;
        var serviceProvider = new CliServiceProvider(
            new NamedPipeGuiClient(),
            new AppLauncher(),
            hostFactory: () =>
            {
                host = BuildHost(args);
                return host.Services;
            },
            reporting: CliServiceProvider.DefaultReporting);
        // With the default handler off, exceptions reach the catch blocks below instead of being
        // printed by System.CommandLine.
        var invocationConfiguration = new System.CommandLine.InvocationConfiguration
        {
            EnableDefaultExceptionHandler = false,
        };

        try
        {
            return await RootCommandBuilder
                .InvokeAsync(
                    RootCommandBuilder.Build(serviceProvider),
                    args,
                    invocationConfiguration,
                    lifetime.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // 130 is the usual shell status for a process stopped by Ctrl+C (128 plus SIGINT's 2).
            // Cancellations without Ctrl+C fall to the generic handler.
            return 130;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "zensavex CLI failed");
            // The console line goes through RedactText, while the full exception goes to the log.
            await Console.Error.WriteLineAsync(
                GitUrlSecurity.RedactText($"zensavex: {ex.Message}")).ConfigureAwait(false);
            return 2;
        }
        finally
        {
            host?.Dispose();
            await Log.CloseAndFlushAsync().ConfigureAwait(false);
        }
    }

    private static IHost BuildHost(string[] args)
    {
        var dataRoot = CliPaths.GetDefaultDataDirectory();
        // The data root and logs folder are created before the logger is configured, so the first
        // file sink has a place to write.
        Directory.CreateDirectory(dataRoot);
        Directory.CreateDirectory(DataRootLayout.Logs(dataRoot));
        var paths = new CliPaths(dataRoot);
        Directory.CreateDirectory(paths.ArtifactsRoot);
        Directory.CreateDirectory(paths.RepositoriesRoot);
        var dbPath = Path.Combine(dataRoot, "state.db");

        var diagnosticLogPath = Path.Combine(DataRootLayout.Logs(dataRoot), "zensavex-cli-.log");

        // Duplicate local diagnostics to the normalized event log under a distinct prefix.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Warning()
            .WriteTo.File(
                new RedactingLogFormatter(),
                diagnosticLogPath,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                retainedFileTimeLimit: TimeSpan.FromDays(7))
            .WriteTo.File(
                new DiagnosticEventFormatter(),
                Path.Combine(DataRootLayout.Events(dataRoot), "cli-.jsonl"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                retainedFileTimeLimit: TimeSpan.FromDays(9))
            .CreateLogger();

        var host = Microsoft.Extensions.Hosting.Host
            .CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureAppConfiguration((_, cfg) =>
            {
                DisableConfigFileWatching(cfg);
            })
            .UseSerilog()
            .ConfigureServices((_, services) =>
            {
                // GetEnvironmentVariable gives null when the variable is unset.
                services.AddZensavexApplication(dbPath, Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"));
                services.AddSingleton<IAppPaths>(paths);
                services.AddSingleton<AppFacts>(CliBuildInfo.AppFacts);
                services.AddSingleton<IEventLogService, EventLogService>();
                services.AddSingleton<IAppLauncher, AppLauncher>();
                services.AddSingleton<IGuiClient>(sp =>
                {
                    var launcher = sp.GetRequiredService<IAppLauncher>();
                    return new NamedPipeGuiClient(launcher: launcher);
                });

                // This is registered after AddZensavexApplication, and the container resolves the
                // last registration, so on macOS a single ICredentialStore lookup returns this
                // store.
                if (OperatingSystem.IsMacOS())
                {
                    services.AddSingleton<ICredentialStore, IpcCredentialStore>();
                }
            })
            .Build();

        // The host factory is synchronous, so this blocks until initialization finishes, and a
        // failure propagates out of the first service lookup that built the host.
        host.Services.InitializeZensavexAsync(CancellationToken.None).GetAwaiter().GetResult();
        return host;
    }

    /// <summary>
    /// Turns off reload on change for each file-based configuration source, so this short-lived
    /// process sets up no file watchers.
    /// </summary>
    internal static void DisableConfigFileWatching(IConfigurationBuilder cfg)
    {
        foreach (var source in cfg.Sources.OfType<FileConfigurationSource>())
        {
            source.ReloadOnChange = false;
        }
    }
}
