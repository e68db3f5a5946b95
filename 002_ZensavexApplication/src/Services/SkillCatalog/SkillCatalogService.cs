using System.Security.Cryptography;
using System.Text;
using Zensavex.Domain.Dto.Catalog;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>
/// The catalog page's data: the Anthropic directory's plugins and MCP servers, the plugin
/// statistics, the two skill shelves on GitHub, and what each Claude profile and Codex list through
/// their own CLIs, merged into one <see cref="SkillCatalogSnapshot"/>. Every list is kept in
/// <see cref="SkillCatalogCache"/> as last-good, so a failed fetch shows the cached list, marked.
/// </summary>
public sealed class SkillCatalogService : ISkillCatalogService
{
    private const string DirectoryPluginsSource = "directory-plugins";
    private const string DirectoryServersSource = "directory-servers";
    private const string PluginStatsSource = "plugin-stats";
    private const string OpenAiShelfSource = "shelf-openai";
    private const string AnthropicShelfSource = "shelf-anthropic";
    private const string CodexSource = "codex-plugins";

    /// <summary>When the lists were last invalidated (UTC ticks); a list fetched before then is
    /// due again. Process-wide, because the service is scoped and the cache it marks is not.</summary>
    private static long s_invalidatedTicks;

    private readonly IAnthropicDirectoryClient _directory;
    private readonly IGitHubCatalogClient _github;
    private readonly IAgentCatalogCli _cli;
    private readonly SkillCatalogCache _cache;
    private readonly SkillCatalogProvenanceStore _provenance;

    public SkillCatalogService(
        IAnthropicDirectoryClient directory,
        IGitHubCatalogClient github,
        IAgentCatalogCli cli,
        SkillCatalogCache cache,
        SkillCatalogProvenanceStore provenance)
    {
        _directory = directory;
        _github = github;
        _cli = cli;
        _cache = cache;
        _provenance = provenance;
    }

    public Task<SkillCatalogSnapshot> GetCachedAsync(SkillCatalogContext context, CancellationToken cancellationToken = default)
    {
        var lists = new Lists(
            Cached<List<DirectoryPluginListing>>(DirectoryPluginsSource, "Claude Directory"),
            Cached<List<DirectoryServerListing>>(DirectoryServersSource, "MCP Directory"),
            Cached<PluginStatsSnapshot>(PluginStatsSource, "Plugin stats"),
            Cached<OpenAiShelf>(OpenAiShelfSource, SkillShelves.OpenAiRepo),
            Cached<AnthropicShelf>(AnthropicShelfSource, SkillShelves.AnthropicRepo),
            _cli.ClaudeAvailable
                ? context.ClaudeTargets.Select(t => (t, Cached<ClaudeCatalogLists>(ClaudeSource(t, context), "Claude Code " + t.Label))).ToList()
                : [],
            _cli.CodexAvailable ? Cached<CatalogCliList<CodexCatalogPlugin>>(CodexSource, "Codex") : null);
        return Task.FromResult(Build(context, lists));
    }

