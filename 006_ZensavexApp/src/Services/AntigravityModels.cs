
namespace Zensavex.App.Services;

/// <summary>
/// Builds the model, effort and mode menu rows for Antigravity from an optional catalog; a null
/// catalog gives the rows available before loading.
/// </summary>
public static class AntigravityModels
{
    /// The Auto row: an empty id leaves the model choice to agy.
    public static AiModelOption AutoRow { get; } =
        new(string.Empty, "Auto", "agy picks: the model in its own settings", AiModelTier.Headline);

    /// Selectable family rows for the Picker and the launch sheet, in menu
    /// order. Auto first, then the catalog; the selected id is appended so a
    /// no-longer-listed id stays visible and round-trips.
    public static IReadOnlyList<AiModelOption> Rows(
        AntigravityCatalog? catalog, AiModelOption? selected)
    {
        var rows = new List<AiModelOption> { AutoRow };
        foreach (var f in (catalog ?? AntigravityCatalog.Empty).Families)
        {
            rows.Add(new AiModelOption(f.Id, f.DisplayName, f.Id, AiModelTier.Headline));
        }
        if (selected is { IsHeader: false, IsAction: false } && !rows.Contains(selected))
        {
            rows.Add(selected);
        }
        return rows;
    }

    /// The family row for `id`: catalog name when listed, poor label when
    /// not; a More-tier row when the id is a pinned Standard runtime.
    public static AiModelOption RowFor(AntigravityCatalog? catalog, string? id)
    {
        var rows = Rows(catalog, null);
        var named = AiHarness.ModelRowForId(rows, id);
        // An id that is not a family row but is a catalog entry, such as a single level slug, gets
        // its own More-tier row named from the catalog.
        if (rows.Contains(named) || catalog?.EntryFor(named.Id) is not { } entry)
        {
            return named;
        }
        return new AiModelOption(entry.Slug, entry.DisplayName, entry.Slug, AiModelTier.More);
    }

    /// Selectable effort rows for a model id: Default first, then the levels
    /// that model offers. An unknown id offers Default only; the selected
    /// row is appended when missing.
    public static IReadOnlyList<AiEffortOption> EffortRows(
        AntigravityCatalog? catalog, string? modelId, AiEffortOption? selected)
    {
        // Index 0 of AntigravityEfforts is taken as the Default row.
        var rows = new List<AiEffortOption> { AiHarness.AntigravityEfforts[0] };
        if (catalog?.Find(AiHarness.NormalizeModelId(modelId)) is { } family)
        {
            rows.AddRange(AiHarness.AntigravityEfforts.Where(e => family.Offers(e.Id)));
        }
        if (selected is not null && !rows.Any(r => string.Equals(r.Id, selected.Id, StringComparison.Ordinal)))
        {
            rows.Add(selected);
        }
        return rows;
    }

    /// Whether `modelId` offers the level: unknown -> allow CLI rejection.
    public static bool OffersEffort(AntigravityCatalog? catalog, string? modelId, string? effortId)
    {
        // Auto (an empty id) never offers a level.
        var normalizedModel = AiHarness.NormalizeModelId(modelId);
        if (normalizedModel.Length == 0)
        {
            return false;
        }
        if (catalog is null)
        {
            // Before the catalog loads, any non-empty effort is allowed and left for the CLI to
            // reject.
            return !string.IsNullOrEmpty(effortId);
        }
        // True when the family has at least one level, whatever effortId is.
        return catalog.Find(normalizedModel)?.Levels is [_, ..];
    }

    /// Whether the effort applies to the model: Default always does, and so
    /// does any effort before the catalog has loaded.
    public static bool Supports(AntigravityCatalog? catalog, string? modelId, string? effortId)
    {
        var id = AiHarness.AntigravityEffortForId(effortId).Id;
        if (id.Length == 0 || catalog is null)
        {
            return true;
        }
        return catalog.Find(AiHarness.NormalizeModelId(modelId))?.Offers(id) == true;
    }

    public static AntigravityLaunchOptions Normalize(
        AntigravityLaunchOptions launch, AntigravityCatalog? catalog)
    {
        ArgumentNullException.ThrowIfNull(launch);
        if (catalog is null)
        {
            return launch;
        }
        // Example: with a catalog, an unknown model and "high" become Auto and Default, since Auto
        // offers no level.
        var id = AiHarness.NormalizeModelId(launch.Model);
        // An unknown model falls back to Auto, an effort the model lacks to Default.
        if (!catalog.Knows(id))
        {
            id = string.Empty;
        }
        var effort = AiHarness.AntigravityEffortForId(launch.Effort).Id;
        if (catalog.Find(id)?.Offers(effort) != true)
        {
            effort = string.Empty;
        }
        // Returns the same instance when nothing changed, so callers can compare by reference.
        return string.Equals(id, launch.Model, StringComparison.Ordinal)
            && string.Equals(effort, launch.Effort, StringComparison.Ordinal)
                ? launch
                : launch with { Model = id, Effort = effort };
    }

    /// The Antigravity permission-mode rows; the selected mode is appended
    /// when missing.
    public static IReadOnlyList<AiPermissionModeOption> ModeRows(AiPermissionModeOption? selected)
    {
        var rows = new List<AiPermissionModeOption>(AiHarness.AntigravityModes);
        if (selected is not null && !rows.Any(r => string.Equals(r.Id, selected.Id, StringComparison.Ordinal)))
        {
            rows.Add(selected);
        }
        return rows;
    }
}
