/*
 * Checks the rows McpServersViewModel builds from a real McpConfigReader. Its McpReaderEnvironment
 * points the home, managed, codex and opencode locations at folders under a temp root. Each test
 * writes JSON config files, builds a service provider that holds only the reader, and loads the
 * view model. The asserts cover the rows' names, targets, the names of secrets without their
 * values, and whether each server is enabled or waiting. The temp root is removed on Dispose.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Services.Mcp;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;

namespace Zensavex.Tests.App.Skills;

/// <summary>
/// The Skills screen's MCP servers list (McpServersViewModel) over the program's MCP reader, pointed at a temp home
/// and a temp workspace.
/// </summary>
public sealed class McpServersScreenTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own temp directory.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("zensavex-mcp-").FullName;

    public void Dispose()
    {
        // IOException is swallowed so a file still locked at cleanup does not fail the test. Other
        // exceptions still propagate.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task A_workspace_server_is_listed_with_the_names_of_its_secrets_and_never_their_values()
    {
        var home = Path.Combine(_root, "home");
        Directory.CreateDirectory(home);
        var workspace = Path.Combine(_root, "workspace");
        Directory.CreateDirectory(workspace);
        // One stdio server with a secret in env and one HTTP server with a secret in a header.
        // Both values contain the word secret, which the last assert looks for.
        await File.WriteAllTextAsync(Path.Combine(workspace, ".mcp.json"), """
            {"mcpServers": {
              "tracker": {"command": "npx", "args": ["-y", "tracker-mcp"], "env": {"TRACKER_TOKEN": "tok-secret-123"}},
              "docs": {"type": "http", "url": "https://docs.example.test/mcp", "headers": {"Authorization": "Bearer hdr-secret-456"}}
            }}
            """);
        // The managed folder is never created in this test, and the last constructor argument is
        // null.
        var env = new McpReaderEnvironment(home, Path.Combine(_root, "managed"), Path.Combine(home, ".codex"),
            Path.Combine(home, ".config", "opencode"), null);
        // The view model gets only the scope factory and resolves the reader through a scope on
        // each load.
        var services = new ServiceCollection()
            .AddSingleton<IMcpConfigReader>(new McpConfigReader(env, null, null))
            .BuildServiceProvider();

        var vm = new McpServersViewModel(services.GetRequiredService<IServiceScopeFactory>());
        // The workspace is set before LoadAsync so that the workspace's .mcp.json is part of the
        // load.
        vm.SetWorkspace(workspace);
        await vm.LoadAsync();

        Assert.Null(vm.ErrorMessage);
        var rows = vm.Items.OfType<McpServerRowViewModel>().ToDictionary(r => r.Name);
        // Ordinal ordering makes the comparison independent of the dictionary's key order.
        Assert.Equal(["docs", "tracker"], rows.Keys.Order(StringComparer.Ordinal));
        Assert.Equal("npx", rows["tracker"].Target);
        Assert.Contains("TRACKER_TOKEN", rows["tracker"].KeysText);
        Assert.Contains("Authorization", rows["docs"].KeysText);
        // A project's servers wait for the user's approval in Claude before they run.
        Assert.All(rows.Values, r => Assert.False(r.IsActive));
        Assert.All(rows.Values, r => Assert.Equal("Waiting for approval", r.StateText));
        // Joins every displayed text of every row, so one check covers all fields for the two
        // secret values.
        var shown = string.Join("\n", rows.Values.SelectMany(r => new[] { r.Name, r.Target, r.KeysText, r.StateText, r.SourceHint }));
        Assert.DoesNotContain("secret", shown, StringComparison.Ordinal);
    }

    [Fact]
    public async Task A_user_server_from_the_home_claude_json_is_listed_as_enabled()
    {
        var home = Path.Combine(_root, "home");
        Directory.CreateDirectory(home);
        await File.WriteAllTextAsync(Path.Combine(home, ".claude.json"), """
            {"mcpServers": {"files": {"type": "stdio", "command": "npx", "args": ["-y", "files-mcp"]}}}
            """);
        // With no workspace set, the single server from the home .claude.json comes back enabled
        // and active. The managed folder does not exist here.
        var row = Assert.Single(await MachineRowsAsync(home, Path.Combine(_root, "managed")));
        Assert.Equal("Enabled", row.StateText);
        Assert.True(row.IsActive);
    }

    [Fact]
    public async Task A_readable_managed_list_leaves_a_user_server_enabled_beside_the_managed_one()
    {
        var home = Path.Combine(_root, "home");
        var managed = Path.Combine(_root, "managed");
        Directory.CreateDirectory(home);
        Directory.CreateDirectory(managed);
        await File.WriteAllTextAsync(Path.Combine(home, ".claude.json"), """
            {"mcpServers": {"files": {"type": "stdio", "command": "npx"}}}
            """);
        // Both the home and managed files exist here. The test expects the readable managed list
        // to leave the user's own server enabled and to add its own enabled row.
        await File.WriteAllTextAsync(Path.Combine(managed, "managed-mcp.json"), """
            {"mcpServers": {"company": {"type": "stdio", "command": "company-mcp"}}}
            """);
        var rows = (await MachineRowsAsync(home, managed)).ToDictionary(r => r.Name);
        Assert.Equal("Enabled", rows["files"].StateText);
        Assert.Equal("Enabled", rows["company"].StateText);
    }

    /// <summary>The list's rows with no workspace open, read from the given home and managed folders.</summary>
    private async Task<List<McpServerRowViewModel>> MachineRowsAsync(string home, string managed)
    {
        // Same environment as the workspace test but with the managed path supplied by the caller,
        // and no workspace is set before LoadAsync.
        var env = new McpReaderEnvironment(home, managed, Path.Combine(home, ".codex"),
            Path.Combine(home, ".config", "opencode"), null);
        var services = new ServiceCollection()
            .AddSingleton<IMcpConfigReader>(new McpConfigReader(env, null, null))
            .BuildServiceProvider();

        var vm = new McpServersViewModel(services.GetRequiredService<IServiceScopeFactory>());
        await vm.LoadAsync();
        return vm.Items.OfType<McpServerRowViewModel>().ToList();
    }
}