    public async Task<SkillCatalogSnapshot> RefreshAsync(SkillCatalogContext context, bool force, CancellationToken cancellationToken = default)
    {
        var plugins = LoadAsync(DirectoryPluginsSource, "Claude Directory", CatalogTtl.Lists, force, async ct =>
        {
            var fetch = await _directory.GetPluginsAsync(ct);
            return fetch.IsOk && fetch.Value is not null ? (fetch.Value.ToList(), fetch.ETag) : ((List<DirectoryPluginListing>, string?)?)null;
        }, cancellationToken);
        var servers = LoadAsync(DirectoryServersSource, "MCP Directory", CatalogTtl.Lists, force, async ct =>
        {
            var fetch = await _directory.GetServersAsync(ct);
            return fetch.IsOk && fetch.Value is not null ? (fetch.Value.ToList(), fetch.ETag) : ((List<DirectoryServerListing>, string?)?)null;
        }, cancellationToken);
        var stats = LoadAsync(PluginStatsSource, "Plugin stats", CatalogTtl.Slow, force, async ct =>
        {
            var cached = _cache.Read<PluginStatsSnapshot>(PluginStatsSource);
            var fetch = await _directory.GetPluginStatsAsync(cached?.ETag, ct);
            // An unchanged document keeps the cached copy, fetched again just now.
            if (fetch.Outcome == CatalogFetchOutcome.NotModified && cached is not null)
            {
                return (cached.Payload, cached.ETag);
            }
            return fetch.IsOk && fetch.Value is not null ? (fetch.Value, fetch.ETag) : ((PluginStatsSnapshot, string?)?)null;
        }, cancellationToken);
        var openAi = LoadAsync(OpenAiShelfSource, SkillShelves.OpenAiRepo, CatalogTtl.Lists, force, async ct =>
            await SkillShelves.FetchOpenAiAsync(_github, ct) is { } shelf ? (shelf, null) : ((OpenAiShelf, string?)?)null, cancellationToken);
        var anthropic = LoadAsync(AnthropicShelfSource, SkillShelves.AnthropicRepo, CatalogTtl.Lists, force, async ct =>
            await SkillShelves.FetchAnthropicAsync(_github, ct) is { } shelf ? (shelf, null) : ((AnthropicShelf, string?)?)null, cancellationToken);

        var claude = _cli.ClaudeAvailable
            ? context.ClaudeTargets.Select(async target => (target, await LoadAsync(ClaudeSource(target, context), "Claude Code " + target.Label, CatalogTtl.Lists, force, async ct =>
            {
                var lists = await _cli.ListClaudeAsync(target.ConfigDir, WorkingDirectory(context), ct);
                // A list that could not be read keeps the last one Claude gave.
                return lists.Available.Error is null ? (lists, null) : ((ClaudeCatalogLists, string?)?)null;
            }, cancellationToken))).ToList()
            : [];
        var codex = _cli.CodexAvailable
            ? LoadAsync(CodexSource, "Codex", CatalogTtl.Lists, force, async ct =>
            {
                var list = await _cli.ListCodexAsync(ct);
                return list.Error is null ? (list, null) : ((CatalogCliList<CodexCatalogPlugin>, string?)?)null;
            }, cancellationToken)
            : null;

        var lists = new Lists(
            await plugins, await servers, await stats, await openAi, await anthropic,
            (await Task.WhenAll(claude)).ToList(),
            codex is null ? null : await codex);
        return Build(context, lists);
    }

    public void InvalidateLists() =>
        Interlocked.Exchange(ref s_invalidatedTicks, _cache.Now.UtcTicks);

    public void RecordMcpInstall(CatalogInstallRecord record) => _provenance.Add(record);

    public IReadOnlyList<CatalogInstallRecord> McpInstallsOf(CatalogEntry entry) => _provenance.List()
        .Where(r => r.Kind == "mcp" && r.SourcePath == entry.Key)
        .ToList();

    public void ForgetInstall(string id) => _provenance.Remove(id);

    /// <summary>One list as loaded: its payload (null when no source ever answered) and where it came from.</summary>
    private sealed record Loaded<T>(T? Payload, SkillCatalogSource Source) where T : class;

    private sealed record Lists(
        Loaded<List<DirectoryPluginListing>> Plugins,
        Loaded<List<DirectoryServerListing>> Servers,
        Loaded<PluginStatsSnapshot> Stats,
        Loaded<OpenAiShelf> OpenAi,
        Loaded<AnthropicShelf> Anthropic,
        List<(CatalogClaudeTarget Target, Loaded<ClaudeCatalogLists> Lists)> Claude,
        Loaded<CatalogCliList<CodexCatalogPlugin>>? Codex);

    private Loaded<T> Cached<T>(string source, string name) where T : class =>
        _cache.Read<T>(source) is { } entry
            ? new Loaded<T>(entry.Payload, new SkillCatalogSource(name, entry.FetchedAt, FromCache: false))
            : new Loaded<T>(null, new SkillCatalogSource(name, null, FromCache: false));

