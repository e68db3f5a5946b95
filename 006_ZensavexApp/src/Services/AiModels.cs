using Zensavex.Domain;

namespace Zensavex.App.Services;

/// <summary>
/// The AI model dropdown's option set, derived from <see cref="ClaudeModelCatalog"/>. It holds a Default
/// row and each family's current model. The superseded versions and the family aliases sit behind a
/// "More versions…" reveal.
///
/// Ids are passed straight to the agent's <c>--model &lt;id&gt;</c>. Chip labels are shorter than the
/// menu text: a model's chip shows its display name, and its 1M pin adds "(1M context)".
///
/// The entries are a pure projection of a catalog. <see cref="Build"/> takes one and decides the whole
/// set, so two catalogs give two separate option sets and never a mix of them.
/// </summary>
public static class AiModels
{
    private const string SpecificVersionsCaption = "SPECIFIC VERSIONS";
    private const string AliasesCaption = "ALIASES";
    internal const string AliasDetail = "alias · version chosen by your Claude install";
    private const string OneMLabel = "(1M context)";
    internal const string HeaderIdPrefix = "# ";

    /// <summary>Headline rows: Default, then each family's current model and its 1M pin, in family order.</summary>
    /// <remarks>
    /// Always the row set of the most recent <see cref="Adopt"/> — the catalog can move under a live
    /// picker, so never capture this before binding.
    /// </remarks>
    public static IReadOnlyList<AiModelOption> Headline => Volatile.Read(ref _rows).Headline;

    /// <summary>The <see cref="MoreVersions"/> reveal's contents: the superseded versions, newest first, then the aliases.</summary>
    public static IReadOnlyList<AiModelOption> Pinned => Volatile.Read(ref _rows).Pinned;

    /// <summary>Every row the popup can show — the parity target for the slash menu's <c>/model</c> rows.</summary>
    public static IReadOnlyList<AiModelOption> All => Volatile.Read(ref _rows).All;

    /// <summary>The catalog backing the current row set.</summary>
    public static ClaudeModelCatalog Catalog => Volatile.Read(ref _rows).Catalog;

    /// <summary>Rebuilds the option set from <paramref name="catalog"/>. Ignores null.</summary>
    public static void Adopt(ClaudeModelCatalog catalog)
    {
        // A null catalog keeps the previous row set rather than emptying the picker. The whole
        // RowSet is swapped in one volatile write, so a reader sees either the old set or the new
        // one and never a mix.
        if (catalog is not null) Volatile.Write(ref _rows, Build(catalog));
    }

    /// <summary>
    /// The headline and pinned rows the picker would offer for <paramref name="catalog"/>, optionally
    /// under a different selected <paramref name="provider"/>, computed without adopting them.
    /// </summary>
    internal static (IReadOnlyList<AiModelOption> Headline, IReadOnlyList<AiModelOption> Pinned)
        BuildRowsFor(ClaudeModelCatalog catalog, string? provider = null)
    {
        // The with-expression copies the catalog with only the provider changed, so the caller's
        // catalog is untouched and the shared row set is never replaced.
        var basis = provider is null ? catalog : catalog with { Provider = provider };
        var rows = Build(basis);

        return (rows.Headline, rows.Pinned);
    }

    /// <summary>Builds the row set from a catalog. Every rung that decides rows lives here.</summary>
    private static RowSet Build(ClaudeModelCatalog catalog)
    {
        // Availability and 1M pins are judged against this one provider throughout, so every row
        // in the set agrees on it.
        var provider = catalog.Provider;

        // Display order: the known families first (FamilyOrder), then any the catalog
        // has that FamilyOrder does not list — they still appear.
        var families = FamilyOrder.Where(catalog.LatestPerFamily.ContainsKey)
            .Concat(catalog.LatestPerFamily.Keys.Where(f =>
                !FamilyOrder.Contains(f, StringComparer.Ordinal)))
            .ToArray();

        // The Default row has an empty id, which leaves the model choice to the agent's own
        // default.
        var headline = new List<AiModelOption>
        {
            new(string.Empty, "Default", "Claude Code's default model", AiModelTier.Headline),
        };

        // The reveal opens with a section header; header ids start with HeaderIdPrefix, so they
        // never collide with a model id.
        var pinned = new List<AiModelOption> { Header(SpecificVersionsCaption) };

        foreach (var family in families)
        {
            // Indexing is safe here because every entry in families came from LatestPerFamily's
            // keys.
            var latestId = catalog.LatestPerFamily[family];

            // Every version of the family available on this provider, excluded ids left out.
            var versions = catalog.Models
                .Where(m => string.Equals(m.Family, family, StringComparison.Ordinal)
                    && !Excluded.Contains(m.Id)
                    && m.IsAvailableOn(provider))
                .ToList();

            // The headline row is the family's latest id only — an older version is never
            // promoted into the headline when the latest one is not on offer.
            var latest = versions.FirstOrDefault(m =>
                string.Equals(m.Id, latestId, StringComparison.Ordinal));

            // If the latest id is excluded or unavailable on this provider, the family gets no
            // headline row, though its older versions and its alias still appear.
            if (latest is not null) headline.AddRange(HeadlineRowsFor(latest, catalog));

            // The remaining versions, in reverse catalog order.
            foreach (var version in versions.AsEnumerable().Reverse())
            {
                // The latest version is skipped here because its rows already sit in the headline;
                // listing it twice would put a duplicate id in All.
                if (!string.Equals(version.Id, latestId, StringComparison.Ordinal))
                    pinned.AddRange(VersionRowsFor(version, catalog));
            }
        }

        // Aliases go after every family's versions, so the reveal lists all specific versions
        // first and the aliases last.
        pinned.Add(Header(AliasesCaption));
        foreach (var alias in families)
        {
            // A family name doubles as its alias id, for example "opus", so the agent resolves the
            // version itself.
            pinned.Add(new AiModelOption(alias, alias, AliasDetail, AiModelTier.Alias)
            {
                ChipLabel = alias + " (alias)",
            });
        }

        // All is headline followed by pinned, in the order the popup shows them.
        return new RowSet(headline, pinned, [.. headline, .. pinned], catalog);
    }

