/*
 * Supplies option lists for workflow form fields by source name. Effort and model options are
 * built on the spot from static harness catalogs. Repository and profile options come from a
 * single background load through a fresh service scope; they are cached in fields and announced by
 * Changed. Until that load finishes, and for good if it fails or no scope factory was given, those
 * two sources return empty lists.
 */
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services;
using Zensavex.App.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public sealed class WorkflowInspectorSuggestions
{
    /// <summary>
    /// Null for the parameterless constructor, which makes Start do nothing, so repositories and
    /// profiles stay empty.
    /// </summary>
    private readonly IServiceScopeFactory? _scopes;
    private IReadOnlyList<WorkflowFormOption> _repositories = [];
    private IReadOnlyList<WorkflowFormOption> _profiles = [];
    /// <summary>
    /// Set on the first repository or profile request and never cleared, so the load runs at most
    /// once.
    /// </summary>
    private Task? _load;

    public WorkflowInspectorSuggestions(IServiceScopeFactory scopes) => _scopes = scopes;

    /// <summary>A standalone set: efforts and models only, no repositories or profiles read.</summary>
    public WorkflowInspectorSuggestions() { }

    public event EventHandler? Changed;
    public Task Loading => _load ?? Task.CompletedTask;

    /// <summary>
    /// Unknown sources yield an empty list; the first repository or profile request returns empty
    /// and raises Changed once the background load fills the cache.
    /// </summary>
    /// <summary>The options of a source for the default harness.</summary>
    public IReadOnlyList<WorkflowFormOption> For(string source) => For(source, string.Empty);

    public IReadOnlyList<WorkflowFormOption> For(string source, string harness) => source switch
    {
        "harness-effort" => EffortsFor(harness),
        "harness-model" => ModelsFor(harness),
        "claude-profile" => StartedProfiles(),
        "repository" => StartedRepositories(),
        _ => [],
    };

    /// <summary>
    /// A blank harness counts as "claude"; rows with an empty id are left out, and an unknown
    /// harness gives no efforts.
    /// </summary>
    public static IReadOnlyList<WorkflowFormOption> EffortsFor(string harness) => HarnessOf(harness) switch
    {
        "claude" => [.. AiHarness.Efforts.Where(static e => e.Id.Length > 0).Select(e => new WorkflowFormOption(e.Id, e.DisplayName))],
        "codex"  => [.. CodexModels.EffortRowsFor(null, null, null).Where(static e => e.Id.Length > 0).Select(e => new WorkflowFormOption(e.Id, e.DisplayName))],
        _ => [],
    };

    /// <summary>
    /// Header and action rows are skipped, and for a duplicate id only the first entry is kept,
    /// compared ordinally.
    /// </summary>
    public static IReadOnlyList<WorkflowFormOption> ModelsFor(string harness) => HarnessOf(harness) switch
    {
        "claude" => [.. AiModels.All
            .Where(static m => m.Id.Length > 0 && !m.IsHeader && !m.IsAction)
            .DistinctBy(static m => m.Id, StringComparer.Ordinal)
            .Select(m => new WorkflowFormOption(m.Id, m.DisplayName))],
        "codex" => [.. CodexModels.Rows(null, null)
            .Where(static m => m.Id.Length > 0 && !m.IsHeader && !m.IsAction)
            .DistinctBy(static m => m.Id, StringComparer.Ordinal)
            .Select(m => new WorkflowFormOption(m.Id, m.DisplayName))],
        _ => [],
    };

    /// <summary>
    /// With origin group " team " and display name "api" this returns "team/api"; a blank group
    /// returns just the display name.
    /// </summary>
    public static string RepositoryValue(RepositoryListItem repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        return string.IsNullOrWhiteSpace(repository.OriginGroup)
            ? repository.DisplayName
            : repository.OriginGroup.Trim() + "/" + repository.DisplayName;
    }

    private static string HarnessOf(string harness) => string.IsNullOrWhiteSpace(harness) ? "claude" : harness.Trim();

    private IReadOnlyList<WorkflowFormOption> StartedRepositories()
    {
        Start();
        return _repositories;
    }

    private IReadOnlyList<WorkflowFormOption> StartedProfiles()
    {
        Start();
        return _profiles;
    }

    private void Start()
    {
        if (_load is not null || _scopes is null) return;
        _load = LoadAsync(_scopes);
    }

    private async Task LoadAsync(IServiceScopeFactory scopes)
    {
        IReadOnlyList<WorkflowFormOption> repositories;
        IReadOnlyList<WorkflowFormOption> profiles;
        // The reads run on the thread pool; after the await, the code resumes on the caller's
        // synchronization context when there is one.
        try
        {
            (repositories, profiles) = await Task.Run(() => ReadAsync(scopes));
        }
        catch (Exception)
        {
            // A failure leaves the caches empty and Changed unraised, and because _load stays set,
            // no retry happens.
            return;
        }
        _repositories = repositories;
        _profiles = profiles;
        // Raised only after both caches are replaced, so handlers that call For see the new lists.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static async Task<(IReadOnlyList<WorkflowFormOption> Repositories, IReadOnlyList<WorkflowFormOption> Profiles)> ReadAsync(IServiceScopeFactory scopes)
    {
        // The scope is disposed when reading ends. Each service is optional and is read in its own
        // try, so a missing or failing one leaves only its own list empty.
        using var scope = scopes.CreateScope();
        var repositories = (IReadOnlyList<WorkflowFormOption>)[];
        var profiles = (IReadOnlyList<WorkflowFormOption>)[];
        try
        {
            if (scope.ServiceProvider.GetService<IRepoService>() is { } repos)
            {
                var items = await repos.ListRepositoriesAsync().ConfigureAwait(false);
                // Repository values are deduplicated ordinally but sorted without regard to case,
                // whereas profiles below keep the service's order.
                repositories = [.. items
                    .Select(RepositoryValue)
                    .Where(static v => v.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(static v => v, StringComparer.OrdinalIgnoreCase)
                    .Select(static v => new WorkflowFormOption(v, v))];
            }
        }
        catch (Exception) { }
        try
        {
            if (scope.ServiceProvider.GetService<IClaudeProfileService>() is { } profilesService)
            {
                var list = await profilesService.GetDisplayListAsync().ConfigureAwait(false);
                profiles = [.. list
                    .Select(static p => p.Name?.Trim() ?? string.Empty)
                    .Where(static n => n.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .Select(static n => new WorkflowFormOption(n, n))];
            }
        }
        catch (Exception) { }
        return (repositories, profiles);
    }
}