    /// <summary>
    /// The cached list while it is fresh (and not forced or invalidated), else a fetch: a good
    /// answer is written back, a failed one falls back to the cached list, marked as such.
    /// </summary>
    private async Task<Loaded<T>> LoadAsync<T>(
        string source, string name, TimeSpan ttl, bool force,
        Func<CancellationToken, Task<(T Payload, string? ETag)?>> fetch,
        CancellationToken cancellationToken) where T : class
    {
        var cached = _cache.Read<T>(source);
        var invalidatedAt = new DateTimeOffset(Interlocked.Read(ref s_invalidatedTicks), TimeSpan.Zero);
        if (!force && cached is not null && cached.IsFresh(ttl, _cache.Now) && cached.FetchedAt > invalidatedAt)
        {
            return new Loaded<T>(cached.Payload, new SkillCatalogSource(name, cached.FetchedAt, FromCache: false));
        }

        (T Payload, string? ETag)? fetched;
        try
        {
            fetched = await fetch(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A source that throws is as unreachable as one that answers badly.
            fetched = null;
        }

        if (fetched is { } value)
        {
            _cache.Write(source, value.Payload, value.ETag);
            return new Loaded<T>(value.Payload, new SkillCatalogSource(name, _cache.Now, FromCache: false));
        }
        return cached is not null
            ? new Loaded<T>(cached.Payload, new SkillCatalogSource(name, cached.FetchedAt, FromCache: true))
            : new Loaded<T>(null, new SkillCatalogSource(name, null, FromCache: false));
    }

    private SkillCatalogSnapshot Build(SkillCatalogContext context, Lists lists)
    {
        var profiles = lists.Claude
            .Where(c => c.Lists.Payload is not null)
            .Select(c => new ClaudeProfileLists(c.Target, c.Lists.Payload!, _cli.ReadClaudeMarketplaces(c.Target.ConfigDir)))
            .ToList();

        var entries = new List<CatalogEntry>();
        entries.AddRange(SkillCatalogMerge.Claude(profiles, lists.Plugins.Payload ?? [], lists.Stats.Payload!));
        if (lists.Codex?.Payload is { } codex)
        {
            entries.AddRange(SkillCatalogMerge.Codex(codex));
        }

        var installs = _provenance.List();
        foreach (var server in SkillCatalogMerge.Mcp(lists.Servers.Payload ?? [], McpInstallable))
        {
            // A server Zensavex added is installed wherever its records say.
            var added = installs.Where(r => r.Kind == "mcp" && r.SourcePath == server.Key)
                .Select(r => r.Harness == "codex" ? "Codex" : $"Claude Code ({r.Scope})")
                .Distinct()
                .ToList();
            entries.Add(added.Count > 0 ? server with { InstalledIn = added } : server);
        }

        var known = entries.Select(e => e.PluginId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        entries.AddRange(SkillShelves.Entries(lists.OpenAi.Payload, lists.Anthropic.Payload, known, installs));

        // The popularity order: the directory's own placing first, then the larger numbers.
        var ordered = entries
            .OrderBy(e => e.DirectoryOrder ?? int.MaxValue)
            .ThenByDescending(e => e.Metric?.Value ?? -1)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var sources = new List<SkillCatalogSource>
        {
            lists.Plugins.Source, lists.Servers.Source, lists.Stats.Source, lists.OpenAi.Source, lists.Anthropic.Source,
        };
        sources.AddRange(lists.Claude.Select(c => c.Lists.Source));
        if (lists.Codex is { } codexList)
        {
            sources.Add(codexList.Source);
        }

        // Claude adds its official marketplace on its first interactive start; a profile that
        // has not had one lacks it.
        var officialMissing = profiles.Any(p => p.Marketplaces.All(m => m.Name != SkillCatalogMerge.OfficialMarketplace));
        return new SkillCatalogSnapshot(ordered, sources, officialMissing);
    }

    /// <summary>Which harness can run a directory install line: Claude any line the parser
    /// accepts, Codex those whose transport it speaks.</summary>
    private static (bool Claude, bool Codex) McpInstallable(string? command) =>
        McpInstallCommandParser.Parse(command) is { } spec
            ? (true, McpInstallCommandParser.CodexArguments(spec) is not null)
            : (false, false);

    private static string WorkingDirectory(SkillCatalogContext context) =>
        context.WorkspacePath ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>A profile's lists depend on its configuration directory and on the folder Claude
    /// runs in (project-scope installs), so both name its cache entry.</summary>
    private static string ClaudeSource(CatalogClaudeTarget target, SkillCatalogContext context)
    {
        var key = SHA256.HashData(Encoding.UTF8.GetBytes((target.ConfigDir ?? "") + "\n" + WorkingDirectory(context)));
        return "claude-" + Convert.ToHexString(key, 0, 8).ToLowerInvariant();
    }
}
