/*
 * Runs the skill catalog end to end against fake catalog hosts. The constructor registers every
 * document a plain refresh needs with the loopback listener, and each test adds any archive it
 * installs from. Services() builds the same registrations for each test, and the tests resolve the
 * scoped catalog service through a scope of their own. The caches, provenance store and staging
 * all live under one temp folder, and Dispose stops the listener and deletes that folder. The last
 * fact exercises the MCP install-line parser directly and needs no network.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;
using Zensavex.Application.Services.SkillCatalog;
using Zensavex.Domain.Interfaces;
using Zensavex.Integrations;

namespace Zensavex.Tests.SkillCatalog;

/// <summary>
/// The skill catalog as the GUI wires it (Program.cs: the catalog caches and provenance store on
/// a data folder, the scoped SkillCatalogService, the StandaloneSkillInstaller), on the
/// Integrations catalog clients, whose hosts are served by a listener on 127.0.0.1.
/// </summary>
public sealed class SkillCatalogTests : IDisposable
{
    /// <summary>
    /// The commits/main documents return these as plain bodies, and the tree, raw-file and zip
    /// paths below are keyed on the same values, so each fake document sits at the commit the shelf
    /// reports.
    /// </summary>
    private const string OpenAiSha = "1111111111111111111111111111111111111111";
    private const string AnthropicSha = "2222222222222222222222222222222222222222";

    /// <summary>
    /// A fresh temp root per test instance, holding the data folder, the project's skills folder
    /// and the trash; Dispose deletes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("zensavex-catalog-").FullName;
    /// <summary>
    /// Each instance owns its own listener, so FailAll set by one test never reaches another.
    /// </summary>
    private readonly CatalogHostsListener _hosts = new();

    public SkillCatalogTests()
    {
        // Keys are host followed by path and query, with the leading slash removed, the same form
        // the listener looks up; an empty plugin list leaves the directory with servers only.
        _hosts.Serve("api.anthropic.com/v1/directory/plugins", "[]");
        // The array order differs from the "order" values, so the first test's Asana, Linear,
        // Stripe ordering comes from those values. Asana uses sse, Linear http, and Stripe's
        // command starts with a comment line and holds a placeholder key.
        _hosts.Serve("api.anthropic.com/v1/directory/servers", """
            [
              {"id": "linear", "name": "Linear", "description": "Issues", "author": "Linear", "serverLabel": "mcp.linear.app",
               "claudeCodeCommand": "claude mcp add --transport http linear https://mcp.linear.app/mcp", "popularityRank": 2,
               "popularityScore": 900, "verifiedTier": "anthropic", "worksWith": [], "documentationUrl": "https://linear.app/docs", "order": 2},
              {"id": "asana", "name": "Asana", "description": "Tasks", "author": "Asana", "serverLabel": "mcp.asana.com",
               "claudeCodeCommand": "claude mcp add --transport sse asana https://mcp.asana.com/sse", "popularityRank": 1,
               "popularityScore": 1000, "verifiedTier": "partner", "worksWith": [], "documentationUrl": "https://asana.com/docs", "order": 1},
              {"id": "stripe", "name": "Stripe", "description": "Payments", "author": "Stripe", "serverLabel": "stripe",
               "claudeCodeCommand": "# Needs your secret key\nclaude mcp add stripe -e STRIPE_KEY=<your key> -- npx -y @stripe/mcp", "popularityRank": 3,
               "popularityScore": 10, "verifiedTier": "partner", "worksWith": [], "documentationUrl": "https://stripe.com/docs", "order": 3}
            ]
            """);
        // A stats document with no plugins, so no entry gets install counts from here.
        _hosts.Serve("storage.googleapis.com/zensavex-directory/plugin-stats.json", """{"generatedAt": null, "installsGeneratedAt": null, "byPluginKey": {}}""");

        // The body is the bare SHA, which the tree and raw paths below reuse.
        _hosts.Serve("api.github.com/repos/openai/skills/commits/main", OpenAiSha);
        // The "?recursive=1" query is part of the key. The .system skill is listed too, yet the
        // first test expects only the curated pdf-tools skill as an entry.
        _hosts.Serve($"api.github.com/repos/openai/skills/git/trees/{OpenAiSha}?recursive=1", $$"""
            {"sha": "{{OpenAiSha}}", "truncated": false, "tree": [
              {"path": "skills/.curated/pdf-tools/SKILL.md", "type": "blob", "size": 80},
              {"path": "skills/.curated/pdf-tools/run.sh", "type": "blob", "size": 20},
              {"path": "skills/.system/other/SKILL.md", "type": "blob", "size": 80}]}
            """);
        // The description and license of the shelf entry come from this SKILL.md at the pinned
        // commit.
        _hosts.Serve($"raw.githubusercontent.com/openai/skills/{OpenAiSha}/skills/.curated/pdf-tools/SKILL.md", SkillMd);
        // The star count becomes the entry's metric (5200 is asserted), and the shelves are
        // ordered by it.
        _hosts.Serve("api.github.com/repos/openai/skills", """{"stargazers_count": 5200}""");

        _hosts.Serve("api.github.com/repos/anthropics/skills/commits/main", AnthropicSha);
        // Two skill paths, one with a trailing slash; the bundle entry counts both as
        // Components.Skills == 2.
        _hosts.Serve($"raw.githubusercontent.com/anthropics/skills/{AnthropicSha}/.claude-plugin/marketplace.json", """
            {"plugins": [{"name": "document-skills", "description": "Office files.", "skills": ["./skills/docx", "./skills/xlsx/"]}]}
            """);
        _hosts.Serve("api.github.com/repos/anthropics/skills", """{"stargazers_count": 30000}""");
    }

    /// <summary>
    /// The folded scalar "&gt;" joins its two lines into "Reads and fills PDF forms.", the exact
    /// description the first test asserts. The raw literal drops the indentation up to the closing
    /// quotes.
    /// </summary>
    private const string SkillMd = """
        ---
        name: pdf-tools
        description: >
          Reads and fills
          PDF forms.
        license: MIT
        ---
        # PDF tools
        """;

    /// <summary>
    /// The caches, provenance records and catalog/staging all live under this folder.
    /// </summary>
    private string DataRoot => Path.Combine(_root, "data");

    /// <summary>The catalog registrations of Program.cs, with neither agent CLI on this machine.</summary>
    private ServiceProvider Services()
    {
        // The listener's handler is configured after the integrations are registered, so for the
        // two catalog client names it comes later than their own configuration.
        var services = new ServiceCollection().AddLogging().AddZensavexIntegrations();
        _hosts.PointCatalogClientsHere(services);
        // Both CLIs report unavailable, and any call to their list or run methods throws, so a
        // path that reaches them fails the test.
        services.AddSingleton<IAgentCatalogCli>(new NoAgentCli());
        // The cache and provenance store are single instances, so a later scope in the same
        // provider sees what an earlier scope stored; the forced-refresh test depends on this.
        services.AddSingleton(new SkillCatalogCache(DataRoot));
        services.AddSingleton(new SkillCatalogProvenanceStore(DataRoot));
        // The service is scoped, so each test resolves it through a scope it creates.
        services.AddScoped<ISkillCatalogService, SkillCatalogService>();
        services.AddSingleton<IRecycleBin>(new TrashFolder(Path.Combine(_root, "trash")));
        // A factory is used because the installer also takes the data root as a plain string
        // alongside its resolved dependencies.
        services.AddSingleton<IStandaloneSkillInstaller>(sp =>
            new StandaloneSkillInstaller(
                sp.GetRequiredService<IGitHubCatalogClient>(),
                sp.GetRequiredService<IRecycleBin>(),
                sp.GetRequiredService<SkillCatalogProvenanceStore>(),
                dataRootLayoutRoot: DataRoot));
        return services.BuildServiceProvider();
    }

    private static SkillCatalogContext Context => new([new CatalogClaudeTarget("", "Default")], null, null);

    [Fact]
    public async Task A_refresh_merges_the_directory_and_both_skill_shelves_into_one_snapshot()
    {
        using var sp = Services();
        using var scope = sp.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<ISkillCatalogService>();

        // No cache exists yet in the fresh data root, so even an unforced refresh fetches
        // everything.
        var snapshot = await catalog.RefreshAsync(Context, force: false);

        // Directory order first: Asana (1), Linear (2), Stripe (3), then the shelves by stars.
        Assert.Equal(
            ["mcp:asana", "mcp:linear", "mcp:stripe", "claude:document-skills@anthropic-agent-skills", "skill:openai:pdf-tools"],
            snapshot.Entries.Select(e => e.Key));
        var asana = snapshot.Entries[0];
        Assert.Equal(["claude"], asana.Harnesses);
        Assert.Equal(CatalogInstallMode.McpServer, asana.InstallMode);
        // Linear's http server also gets codex, while Asana's sse server gets claude alone,
        // matching the parser's refusal of sse for codex.
        Assert.Equal(["claude", "codex"], snapshot.Entries[1].Harnesses);
        Assert.True(snapshot.Entries[1].IsOfficial);
        var stripe = snapshot.Entries[2];
        Assert.Equal(CatalogInstallMode.None, stripe.InstallMode);
        // The note is the comment line of Stripe's command with its "#" removed; the placeholder
        // key leaves the entry with no install mode.
        Assert.Equal("Needs your secret key", stripe.ShelfNote);
        var bundle = snapshot.Entries[3];
        Assert.Equal(CatalogInstallMode.ClaudePluginOnly, bundle.InstallMode);
        Assert.Equal(2, bundle.Components!.Skills);
        var skill = snapshot.Entries[4];
        Assert.Equal(("Reads and fills PDF forms.", "skills/.curated/pdf-tools", OpenAiSha), (skill.Description, skill.RepositoryPath, skill.Commit));
        Assert.Equal(5200, skill.Metric!.Value);
        // Every source was fetched live on this first refresh.
        Assert.All(snapshot.Sources, s => Assert.False(s.FromCache));
        Assert.False(snapshot.ClaudeOfficialMarketplaceMissing);

        // What was fetched is there without the network.
        var cached = await catalog.GetCachedAsync(Context);
        Assert.Equal(snapshot.Entries.Select(e => e.Key), cached.Entries.Select(e => e.Key));
    }

    [Fact]
    public async Task A_forced_refresh_while_the_hosts_are_down_keeps_the_last_good_lists_marked_as_cached()
    {
        using var sp = Services();
        using (var scope = sp.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<ISkillCatalogService>().RefreshAsync(Context, force: false);
        }

        // Every request now gets a 503, the commits/main lookups included.
        _hosts.FailAll = 503;
        using (var scope = sp.CreateScope())
        {
            var snapshot = await scope.ServiceProvider.GetRequiredService<ISkillCatalogService>().RefreshAsync(Context, force: true);

            Assert.Equal(5, snapshot.Entries.Count);
            // All five entries survive from the earlier refresh, and every source is marked as
            // cached with a FetchedAt time; the source name is the assertion message.
            Assert.All(snapshot.Sources, s => Assert.True(s.FromCache && s.FetchedAt is not null, s.Name));
        }
    }

    [Fact]
    public async Task A_skill_from_the_shelf_is_installed_into_a_skills_folder_and_removed_to_the_trash()
    {
        // The archive root is "skills-{sha}/", and it holds a README and a second skill besides
        // pdf-tools, so the file check below shows that only the chosen folder is copied.
        _hosts.Serve($"codeload.github.com/openai/skills/zip/{OpenAiSha}", Zip(
            ($"skills-{OpenAiSha}/README.md", "# skills"),
            ($"skills-{OpenAiSha}/skills/.curated/pdf-tools/SKILL.md", SkillMd),
            ($"skills-{OpenAiSha}/skills/.curated/pdf-tools/run.sh", "#!/bin/sh\necho hi\n"),
            ($"skills-{OpenAiSha}/skills/.curated/other/SKILL.md", "---\nname: other\n---\n")));
        using var sp = Services();
        using var scope = sp.CreateScope();
        var snapshot = await scope.ServiceProvider.GetRequiredService<ISkillCatalogService>().RefreshAsync(Context, force: false);
        var entry = snapshot.Entries.Single(e => e.Key == "skill:openai:pdf-tools");
        var installer = sp.GetRequiredService<IStandaloneSkillInstaller>();
        var skillsRoot = Path.Combine(_root, "project", ".claude", "skills");

        // Prepare downloads and stages the skill; its result carries the license verdict, the
        // executable files and the staging folder.
        var (prepared, error) = await installer.PrepareAsync(entry);
        Assert.Null(error);
        Assert.True(prepared!.License.CanCopy);
        // run.sh counts as executable because Zip gives ".sh" entries mode 755.
        Assert.Equal(["run.sh"], prepared.Executables);
        // Commit returns null on success; its arguments are the skills root, the harness and the
        // Claude target name from the context.
        Assert.Null(installer.Commit(prepared, skillsRoot, "claude", ""));

        var target = Path.Combine(skillsRoot, "pdf-tools");
        // Ordinal ordering keeps the comparison independent of culture and of the file system's
        // listing order.
        Assert.Equal(["SKILL.md", "run.sh"], Directory.GetFiles(target).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.False(Directory.Exists(prepared.StagingRoot));
        // The catalog now shows it installed where it went.
        var after = await scope.ServiceProvider.GetRequiredService<ISkillCatalogService>().GetCachedAsync(Context);
        // The cached snapshot reports the install path because the installer recorded it in the
        // provenance store both share.
        Assert.Equal([target], after.Entries.Single(e => e.Key == entry.Key).InstalledIn);

        var record = Assert.Single(installer.InstallsOf(entry));
        // Uninstall moves the folder through TrashFolder, so the skill ends up at trash/pdf-tools.
        Assert.Null(await installer.UninstallAsync(record));
        Assert.False(Directory.Exists(target));
        Assert.True(File.Exists(Path.Combine(_root, "trash", "pdf-tools", "SKILL.md")));
        Assert.Empty(installer.InstallsOf(entry));
    }

    [Fact]
    public async Task A_skill_whose_frontmatter_names_another_folder_is_refused_and_leaves_nothing_staged()
    {
        // The frontmatter name "pdf" differs from the folder name "pdf-tools", which Prepare
        // refuses.
        _hosts.Serve($"codeload.github.com/openai/skills/zip/{OpenAiSha}", Zip(
            ($"skills-{OpenAiSha}/skills/.curated/pdf-tools/SKILL.md", "---\nname: pdf\nlicense: MIT\n---\n")));
        using var sp = Services();
        using var scope = sp.CreateScope();
        var snapshot = await scope.ServiceProvider.GetRequiredService<ISkillCatalogService>().RefreshAsync(Context, force: false);
        var installer = sp.GetRequiredService<IStandaloneSkillInstaller>();

        var (prepared, error) = await installer.PrepareAsync(snapshot.Entries.Single(e => e.Key == "skill:openai:pdf-tools"));

        Assert.Null(prepared);
        Assert.Equal("The skill calls itself 'pdf' but its folder is 'pdf-tools'.", error);
        // EnumerateFileSystemEntries throws when the folder is missing, so this also requires the
        // staging folder to exist, only empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(DataRoot, "catalog", "staging")));
    }

    [Fact]
    public void An_mcp_install_line_runs_only_as_written_and_codex_gets_no_sse_server()
    {
        // The line's "-s project" is replaced by the scope passed in, and the Claude arguments
        // come out in a fixed order: transport, scope, name, URL.
        var http = McpInstallCommandParser.Parse("claude mcp add -s project --transport http linear https://mcp.linear.app/mcp")!;
        Assert.Equal(["mcp", "add", "--transport", "http", "--scope", "user", "linear", "https://mcp.linear.app/mcp"],
            McpInstallCommandParser.ClaudeArguments(http, "user"));
        // For codex an http server becomes a name with "--url"; no transport flag is passed.
        Assert.Equal(["mcp", "add", "linear", "--url", "https://mcp.linear.app/mcp"], McpInstallCommandParser.CodexArguments(http)!);

        // Quotes are removed from the stdio command's tokens.
        var stdio = McpInstallCommandParser.Parse("claude mcp add fs -- npx -y \"@modelcontextprotocol/server-filesystem\" /tmp")!;
        Assert.Equal(["npx", "-y", "@modelcontextprotocol/server-filesystem", "/tmp"], stdio.Command);
        Assert.Equal(["mcp", "add", "fs", "--", "npx", "-y", "@modelcontextprotocol/server-filesystem", "/tmp"], McpInstallCommandParser.CodexArguments(stdio)!);

        // Refused lines: an sse server for codex, a header holding a placeholder, an environment
        // variable, a chained shell command, and a line that is not "claude mcp add".
        Assert.Null(McpInstallCommandParser.CodexArguments(McpInstallCommandParser.Parse("claude mcp add --transport sse asana https://mcp.asana.com/sse")!));
        Assert.Null(McpInstallCommandParser.Parse("claude mcp add --transport http api https://x.example/mcp --header \"Authorization: Bearer <token>\""));
        Assert.Null(McpInstallCommandParser.Parse("claude mcp add db -- psql $DATABASE_URL"));
        Assert.Null(McpInstallCommandParser.Parse("claude mcp add evil -- sh -c 'x' ; rm -rf /"));
        Assert.Null(McpInstallCommandParser.Parse("npx some-server"));
    }

    /// <summary>
    /// Builds a zip in memory; leaveOpen keeps the buffer usable after the archive is disposed, and
    /// disposing the archive writes its central directory.
    /// </summary>
    internal static byte[] Zip(params (string Name, string Content)[] files)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, content) in files)
            {
                var entry = zip.CreateEntry(name);
                if (name.EndsWith(".sh", StringComparison.Ordinal))
                {
                    // Unix mode 100755 (octal), a regular file with rwxr-xr-x, goes in the high 16
                    // bits of the external attributes.
                    entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                }
                using var stream = entry.Open();
                stream.Write(Encoding.UTF8.GetBytes(content));
            }
        }
        // Read only after the using block has closed the archive, otherwise the bytes would be
        // incomplete.
        return buffer.ToArray();
    }

    /// <summary>
    /// The listener is closed first; an IOException while deleting the temp folder is ignored.
    /// </summary>
    public void Dispose()
    {
        _hosts.Dispose();
        try
        {
            Directory.Delete(_root, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>A machine with neither agent CLI: the seam the interface keeps for tests.</summary>
    internal sealed class NoAgentCli : IAgentCatalogCli
    {
        public bool ClaudeAvailable => false;
        public bool CodexAvailable => false;
        public Task<ClaudeCatalogLists> ListClaudeAsync(string configDir, string cwd, CancellationToken cancellationToken = default) => throw new InvalidOperationException();
        public IReadOnlyList<ClaudeMarketplaceInfo> ReadClaudeMarketplaces(string configDir) => throw new InvalidOperationException();
        public Task<CatalogCliList<CodexCatalogPlugin>> ListCodexAsync(CancellationToken cancellationToken = default) => throw new InvalidOperationException();
        /// <summary>
        /// No Claude version is reported, while the list and run methods above throw.
        /// </summary>
        public Task<CliVersion?> GetClaudeVersionAsync(CancellationToken cancellationToken = default) => Task.FromResult<CliVersion?>(null);
        public Task<CatalogCliStepResult> RunStepAsync(CatalogCliStep step) => throw new InvalidOperationException();
    }

    /// <summary>A trash that is a folder of its own, so a removal can be checked.</summary>
    internal sealed class TrashFolder(string trash) : IRecycleBin
    {
        /// <summary>
        /// The trash folder is created on first use, and the item keeps its own name inside it.
        /// </summary>
        public Task<TrashResult> MoveToTrashAsync(string path, CancellationToken cancellationToken = default)
        {
            Directory.CreateDirectory(trash);
            var landed = Path.Combine(trash, Path.GetFileName(path));
            Directory.Move(path, landed);
            return Task.FromResult(new TrashResult(TrashOutcome.Trashed, landed));
        }

        /// <summary>
        /// Showing a trashed item does nothing here.
        /// </summary>
        public Task ShowInTrashAsync(string trashedPath, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
