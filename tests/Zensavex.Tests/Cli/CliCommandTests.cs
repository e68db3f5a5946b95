/*
 * Runs the bundled CLI as a child process against a sandboxed data root and checks its worktree,
 * pr, status, agent-event, statusline and open commands. A test first registers a repository
 * through the app's own services. It does so either in a provider that is built and disposed
 * before the command runs, so the command executes locally, or in a started TestGui, so the
 * command is relayed to it. With --verbose, the command reports on stderr which of the two paths
 * it took. Notifications the GUI raises are caught by TaskCompletionSource handlers and awaited
 * with the shared Wait timeout.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;

namespace Zensavex.Tests.Cli;

/// <summary>
/// The <c>zensavex</c> program as a shell runs it: the executable the App bundles, its commands
/// built by RootCommandBuilder as Program builds them, on a sandboxed data root, with the GUI down or
/// with the GUI's own pipe server and dispatcher answering.
/// </summary>
public sealed class CliCommandTests
{
    /// <summary>
    /// The longest a test waits for a GUI notification after the command has returned.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Registers the repository through IRepoService in its own scope, so the CLI finds it in the
    /// database.
    /// </summary>
    private static async Task RegisterAsync(IServiceProvider services, string repository)
    {
        using var scope = services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IRepoService>().AddLocalRepositoryAsync(repository);
    }

    [Fact]
    public void The_program_is_bundled_where_the_app_looks_for_it()
    {
        // CliInstaller looks beside the app's own build output; the tests run the program from there.
        Assert.True(File.Exists(CliSandbox.BundledCli), CliSandbox.BundledCli);
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(CliSandbox.BundledCli)!, "Zensavex.dll")));
    }

    [Fact]
    public async Task Worktree_new_ls_and_rm_work_on_the_database_with_the_gui_down()
    {
        using var sandbox = new CliSandbox();
        var repo = sandbox.MakeRepository();
        // The services are disposed before the CLI runs, so nothing answers and the command
        // executes locally.
        await using (var services = await TestGui.BuildServicesAsync(sandbox))
        {
            await RegisterAsync(services, repo);
        }

        // The name is given in lower case; the branch and the folder come out as AB-12.
        var created = await sandbox.RunInAsync(repo, null, null, "worktree", "new", "ab-12", "--verbose");
        Assert.True(created.ExitCode == 0, created.Error);
        Assert.Contains("executing locally", created.Error);
        // The worktree goes beside the repository as <repository folder>-<branch>, so shop-AB-12
        // for the sandbox repository shop.
        var path = Path.Combine(Path.GetDirectoryName(repo)!, "shop-AB-12");
        Assert.Contains(path, created.Out);
        Assert.Equal("AB-12", CliSandbox.Git(path, "branch", "--show-current").Trim());

        var listed = await sandbox.RunInAsync(repo, null, null, "worktree", "ls", "--json");
        Assert.Equal(0, listed.ExitCode);
        // With --json the command prints an array of rows, each with branch and path properties.
        var rows = JsonDocument.Parse(listed.Out).RootElement.EnumerateArray().ToList();
        Assert.Contains(rows, r => r.GetProperty("branch").GetString() == "AB-12" && r.GetProperty("path").GetString() == path);

        var removed = await sandbox.RunInAsync(repo, null, null, "worktree", "rm", "AB-12");
        Assert.True(removed.ExitCode == 0, removed.Error);
        Assert.False(Directory.Exists(path));
    }

    [Fact]
    public async Task Worktree_new_and_rm_are_relayed_to_the_running_gui()
    {
        using var sandbox = new CliSandbox();
        var repo = sandbox.MakeRepository();
        await using var gui = await TestGui.StartAsync(sandbox);
        await RegisterAsync(gui.Services, repo);

        var created = await sandbox.RunInAsync(repo, null, null, "worktree", "new", "feature/login", "--verbose");
        Assert.True(created.ExitCode == 0, created.Error);
        Assert.Contains("relayed via IPC", created.Error);
        // The slash in feature/login becomes a hyphen in the folder name.
        var path = Path.Combine(Path.GetDirectoryName(repo)!, "shop-feature-login");
        Assert.True(Directory.Exists(path));

        var removed = await sandbox.RunInAsync(repo, null, null, "worktree", "rm", "feature/login", "--verbose");
        Assert.True(removed.ExitCode == 0, removed.Error);
        Assert.Contains("relayed via IPC", removed.Error);
        Assert.False(Directory.Exists(path));
    }

    [Fact]
    public async Task A_worktree_the_gui_makes_comes_back_with_its_head_and_refreshes_the_gui_list()
    {
        using var sandbox = new CliSandbox();
        var repo = sandbox.MakeRepository();
        await using var gui = await TestGui.StartAsync(sandbox);
        await RegisterAsync(gui.Services, repo);
        var refreshed = 0;
        // Counts RepositoriesChanged events, to show that a worktree made through the GUI
        // refreshes its list exactly once.
        gui.Services.GetRequiredService<IRepositoryListChangeNotifier>().RepositoriesChanged += (_, _) => refreshed++;

        var created = await sandbox.RunInAsync(repo, null, null, "worktree", "new", "feature/head", "--json");

        Assert.True(created.ExitCode == 0, created.Error);
        var head = JsonDocument.Parse(created.Out).RootElement.GetProperty("head").GetString();
        // head must be a full 40-character hexadecimal commit id.
        Assert.Matches("^[0-9a-f]{40}$", head);
        Assert.Equal(1, refreshed);
    }

    [Fact]
    public async Task Worktree_rm_of_an_unknown_name_exits_1()
    {
        using var sandbox = new CliSandbox();
        var repo = sandbox.MakeRepository();
        await using (var services = await TestGui.BuildServicesAsync(sandbox))
        {
            await RegisterAsync(services, repo);
        }

        var removed = await sandbox.RunInAsync(repo, null, null, "worktree", "rm", "nothing-here");
        Assert.Equal(1, removed.ExitCode);
        Assert.Contains("No worktree matches 'nothing-here'", removed.Error);
    }

    [Fact]
    public async Task Agent_event_forwards_the_hook_json_to_the_gui_and_never_fails()
    {
        using var sandbox = new CliSandbox();
        const string hook = """{"cwd":"/work/shop","session_id":"sess-1","hook_event_name":"Notification","message":"Claude needs your permission"}""";

        // Nobody listening: the agent's hook still succeeds.
        var alone = await sandbox.RunInAsync(sandbox.Root, hook, null, "agent-event", "--event", "waiting");
        // Exit 0 even though nothing received the event.
        Assert.Equal(0, alone.ExitCode);

        await using var gui = await TestGui.StartAsync(sandbox);
        // RunContinuationsAsynchronously stops the GUI-side handler from running the test's
        // continuation inline.
        var seen = new TaskCompletionSource<AgentStatusEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        gui.Services.GetRequiredService<IAgentStatusNotifier>().AgentStatusChanged += (_, e) => seen.TrySetResult(e);

        // An unknown extra flag is passed to show that agent-event tolerates hook arguments it
        // does not know.
        var sent = await sandbox.RunInAsync(sandbox.Root, hook, null, "agent-event", "--event", "waiting", "--agent", "claude", "--some-hook-flag");
        Assert.Equal(0, sent.ExitCode);
        // WaitAsync bounds the wait, so an event that never arrives fails the test instead of
        // hanging it.
        var e = await seen.Task.WaitAsync(Wait);
        Assert.Equal(AgentEventKind.Waiting, e.Kind);
        Assert.Equal("/work/shop", e.Cwd);
        Assert.Equal("sess-1", e.SessionId);
        Assert.Equal("Claude needs your permission", e.Message);
    }

    [Fact]
    public async Task Statusline_prints_the_line_and_hands_the_usage_to_the_gui()
    {
        using var sandbox = new CliSandbox();
        await using var gui = await TestGui.StartAsync(sandbox);
        var seen = new TaskCompletionSource<AgentUsageUpdate>(TaskCreationOptions.RunContinuationsAsynchronously);
        gui.Services.GetRequiredService<IAgentUsageNotifier>().UsageChanged += (_, e) => seen.TrySetResult(e);
        const string status = """
            {"cwd":"/work/shop","session_id":"sess-2","model":{"id":"claude-opus-4","display_name":"Opus"},
             "context_window":{"total_input_tokens":52000,"context_window_size":200000,"used_percentage":26},
             "exceeds_200k_tokens":false,"cost":{"total_cost_usd":0.42},"version":"2.1.0"}
            """;

        // The status JSON comes in on stdin. The line goes to stdout, and the usage values go to
        // the GUI's notifier.
        var result = await sandbox.RunInAsync(sandbox.Root, status, null, "statusline");

        Assert.Equal(0, result.ExitCode);
        Assert.Contains("Opus", result.Out);
        var usage = await seen.Task.WaitAsync(Wait);
        Assert.Equal("sess-2", usage.SessionId);
        Assert.Equal(52000, usage.ContextTotalInputTokens);
        Assert.Equal(0.42, usage.CostUsd);
        Assert.Equal("2.1.0", usage.Version);
    }

    [Fact]
    public async Task Status_reports_the_registered_repository_and_its_worktrees()
    {
        using var sandbox = new CliSandbox();
        var repo = sandbox.MakeRepository();
        await using (var services = await TestGui.BuildServicesAsync(sandbox))
        {
            await RegisterAsync(services, repo);
        }

        var result = await sandbox.RunInAsync(repo, null, null, "status");

        Assert.True(result.ExitCode == 0, result.Error);
        Assert.Contains("shop", result.Out);
        Assert.Contains(repo, result.Out);
        Assert.Contains("Open pull requests for you: 0", result.Out);
    }

    [Fact]
    public async Task Pr_list_reads_the_repository_of_the_current_directory()
    {
        using var sandbox = new CliSandbox();
        var repo = sandbox.MakeRepository();
        await using (var services = await TestGui.BuildServicesAsync(sandbox))
        {
            await RegisterAsync(services, repo);
        }

        var listed = await sandbox.RunInAsync(repo, null, null, "pr", "list");
        Assert.True(listed.ExitCode == 0, listed.Error);
        Assert.Contains("(no open pull requests)", listed.Out);

        // Outside every registered repository there is nothing to list.
        var outside = await sandbox.RunInAsync(sandbox.Home, null, null, "pr", "list");
        Assert.Equal(1, outside.ExitCode);
        Assert.Contains("not inside any registered repository", outside.Error);
    }

    [Fact]
    public async Task Pr_create_without_an_account_for_the_repository_says_so()
    {
        using var sandbox = new CliSandbox();
        var repo = sandbox.MakeRepository();
        await using (var services = await TestGui.BuildServicesAsync(sandbox))
        {
            await RegisterAsync(services, repo);
        }

        var created = await sandbox.RunInAsync(repo, null, null, "worktree", "new", "feature/login");
        Assert.True(created.ExitCode == 0, created.Error);
        var worktree = Path.Combine(Path.GetDirectoryName(repo)!, "shop-feature-login");

        // Run inside the worktree, pr create resolves to its repository shop, which has no account
        // bound.
        var result = await sandbox.RunInAsync(worktree, null, null, "pr", "create", "--title", "Add login");

        Assert.Equal(1, result.ExitCode);
        Assert.Contains("No integration account is bound to shop", result.Error);
    }

    [Fact]
    public async Task Pr_checkout_and_merge_of_an_unknown_pull_request_exit_1()
    {
        using var sandbox = new CliSandbox();
        var repo = sandbox.MakeRepository();
        await using (var services = await TestGui.BuildServicesAsync(sandbox))
        {
            await RegisterAsync(services, repo);
        }

        // checkout looks a pull request up by id, and merge by URL; both exit 1 when nothing
        // matches.
        var checkout = await sandbox.RunInAsync(repo, null, null, "pr", "checkout", "77");
        Assert.Equal(1, checkout.ExitCode);
        Assert.Contains("No PR with id '77'", checkout.Error);

        var merge = await sandbox.RunInAsync(repo, null, null, "pr", "merge", "https://github.com/acme/shop/pull/77", "--strategy", "squash");
        Assert.Equal(1, merge.ExitCode);
        Assert.Contains("No PR matches URL", merge.Error);
    }

    [Fact]
    public async Task Open_asks_the_gui_to_continue_the_session_in_its_terminal()
    {
        using var sandbox = new CliSandbox();
        await using var gui = await TestGui.StartAsync(sandbox);
        var seen = new TaskCompletionSource<SessionOpenRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
        gui.Services.GetRequiredService<ISessionOpenNotifier>().SessionOpenRequested += (_, e) => seen.TrySetResult(e);

        // The session id comes from the environment variable set here, not from an argument; --cwd
        // supplies the directory.
        var result = await sandbox.RunInAsync(sandbox.Root, null,
            new Dictionary<string, string> { ["CLAUDE_CODE_SESSION_ID"] = "sess-3" }, "open", "--cwd", sandbox.Home);

        Assert.True(result.ExitCode == 0, result.Error);
        var request = await seen.Task.WaitAsync(Wait);
        Assert.Equal(sandbox.Home, request.Cwd);
        Assert.Equal("sess-3", request.SessionId);
    }

    [Fact]
    public async Task A_bad_value_fails_the_parse_with_the_code_of_its_command()
    {
        using var sandbox = new CliSandbox();

        // The run protocol's commands fail a parse with 2 …
        var run = await sandbox.RunAsync("run", "step", "update");
        Assert.Equal(2, run.ExitCode);
        var automation = await sandbox.RunAsync("automation", "runs", "--bogus");
        Assert.Equal(2, automation.ExitCode);

        // … the others keep the parser's own code.
        var merge = await sandbox.RunAsync("pr", "merge", "12", "--strategy", "fast-forward");
        // An invalid merge strategy gets the parser's code 1, unlike the run and automation
        // commands above, which get 2.
        Assert.Equal(1, merge.ExitCode);
        Assert.Contains("Invalid merge strategy 'fast-forward'", merge.Error);
    }
}
