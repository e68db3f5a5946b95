/*
 * Runs the skills explorer view model over a SkillDiscoveryService whose home folders are under a
 * temp root, building one provider per test. One test pins the explorer to a worktree with
 * SetFixedProjectRoot and expects its single project skill, labeled with the given project name
 * and removable to the trash. The other writes an installed-plugins record pointing at a plugin
 * folder, then expects the plugin's skill once the plugin scope is chosen.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Services.Skills;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;

namespace Zensavex.Tests.App.Skills;

/// <summary>
/// A workspace's Repo skills tab (SkillsExplorerViewModel pinned to the worktree) over the program's skill discovery,
/// pointed at a temp home and a temp worktree.
/// </summary>
public sealed class SkillsExplorerScreenTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zensavex-repo-skills-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task A_worktree_skill_is_listed_on_its_repo_skills_tab_and_offered_for_removal()
    {
        var worktree = Path.Combine(_root, "shop-feature");
        // The skill's folder is "notes", but the row takes its name "release-notes" from the
        // frontmatter.
        Directory.CreateDirectory(Path.Combine(worktree, ".claude", "skills", "notes"));
        await File.WriteAllTextAsync(Path.Combine(worktree, ".claude", "skills", "notes", "SKILL.md"),
            "---\nname: release-notes\ndescription: Drafts release notes\n---\n# Release notes\n");
        var home = Path.Combine(_root, "home");
        var services = new ServiceCollection()
            .AddSingleton<ISkillDiscoveryService>(new SkillDiscoveryService(
                Path.Combine(home, ".claude"), Path.Combine(home, ".codex"), Path.Combine(home, ".agents", "skills")))
            .BuildServiceProvider();

        var vm = new SkillsExplorerViewModel(services.GetRequiredService<IServiceScopeFactory>());
        // The scope label uses "shop", the name passed here, rather than the folder name
        // "shop-feature".
        vm.SetFixedProjectRoot("shop", worktree);
        await vm.ActivateAsync();

        Assert.Null(vm.ErrorMessage);
        var row = Assert.Single(vm.Rows);
        Assert.Equal("release-notes", row.Name);
        Assert.Equal("Project · shop", row.ScopeLabel);
        Assert.True(row.CanRemove);
        // For a project skill, the removal plan moves the folder to the trash.
        Assert.Equal(SkillRemovalAction.MoveToTrash, row.RemovalPlan!.Action);
    }

    [Fact]
    public async Task An_installed_plugins_skill_is_listed_as_the_plugins_on_the_skills_screen()
    {
        var claudeHome = Path.Combine(_root, "home", ".claude");
        var plugin = Path.Combine(_root, "market", "plugins", "doc-tools");
        Directory.CreateDirectory(Path.Combine(plugin, "skills", "doc-writer"));
        await File.WriteAllTextAsync(Path.Combine(plugin, "skills", "doc-writer", "SKILL.md"),
            "---\nname: doc-writer\ndescription: Writes project documents\n---\n# Doc writer\n");
        Directory.CreateDirectory(Path.Combine(claudeHome, "plugins"));
        // In a $$$ raw string, single and double braces stay literal JSON, and {{{plugin}}}
        // inserts the plugin folder as installPath. The record keys the plugin as
        // "doc-tools@local-market", and the label shows only the part before "@".
        await File.WriteAllTextAsync(Path.Combine(claudeHome, "plugins", "installed_plugins.json"), $$$"""
            {"version": 2, "plugins": {"doc-tools@local-market": [
              {"scope": "user", "installPath": "{{{plugin}}}", "version": "1.0.0"}]}}
            """);
        var services = new ServiceCollection()
            .AddSingleton<ISkillDiscoveryService>(new SkillDiscoveryService(
                claudeHome, Path.Combine(_root, "home", ".codex"), Path.Combine(_root, "home", ".agents", "skills")))
            .BuildServiceProvider();

        var vm = new SkillsExplorerViewModel(services.GetRequiredService<IServiceScopeFactory>());
        await vm.ActivateAsync();
        // The plugin scope is chosen after ActivateAsync, and the rows then hold the plugin's
        // skill.
        vm.IsPluginScope = true;

        Assert.Null(vm.ErrorMessage);
        var row = Assert.Single(vm.Rows);
        Assert.Equal("doc-writer", row.Name);
        Assert.Equal("Plugin · doc-tools", row.ScopeLabel);
    }
}
