namespace Zensavex.App.Services;

// Written from its callers (AntigravityCatalogReader.ParseModels, AntigravityModels,
// HarnessDefaults.AntigravityModel, WorkspaceDefaults): the models `agy models` lists, folded
// into families with their effort levels.

/// <summary>One line of the listing.</summary>
/// <param name="Slug">The model id as listed.</param>
/// <param name="DisplayName">Its display name as listed.</param>
/// <param name="FamilyId">The family it folds into (the slug itself when it stands alone).</param>
/// <param name="Level">Its effort level; empty when it stands alone.</param>
public sealed record AntigravityModelEntry(string Slug, string DisplayName, string FamilyId, string Level);

/// <summary>A model family and the effort levels the listing offers for it.</summary>
public sealed record AntigravityModelFamily(string Id, string DisplayName, IReadOnlyList<string> Levels)
{
    public bool Offers(string? level) =>
        level is { Length: > 0 } && Levels.Contains(level, StringComparer.Ordinal);
}

public sealed record AntigravityCatalog(IReadOnlyList<AntigravityModelFamily> Families, IReadOnlyList<AntigravityModelEntry> Entries)
{
    public static AntigravityCatalog Empty { get; } = new([], []);

    /// <summary>The family with this id, or null.</summary>
    public AntigravityModelFamily? Find(string? id) =>
        id is { Length: > 0 } ? Families.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.Ordinal)) : null;

    /// <summary>The listed entry with this slug, or null.</summary>
    public AntigravityModelEntry? EntryFor(string? slug) =>
        slug is { Length: > 0 } ? Entries.FirstOrDefault(e => string.Equals(e.Slug, slug, StringComparison.Ordinal)) : null;

    /// <summary>Whether the id names a family or a listed entry.</summary>
    public bool Knows(string? id) => Find(id) is not null || EntryFor(id) is not null;
}
