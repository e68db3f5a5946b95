/*
 * Seeds a temp home with three sources: a Claude Code global config, a Claude history file and one
 * Codex rollout, each naming a different project folder. It then runs the project discovery
 * service built from the application's registrations against that home. HOME points at the temp
 * home and CODEX_HOME is cleared for the run, then both are restored. One project is made a git
 * repository and added through the repository service, so its discovered entry carries that
 * repository's id. Projects are expected newest first: the Codex rollout, then the history entry,
 * then the config entry.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.App.Services.Onboarding;
using Zensavex.Application;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Onboarding;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Tests.App.Startup;

public class ProjectDiscoveryTests
{
    [Fact]
    public async Task Recent_projects_come_from_both_agents_history_files_newest_first_and_an_added_repository_is_marked()
    {
        var root = Path.Combine(Path.GetTempPath(), "zensavex-discovery-" + Guid.NewGuid().ToString("N"));
        var home = Path.Combine(root, "home");
        var data = Path.Combine(root, "data");
        var fromConfig = Path.Combine(root, "work", "from-config");
        var fromHistory = Path.Combine(root, "work", "from-history");
        var fromCodex = Path.Combine(root, "work", "from-codex");
        foreach (var dir in new[] { home, data, fromConfig, fromHistory, fromCodex })
            Directory.CreateDirectory(dir);

        // Claude Code's global configuration and its history, and one Codex rollout, as the agents
        // write them in the user's home.
        await File.WriteAllTextAsync(Path.Combine(home, ".claude.json"),
            $$$$"""{"numStartups":3,"projects":{"{{{{fromConfig}}}}":{"lastStartTime":1767000000000,"lastSessionModified":1767000500000}}}""");
        Directory.CreateDirectory(Path.Combine(home, ".claude"));
        await File.WriteAllTextAsync(Path.Combine(home, ".claude", "history.jsonl"),
            $$$$"""{"display":"fix it","project":"{{{{fromHistory}}}}","timestamp":1767100000000}""" + "\n");
        // The rollout sits in a year/month/day folder under .codex/sessions, and the cwd in its
        // session_meta names the project.
        var day = Path.Combine(home, ".codex", "sessions", "2026", "01", "02");
        Directory.CreateDirectory(day);
        await File.WriteAllTextAsync(Path.Combine(day, "rollout-2026-01-02T10-00-00-abc.jsonl"),
            $$$$"""{"timestamp":"2026-01-02T10:00:00Z","type":"session_meta","payload":{"id":"abc","cwd":"{{{{fromCodex}}}}"}}""" + "\n");
        // Only from-history becomes a git repository, and it is the folder passed to
        // AddLocalRepositoryAsync below.
        Git(fromHistory, "init", "-q");

        var oldHome = Environment.GetEnvironmentVariable("HOME");
        var oldCodexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
        Environment.SetEnvironmentVariable("HOME", home);
        // With CODEX_HOME cleared, the Codex project is expected to be found under HOME's .codex
        // folder.
        Environment.SetEnvironmentVariable("CODEX_HOME", null);
        try
        {
            var services = new ServiceCollection();
            services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
            // The database file lives in the temp data folder. InitializeZensavexAsync below
            // prepares it before any scope uses it.
            services.AddZensavexApplication(Path.Combine(data, "zensavex.db"));
            // This registration comes after AddZensavexApplication, so it is the IAppPaths a
            // single resolve returns.
            services.AddSingleton<IAppPaths>(new TempAppPaths(data));
            ProjectHistorySources.Register(services);
            await using var provider = services.BuildServiceProvider();
            await provider.InitializeZensavexAsync();

            using var scope = provider.CreateScope();
            var added = await scope.ServiceProvider.GetRequiredService<IRepoService>().AddLocalRepositoryAsync(fromHistory);
            // The cast to the concrete type is needed to reach ScratchRoots.
            var discovery = (ProjectDiscoveryService)scope.ServiceProvider.GetRequiredService<IProjectDiscoveryService>();
            // The whole test lives under the temp folder, which the program treats as scratch space.
            discovery.ScratchRoots = [];

            var result = await discovery.FindRecentAsync();

            Assert.False(result.TimedOut);
            Assert.Equal([fromCodex, fromHistory, fromConfig], result.Projects.Select(p => p.Path));
            // The Codex project has only its rollout as a source.
            Assert.Equal(ProjectHistoryKind.Codex, Assert.Single(result.Projects[0].Sources));
            Assert.Equal(added.Id, result.Projects[1].AddedRepositoryId);
            Assert.Null(result.Projects[2].AddedRepositoryId);
            // LastUsedAt is the config's lastSessionModified, not its lastStartTime.
            Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1767000500000), result.Projects[2].LastUsedAt);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", oldHome);
            Environment.SetEnvironmentVariable("CODEX_HOME", oldCodexHome);
            // Pooled SQLite connections can keep the database file open; clearing the pools lets
            // the temp folder be deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Adds each argument to ArgumentList so none is split again, waits for git to exit, and fails
    /// the test on any nonzero exit code.
    /// </summary>
    private static void Git(string cwd, params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = cwd, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>
    /// Every root sits under the temp data folder; the subfolders are not created here.
    /// </summary>
    private sealed class TempAppPaths(string root) : IAppPaths
    {
        public string DataRoot { get; } = root;
        public string ArtifactsRoot { get; } = Path.Combine(root, "artifacts");
        public string RepositoriesRoot { get; } = Path.Combine(root, "repositories");
        public string EditorProxyPath { get; } = Path.Combine(root, "git-editor-proxy");
    }
}
