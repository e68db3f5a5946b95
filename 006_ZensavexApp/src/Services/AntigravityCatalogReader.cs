
/*
 * Asks the agy CLI's "models" command for its model list at most once per instance and turns the
 * tab-separated output into a catalog of model families and their effort levels. The constructor
 * takes either injected or default locator and invoker delegates. It wraps LoadCoreAsync in a Lazy
 * task, so concurrent callers share a single run. LoadAsync awaits that shared task, while Loaded
 * only reads it without starting it. If the locator throws, finds nothing, the run fails or the
 * output has no usable rows, the result is null, not an exception. ParseModels groups slugs into
 * families through Fold.
 */
namespace Zensavex.App.Services;

public sealed class AntigravityCatalogReader
{
    /// <summary>
    /// Process time limit, used only by the default invoker.
    /// </summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Cap on captured stdout characters (524,288), passed to the default runner.
    /// </summary>
    internal const int MaxStdOutChars = 512 * 1024;

    private readonly Func<string?> _locate;
    private readonly AgentCliInvoke _invoke;
    private readonly string _workingDirectory;
    private readonly Lazy<Task<AntigravityCatalog?>> _load;

    public AntigravityCatalogReader(string dataRoot) : this(dataRoot, null, null)
    {
    }

    internal AntigravityCatalogReader(string dataRoot, Func<string?>? locate, AgentCliInvoke? invoke)
    {
        _workingDirectory = WorkingDirectoryUnder(dataRoot);
        _locate = locate ?? (() => AgentCliLocator.Locate("agy"));
        _invoke = invoke ?? ((invocation, ct) =>
            AgentCliRunner.RunAsync(invocation, Timeout, MaxStdOutChars, ct));

        _load = new Lazy<Task<AntigravityCatalog?>>(
            LoadCoreAsync, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public static string WorkingDirectoryUnder(string dataRoot) =>
        Path.Combine(dataRoot, "agent-cwd", "antigravity");

    public string WorkingDirectory => _workingDirectory;

    /// <summary>
    /// The caller's token only stops this caller's wait; the shared load keeps running because it
    /// is started with CancellationToken.None.
    /// </summary>
    public Task<AntigravityCatalog?> LoadAsync(CancellationToken cancellationToken = default) =>
        _load.Value.WaitAsync(cancellationToken);

    /// <summary>
    /// IsValueCreated is checked first so reading this property never starts the load; it stays
    /// null while the load is pending or has not begun.
    /// </summary>
    public AntigravityCatalog? Loaded =>
        _load.IsValueCreated && _load.Value.IsCompletedSuccessfully ? _load.Value.Result : null;

    private async Task<AntigravityCatalog?> LoadCoreAsync()
    {
        string? location;
        try
        {
            location = _locate();
        }
        catch (Exception)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(location))
        {
            return null;
        }

        try
        {
            // The directory is created first so the CLI is always started in a folder that exists.
            Directory.CreateDirectory(_workingDirectory);
            var result = await _invoke(
                new AgentCliInvocation(location, new[] { "models" }, null, _workingDirectory),
                CancellationToken.None).ConfigureAwait(false);
            var catalog = ParseModels(result.StdOut);
            // A parse with no families counts as a failure, so callers get the same null as when
            // no CLI is found.
            return catalog.Families.Count > 0 ? catalog : null;
        }
        catch (Exception) // non-zero exit, timeout, failed start: fall back to the offline list
        {
            return null;
        }
    }

    internal static AntigravityCatalog ParseModels(string? stdout)
    {
        if (string.IsNullOrEmpty(stdout))
        {
            return AntigravityCatalog.Empty;
        }

        var familyIds = new List<string>();
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        var levels = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var entries = new List<AntigravityModelEntry>();
        foreach (var raw in stdout.Split('\n'))
        {
            var tab = raw.IndexOf('\t');
            // Skips lines with no tab and lines starting with a tab, since those have an empty
            // slug.
            if (tab <= 0) continue;
            var slug = raw[..tab].Trim();
            var display = raw[(tab + 1)..].Trim();
            if (display.Length == 0 || !AiHarness.IsValidModelId(slug)) continue;
            // When a slug repeats, the first row is kept.
            if (entries.Any(e => string.Equals(e.Slug, slug, StringComparison.Ordinal))) continue;

            var (family, familyName, level) = Fold(slug, display);
            entries.Add(new AntigravityModelEntry(slug, display, family, level));
            // Families are listed in the order of their first row.
            if (!names.ContainsKey(family))
            {
                familyIds.Add(family);
                names[family] = familyName;
                levels[family] = new HashSet<string>(StringComparer.Ordinal);
            }
            if (level.Length > 0)
            {
                levels[family].Add(level);
            }
        }

        // Each family's levels follow the order of AntigravityEfforts, not the output order, and
        // levels not in that list are dropped.
        var families = familyIds.Select(id => new AntigravityModelFamily(
            id, names[id], AiHarness.AntigravityEfforts.Select(e => e.Id)
                .Where(levels[id].Contains).ToList())).ToList();
        return new AntigravityCatalog(families, entries);
    }

    /// Folds the trailing " (LEVEL)" display suffix + "-level" id suffix into
    /// a (family, display name, level) triple. Unfoldable entries stand alone.
    private static (string Family, string Name, string Level) Fold(string slug, string name)
    {
        foreach (var effort in AiHarness.AntigravityEfforts)
        {
            var id = effort.Id;
            // The empty id (Default) has no suffix to fold.
            if (id.Length == 0) continue;
            var suffix = " (" + id + ")";
            if (!name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
            // The display suffix is matched ignoring case, but the slug suffix must match exactly.
            // If an effort id were "x", slug "m-x" with name "M (x)" folds to family "m", name
            // "M", level "x".
            if (!slug.EndsWith("-" + id, StringComparison.Ordinal)) continue;

            var family = slug[..^(id.Length + 1)];
            var familyName = name[..^suffix.Length].TrimEnd();
            // If stripping leaves an empty name or an invalid family id, the next effort is tried;
            // if none fits, the row stands alone with no level.
            if (familyName.Length > 0 && AiHarness.IsValidModelId(family))
            {
                return (family, familyName, id);
            }
        }
        return (slug, name, string.Empty);
    }
}
