using System.Globalization;
using System.Text.Json;
using Zensavex.Domain;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>One plugin row of <c>claude plugin list --available --json</c>.</summary>
/// <param name="PluginId">The <c>name@marketplace</c> plugin identity.</param>
/// <param name="InstallCount">The marketplace's install count, when it states one.</param>
public sealed record ClaudeAvailablePlugin(
    string PluginId,
    string Name,
    string? Description,
    string MarketplaceName,
    string? Version,
    string? SourceUrl,
    string? SourcePath,
    long? InstallCount);

/// <summary>One row of <c>claude plugin list --json</c>: an installed plugin and the scope it is installed at.</summary>
/// <param name="Scope"><c>user</c>, <c>project</c>, <c>local</c>, or null when Claude states none.</param>
public sealed record ClaudeInstalledPlugin(string PluginId, string? Version, string? Scope, bool Enabled);

/// <summary>A CLI's dotted version number, compared part by part.</summary>
public sealed record CliVersion(int Major, int Minor, int Patch) : IComparable<CliVersion>
{
    /// <summary>The first Claude Code whose install takes an accepted setup command.</summary>
    public static CliVersion ClaudeAcceptCommandMin { get; } = new(2, 1, 271);

    /// <summary>The leading dotted number of a version banner (<c>2.1.271 (Claude Code)</c>); null when there is none.</summary>
    public static CliVersion? TryParse(string? text)
    {
        var token = (text ?? string.Empty).Trim().Split(' ', 2)[0].TrimStart('v');
        var parts = token.Split('.');
        if (parts.Length is < 2 or > 3) return null;
        var numbers = new int[3];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return null;
        }
        return new CliVersion(numbers[0], numbers[1], numbers[2]);
    }

    public int CompareTo(CliVersion? other) =>
        other is null ? 1
        : Major != other.Major ? Major.CompareTo(other.Major)
        : Minor != other.Minor ? Minor.CompareTo(other.Minor)
        : Patch.CompareTo(other.Patch);

    public static bool operator <(CliVersion left, CliVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(CliVersion left, CliVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(CliVersion left, CliVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(CliVersion left, CliVersion right) => left.CompareTo(right) >= 0;

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");
}

/// <summary>One CLI step as it ran: its exit code and raw output, or the reason Zensavex refused to run it.</summary>
public sealed record CatalogCliStepResult(
    int ExitCode,
    string StdOut,
    string StdErr,
    bool Refused = false,
    string? RefusalReason = null)
{
    public bool Succeeded => !Refused && ExitCode == 0;
}

/// <summary>What a Local-scope install in a worktree needs to know about the settings around it.</summary>
/// <param name="LocalReaches">Whether Local scope's settings already reach the worktree.</param>
/// <param name="CarriedByEnabledPlugins">Whether a carried <c>enabledPlugins</c> entry is what puts them there.</param>
/// <param name="MainCheckoutPath">The repository's main checkout, when known.</param>
/// <param name="MainCheckoutCertain">Whether that location is certain.</param>
public sealed record LocalCarryStatus(
    bool LocalReaches,
    bool CarriedByEnabledPlugins,
    string? MainCheckoutPath,
    bool MainCheckoutCertain);

/// <summary>Which Claude profiles and which workspace a catalog read is for.</summary>
public sealed record SkillCatalogContext(
    IReadOnlyList<CatalogClaudeTarget> ClaudeTargets,
    string? WorkspacePath,
    Guid? RepositoryId);

/// <summary>One source of the catalog and when its list was fetched.</summary>
/// <param name="FetchedAt">Null when the source has never answered.</param>
/// <param name="FromCache">True when this list is the cached one because the fetch failed.</param>
public sealed record SkillCatalogSource(string Name, DateTimeOffset? FetchedAt, bool FromCache);

/// <summary>The merged catalog as last fetched.</summary>
public sealed record SkillCatalogSnapshot(
    IReadOnlyList<CatalogEntry> Entries,
    IReadOnlyList<SkillCatalogSource> Sources,
    bool ClaudeOfficialMarketplaceMissing)
{
    public static SkillCatalogSnapshot Empty { get; } = new([], [], false);
}

/// <summary>
/// The record of what this app installed from the catalog (<c>catalog/installed.json</c>): one
/// <see cref="CatalogInstallRecord"/> per install, so an uninstall removes only what Zensavex put
/// there.
/// </summary>
public sealed class SkillCatalogProvenanceStore(string dataRoot)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly Lock _gate = new();

    public IReadOnlyList<CatalogInstallRecord> List()
    {
        using var _ = _gate.EnterScope();
        return ReadLocked();
    }

    public void Add(CatalogInstallRecord record)
    {
        using var _ = _gate.EnterScope();
        var records = ReadLocked().Where(r => r.Id != record.Id).Append(record).ToList();
        WriteLocked(records);
    }

    public void Remove(string id)
    {
        using var _ = _gate.EnterScope();
        var records = ReadLocked();
        var kept = records.Where(r => r.Id != id).ToList();
        if (kept.Count != records.Count) WriteLocked(kept);
    }

    private List<CatalogInstallRecord> ReadLocked()
    {
        var path = DataRootLayout.CatalogInstalled(dataRoot);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<CatalogInstallRecord>>(File.ReadAllBytes(path), Json) ?? []
                : [];
        }
        catch (JsonException)
        {
            // A damaged record reads as no installs; the next write replaces it.
            return [];
        }
    }

    private void WriteLocked(List<CatalogInstallRecord> records)
    {
        Directory.CreateDirectory(DataRootLayout.Catalog(dataRoot));
        Diagnostics.DiagnosticsJson.WriteReplacing(DataRootLayout.CatalogInstalled(dataRoot), JsonSerializer.SerializeToUtf8Bytes(records, Json));
    }
}
