/*
 * Drives the Skills screen's catalog view model through an install and a removal, over services
 * registered like the program's, with every catalog host answered by a local listener that serves
 * canned replies. The constructor registers those replies: empty directory lists, a stats file,
 * commit SHAs for two repositories, and a tree, raw file and zip for one skill. Services builds a
 * fresh provider per test on the test's own data folder, with a trash folder under the temp root.
 * One test accepts every confirmation and installs then removes a skill; the other declines and
 * checks that nothing was written.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Zensavex.Application.Services;
using Zensavex.Application.Services.SkillCatalog;
using Zensavex.Domain.Interfaces;
using Zensavex.Integrations;
using Zensavex.Tests.App.Folders;
using Zensavex.Tests.SkillCatalog;

namespace Zensavex.Tests.App.Skills;

/// <summary>
/// The Skills screen's catalog (SkillCatalogViewModel) over the catalog services as Program.cs registers them, their
/// hosts served on 127.0.0.1, and a confirm dialog that answers the way a user clicking its primary button would.
/// </summary>
public sealed class SkillCatalogScreenTests : IDisposable
{
    /// <summary>
    /// Both SHAs are 40 characters long. The commits endpoints return them and the tree, raw and
    /// zip URLs embed them, so the catalog's lookups only chain together if these values match.
    /// </summary>
    private const string OpenAiSha = "1111111111111111111111111111111111111111";
    private const string AnthropicSha = "2222222222222222222222222222222222222222";

    /// <summary>
    /// This text is served both as the raw file and inside the zip, so the listing and the
    /// installed copy agree.
    /// </summary>
    private const string SkillMd = "---\nname: pdf-tools\ndescription: Reads and fills PDF forms.\nlicense: MIT\n---\n# PDF tools\n";

    private readonly string _root = Directory.CreateTempSubdirectory("zensavex-skills-screen-").FullName;
    private readonly CatalogHostsListener _hosts = new();

    public SkillCatalogScreenTests()
    {
        _hosts.Serve("api.anthropic.com/v1/directory/plugins", "[]");
        _hosts.Serve("api.anthropic.com/v1/directory/servers", "[]");
        _hosts.Serve("storage.googleapis.com/zensavex-directory/plugin-stats.json", """{"generatedAt": null, "installsGeneratedAt": null, "byPluginKey": {}}""");
        _hosts.Serve("api.github.com/repos/openai/skills/commits/main", OpenAiSha);
        // In a $$ raw string, single braces are literal JSON and {{...}} interpolates. The tree
        // lists two blobs in one skill folder, so the install copies both files.
        _hosts.Serve($"api.github.com/repos/openai/skills/git/trees/{OpenAiSha}?recursive=1", $$"""
            {"sha": "{{OpenAiSha}}", "truncated": false, "tree": [
              {"path": "skills/.curated/pdf-tools/SKILL.md", "type": "blob", "size": 80},
              {"path": "skills/.curated/pdf-tools/run.sh", "type": "blob", "size": 20}]}
            """);
        _hosts.Serve($"raw.githubusercontent.com/openai/skills/{OpenAiSha}/skills/.curated/pdf-tools/SKILL.md", SkillMd);
        _hosts.Serve("api.github.com/repos/openai/skills", """{"stargazers_count": 5200}""");
        // The zip entries sit under a "skills-{sha}/" top folder, the layout of a GitHub source
        // archive; the install assertions show this prefix is not kept in the workspace.
        _hosts.Serve($"codeload.github.com/openai/skills/zip/{OpenAiSha}", SkillCatalogTests.Zip(
            ($"skills-{OpenAiSha}/skills/.curated/pdf-tools/SKILL.md", SkillMd),
            ($"skills-{OpenAiSha}/skills/.curated/pdf-tools/run.sh", "#!/bin/sh\necho hi\n")));
        _hosts.Serve("api.github.com/repos/anthropics/skills/commits/main", AnthropicSha);
        // The anthropics repository serves a marketplace file with no plugins.
        _hosts.Serve($"raw.githubusercontent.com/anthropics/skills/{AnthropicSha}/.claude-plugin/marketplace.json", """{"plugins": []}""");
        _hosts.Serve("api.github.com/repos/anthropics/skills", """{"stargazers_count": 30000}""");
    }

    public void Dispose()
    {
        _hosts.Dispose();
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// The cache, the provenance store and the installer all share this folder.
    /// </summary>
    private string DataRoot => Path.Combine(_root, "data");

    /// <summary>Program.cs's catalog registrations, on a data folder of the test's own and with no agent CLI installed.</summary>
    private ServiceProvider Services(ConfirmAnswers confirm)
    {
        var services = new ServiceCollection().AddLogging().AddZensavexIntegrations();
        // Points the catalog clients registered just above at the listener, so each URL served in
        // the constructor is answered locally.
        _hosts.PointCatalogClientsHere(services);
        services.AddSingleton<IAgentCatalogCli>(new SkillCatalogTests.NoAgentCli());
        services.AddSingleton(new SkillCatalogCache(DataRoot));
        services.AddSingleton(new SkillCatalogProvenanceStore(DataRoot));
        // Scoped, so each scope the view model opens through IServiceScopeFactory gets its own
        // catalog service, while the cache and stores stay singletons shared across those scopes.
        services.AddScoped<ISkillCatalogService, SkillCatalogService>();
        services.AddSingleton<IRecycleBin>(new SkillCatalogTests.TrashFolder(Path.Combine(_root, "trash")));
        // A factory registration lets the installer receive the same client, recycle bin and
        // provenance store as the rest of the provider, plus the test's data root.
        services.AddSingleton<IStandaloneSkillInstaller>(sp =>
            new StandaloneSkillInstaller(
                sp.GetRequiredService<IGitHubCatalogClient>(),
                sp.GetRequiredService<IRecycleBin>(),
                sp.GetRequiredService<SkillCatalogProvenanceStore>(),
                dataRootLayoutRoot: DataRoot));
        services.AddSingleton(confirm.Service);
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task A_skill_is_installed_from_the_catalog_into_the_workspace_and_removed_to_the_trash()
    {
        var confirm = new ConfirmAnswers();
        await using var sp = Services(confirm);
        var workspace = Path.Combine(_root, "workspace");
        Directory.CreateDirectory(workspace);
        var vm = new SkillCatalogViewModel(sp.GetRequiredService<IServiceScopeFactory>()) { ShowInstalled = true };
        // Setting the workspace is what makes workspace targets such as "skill:ws-claude"
        // available on the card.
        vm.SetWorkspace(workspace, null);

        // The row key "skill:openai:pdf-tools" combines the source repository with the skill
        // folder found in the served tree.
        await vm.RefreshAsync();
        vm.SelectedRow = vm.Rows.Single(r => r.Entry.Key == "skill:openai:pdf-tools");
        vm.Card!.Targets.Single(t => t.Option.Key == "skill:ws-claude").IsSelected = true;
        await vm.InstallCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        var installed = Path.Combine(workspace, ".claude", "skills", "pdf-tools");
        // Ordinal ordering makes the comparison independent of the order in which the file system
        // enumerates files.
        Assert.Equal(["SKILL.md", "run.sh"], Directory.GetFiles(installed).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // Exactly one confirmation is asked before the install, and its facts mention run.sh, the
        // skill's script file.
        var asked = Assert.Single(confirm.Prompts);
        Assert.Contains(asked.Facts, f => f.Text.Contains("run.sh", StringComparison.Ordinal));
        // The page shows it installed, and the card offers to remove it.
        vm.SelectedRow = vm.Rows.Single(r => r.Entry.Key == "skill:openai:pdf-tools");
        Assert.True(vm.Card!.CanRemove);

        vm.Card.Targets.Single(t => t.Option.Key == "skill:ws-claude").IsSelected = true;
        // Removal goes through the TrashFolder recycle bin, so the folder reappears under the temp
        // root's trash instead of being deleted.
        await vm.RemoveCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        Assert.False(Directory.Exists(installed));
        Assert.True(File.Exists(Path.Combine(_root, "trash", "pdf-tools", "SKILL.md")));
        // [^1] is the last recorded prompt, the removal's, which must be marked destructive.
        Assert.True(confirm.Prompts[^1].Destructive);
    }

    [Fact]
    public async Task Declining_the_confirmation_installs_nothing()
    {
        // With Answer false, every confirmation declines.
        var confirm = new ConfirmAnswers { Answer = false };
        await using var sp = Services(confirm);
        var workspace = Path.Combine(_root, "workspace");
        Directory.CreateDirectory(workspace);
        var vm = new SkillCatalogViewModel(sp.GetRequiredService<IServiceScopeFactory>());
        vm.SetWorkspace(workspace, null);

        await vm.RefreshAsync();
        vm.SelectedRow = vm.Rows.Single(r => r.Entry.Key == "skill:openai:pdf-tools");
        vm.Card!.Targets.Single(t => t.Option.Key == "skill:ws-claude").IsSelected = true;
        await vm.InstallCommand.ExecuteAsync(null);

        Assert.Single(confirm.Prompts);
        Assert.False(Directory.Exists(Path.Combine(workspace, ".claude", "skills", "pdf-tools")));
        // After the decline, the installer records no install of the entry.
        Assert.Empty(sp.GetRequiredService<IStandaloneSkillInstaller>().InstallsOf(vm.Card!.Entry));
    }

    /// <summary>
    /// The confirm dialog as a user answers it: the catalog confirmation is recorded and answered with
    /// <see cref="Answer"/>; nothing else is expected to be asked.
    /// </summary>
    private sealed class ConfirmAnswers
    {
        /// <summary>
        /// True by default, so every prompt is accepted unless a test sets otherwise.
        /// </summary>
        public bool Answer { get; init; } = true;
        public List<CatalogConfirmPrompt> Prompts { get; } = [];
        public IConfirmDialogService Service { get; }

        /// <summary>
        /// Builds an IConfirmDialogService whose every call goes to this lambda. Any method other
        /// than ConfirmCatalogActionAsync throws, so an unexpected question fails the test.
        /// </summary>
        public ConfirmAnswers() => Service = FolderPageMainWindowTests.Answering<IConfirmDialogService>.Create((method, args) =>
        {
            if (method.Name != nameof(IConfirmDialogService.ConfirmCatalogActionAsync))
                throw new InvalidOperationException("The catalog asked an unexpected question: " + method.Name);
            // The prompt is the call's first argument. It is recorded, then answered with Answer
            // while keeping the prompt's own checkbox default.
            var prompt = (CatalogConfirmPrompt)args![0]!;
            Prompts.Add(prompt);
            return Task.FromResult(new CatalogConfirmChoice(Answer, prompt.CheckboxDefault));
        });
    }
}
