using System;
using System.Collections.Generic;

namespace Zensavex.Domain.Dto.Catalog;

/// <summary>
/// One plugin in the Zensavex plugin directory - its source repository, its review state, and the
/// components the directory's submitter reported it provides.
/// </summary>
/// <param name="Id">
/// The directory's listing identifier.
/// </param>
/// <param name="Name">
/// The plugin's name.
/// </param>
/// <param name="Summary">
/// Short description of the plugin.
/// </param>
/// <param name="RepositoryUrl">
/// The plugin's source repository URL.
/// </param>
/// <param name="RepositoryPath">
/// The in-repository path to the plugin's containing directory, or <see langword="null"/> when
/// the plugin is the whole repository.
/// </param>
/// <param name="ReviewedCommit">
/// The commit the directory last reviewed, or <see langword="null"/> when the listing has no
/// reviewed commit.
/// </param>
/// <param name="ReviewState">
/// The directory's review state for the listing.
/// </param>
/// <param name="ReviewedBy">
/// Identifies who reviewed the listing.
/// </param>
/// <param name="IconUrl">
/// A URL to the plugin's icon, or <see langword="null"/> when the listing has none.
/// </param>
/// <param name="Components">
/// The components the directory reports the plugin provides - the directory's claimed surface,
/// not the plugin's own self-description.
/// </param>
/// <param name="AddedAt">
/// When the listing was added, or <see langword="null"/> when the directory didn't report it.
/// </param>
/// <param name="UpdatedAt">
/// When the listing was last updated, or <see langword="null"/> when the directory didn't report it.
/// </param>
/// <param name="PopularityOrder">
/// The directory's usage-rank signal for the listing.
/// </param>
public sealed record DirectoryPluginListing(
    string Id,
    string Name,
    string Summary,
    string RepositoryUrl,
    string? RepositoryPath,
    string? ReviewedCommit,
    string ReviewState,
    string ReviewedBy,
    string? IconUrl,
    IReadOnlyList<DirectoryComponent> Components,
    DateTimeOffset? AddedAt,
    DateTimeOffset? UpdatedAt,
    int PopularityOrder);