    /// <summary>A family's headline row and — when the deployment offers one — its 1M-context pin right under it.</summary>
    private static IEnumerable<AiModelOption> HeadlineRowsFor(
        ClaudeModelEntry model, ClaudeModelCatalog catalog)
    {
        // Capitalises only the first letter, so "opus" becomes "Opus".
        var family = FamilyLabel(model.Family);

        // A model without its own slogan falls back to the fixed per-family table below.
        var slogan = model.Slogan ?? (Slogans.TryGetValue(model.Family, out var known) ? known : null);

        // No slogan, no trailing separator.
        yield return new AiModelOption(model.Id, family,
            slogan is null ? model.DisplayName : model.DisplayName + " · " + slogan,
            AiModelTier.Headline)
        {
            ChipLabel = model.DisplayName,
        };

        // Whether a 1M pin appears depends on both the provider and whether the catalog carries a
        // native third-party 1M variant.
        if (!model.OffersOneMVariantOn(catalog.Provider, catalog.CarriesThirdPartyNativeOneM)) yield break;

        // The variant is the bare id plus the [1m] marker.
        yield return new AiModelOption(model.Id + "[1m]", family + " (1M context)",
            model.DisplayName + " · 1M context window for long sessions", AiModelTier.Headline)
        {
            ChipLabel = model.DisplayName + " (1M context)",
        };
    }

    /// <summary>A superseded version's rows — the reveal offers its 1M pin on the same terms as the headline.</summary>
    private static IEnumerable<AiModelOption> VersionRowsFor(
        ClaudeModelEntry model, ClaudeModelCatalog catalog)
    {
        // Superseded rows show the raw id as their detail text, which tells apart versions that
        // share a display name.
        yield return new AiModelOption(model.Id, model.DisplayName, model.Id, AiModelTier.More);

        if (!model.OffersOneMVariantOn(catalog.Provider, catalog.CarriesThirdPartyNativeOneM)) yield break;

        // For example, "claude-x" becomes "claude-x[1m]"; the same string serves as both the id
        // and the detail.
        var variantId = model.Id + "[1m]";

        yield return new AiModelOption(variantId, model.DisplayName + " (1M context)", variantId, AiModelTier.More);
    }

    /// <summary>
    /// Returns a new list on every call, so a caller may change it without touching the shared
    /// rows.
    /// </summary>
    public static IReadOnlyList<AiModelOption> Visible(bool showMore, AiModelOption? selected)
    {
        var rows = Volatile.Read(ref _rows);
        var visible = new List<AiModelOption>(rows.Headline);
        // Pinned follows the headline rows, so the reveal always opens below them.
        if (showMore) visible.AddRange(rows.Pinned);

        // A selection outside the visible rows is still listed, so it keeps its check.
        if (selected is not null && !selected.IsHeader && !selected.IsAction && !visible.Contains(selected))
            visible.Add(selected);

        return visible;
    }

    private static AiModelOption Header(string text) =>
        new AiModelOption(HeaderIdPrefix + text, text, string.Empty, AiModelTier.SectionHeader);

    private static string FamilyLabel(string family) =>
        family.Length == 0 ? family : char.ToUpperInvariant(family[0]) + family[1..];

    private static readonly string[] FamilyOrder = ["opus", "sonnet", "haiku", "fable"];

    private static readonly Dictionary<string, string> Slogans = new(StringComparer.Ordinal)
    {
        ["opus"] = "Best for everyday, complex tasks",
        ["sonnet"] = "Efficient for routine tasks",
        ["haiku"] = "Fastest for quick answers",
        ["fable"] = "Most capable for your hardest and longest-running tasks",
    };

    /// <summary>
    /// These ids are filtered out of every row set whatever the catalog holds, matched
    /// case-sensitively.
    /// </summary>
    private static readonly HashSet<string> Excluded = new(StringComparer.Ordinal)
    {
        "claude-opus-4-0",
        "claude-opus-4-1",
        "claude-3-5-sonnet",
        "claude-3-7-sonnet",
        "claude-3-5-haiku",
    };

    /// <summary>
    /// Starts from the fallback catalog, so the picker has rows before any Adopt call.
    /// </summary>
    private static RowSet _rows = Build(ClaudeModelCatalogReader.Fallback);

    /// <summary>
    /// The reveal action's id uses the header prefix, so it can never match a model id.
    /// </summary>
    internal static AiModelOption MoreVersions { get; } =
        new AiModelOption("# MORE VERSIONS", "More versions…", string.Empty, AiModelTier.Action);

    private sealed record RowSet(
        IReadOnlyList<AiModelOption> Headline,
        IReadOnlyList<AiModelOption> Pinned,
        IReadOnlyList<AiModelOption> All,
        ClaudeModelCatalog Catalog);
}
