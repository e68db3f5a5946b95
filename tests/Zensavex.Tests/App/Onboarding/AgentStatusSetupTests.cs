using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.App.Services;
using Zensavex.App.Services.Onboarding;
using Zensavex.App.Services.Telemetry;
using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Application;
using Zensavex.Application.Services;
using Zensavex.Domain.Interfaces;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.App.Onboarding;

/// <summary>
/// The onboarding agents step over the program's services, in a temp HOME whose PATH holds the
/// stand-in agent CLIs (stubs/agent-cli).
/// </summary>
public class AgentStatusSetupTests
{
    private static string StubsAgentCli()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "agent-cli")))
            dir = dir.Parent;
        return Path.Combine(dir!.FullName, "stubs", "agent-cli");
    }

    [Fact]
    public async Task Continuing_with_status_ticked_installs_the_claude_plugin_whose_hooks_report_to_zensavex()
    {
        var root = Path.Combine(Path.GetTempPath(), "zensavex-status-setup-" + Guid.NewGuid().ToString("N"));
        var home = Path.Combine(root, "home");
        // A home as a desktop session has it: the data root (where the bundled plugin is written)
        // lives under its config folder.
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        var saved = new[] { "HOME", "PATH", "CLAUDE_CONFIG_DIR", "CODEX_HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "SHELL" }
            .ToDictionary(n => n, Environment.GetEnvironmentVariable);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("PATH", StubsAgentCli() + Path.PathSeparator + "/usr/bin:/bin");
        foreach (var name in new[] { "CLAUDE_CONFIG_DIR", "CODEX_HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "SHELL" })
            Environment.SetEnvironmentVariable(name, null);
        // The step links the zensavex command in /usr/local/bin to this build; a link the test made goes with it.
        var linkedBefore = new FileInfo("/usr/local/bin/zensavex").LinkTarget is not null;
        try
        {
            // The services the agents step reaches, registered as Program registers them.
            var services = new ServiceCollection();
            services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
            services.AddZensavexApplication(Path.Combine(root, "zensavex.db"));
            services.AddSingleton<IAppPaths>(new AppCoreHost.TempAppPaths(root));
            services.AddSingleton<ICliInstaller, CliInstaller>();
            services.AddSingleton<IClaudeCodePluginService, ClaudeCodePluginService>();
            services.AddSingleton<IOpenCodePluginService, OpenCodePluginService>();
            services.AddSingleton(sp => new LoginShellEnvironment(sp.GetRequiredService<ILogger<LoginShellEnvironment>>()));
            AgentStatusOperations.Register(services);
            services.AddSingleton(sp => new AgentCliPresence(sp.GetRequiredService<LoginShellEnvironment>()));
            services.AddSingleton<AgentCliVersionProbe>();
            services.AddSingleton<AgentSignInProbe>();
            await using var provider = services.BuildServiceProvider();
            await provider.InitializeZensavexAsync();
            var scopes = provider.GetRequiredService<IServiceScopeFactory>();

            var runner = new AgentStatusSetupRunner(scopes, _ => Task.CompletedTask);
            var agents = new OnboardingAgentsViewModel(OnboardingDialogMode.Setup, scopes, runner);
            OnboardingScreenResult? result = null;
            agents.Completed += r => result = r;

            await agents.ActivateAsync();
            Assert.Null(agents.LoadError);
            Assert.Equal("claude", agents.DefaultKind);

            await agents.ContinueCommand.ExecuteAsync(null);
            await runner.StatusSetupTask;

            Assert.Equal("claude", Assert.IsType<OnboardingScreenResult.AgentChosen>(result).AgentKind);
            Assert.True(runner.ProgressFor("claude") == AgentStatusProgress.On, runner.MessageFor("claude"));

            // Claude Code lists the plugin at user scope, and the plugin it points at carries the
            // hooks that report the session's status through the zensavex command.
            using var installed = JsonDocument.Parse(await File.ReadAllTextAsync(
                Path.Combine(home, ".claude", "plugins", "installed_plugins.json")));
            var install = installed.RootElement.GetProperty("plugins").GetProperty("zensavex-status@zensavex")[0];
            Assert.Equal("user", install.GetProperty("scope").GetString());
            var hooks = await File.ReadAllTextAsync(Path.Combine(install.GetProperty("installPath").GetString()!, "hooks", "hooks.json"));
            Assert.Contains("zensavex agent-event --event started --agent claude", hooks);

            // The decision is recorded, so the next launch does not offer the setup again.
            using var scope = scopes.CreateScope();
            var record = AgentStatusSetupRecord.Parse(await scope.ServiceProvider.GetRequiredService<ISettingsService>()
                .GetAsync(SettingsKeys.AgentStatusSetup("claude")));
            Assert.Equal(AgentStatusSetupState.Installed, record?.State);
            Assert.True(await AgentStatusSetupGate.HoldsAsync(scope.ServiceProvider.GetRequiredService<ISettingsService>(), "claude"));
        }
        finally
        {
            foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
            if (!linkedBefore && new FileInfo("/usr/local/bin/zensavex").LinkTarget is not null) File.Delete("/usr/local/bin/zensavex");
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }
}
