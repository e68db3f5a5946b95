namespace Zensavex.App.Services;

using System;

/// <summary>
/// Which project a create-form submission targets. With a repository,
/// <paramref name="RepositoryId"/> names it and <paramref name="Path"/> is its
/// local path when known; with a top-level folder, <paramref name="FolderId"/>
/// names it and the item is repo-less. Two choices are equal when they name
/// the same repository and folder.
/// </summary>
public sealed record ProjectChoice(
    Guid? RepositoryId,
    string? Name,
    string? Path = null,
    Guid? FolderId = null)
{
    /// <summary>No repository and no folder.</summary>
    public static ProjectChoice NoProject { get; } = new(null, null, null);

    /// <summary>A chosen repository the item joins.</summary>
    public static ProjectChoice ForRepository(Guid repositoryId, string? name = null, string? path = null)
        => new(repositoryId, name, path);

    /// <summary>A chosen/created top-level folder; the item joins repo-less.</summary>
    public static ProjectChoice ForFolder(Guid folderId, string name, string path)
        => new(null, name, path, folderId);

    /// <summary>No repository — either no project at all or a repo-less folder.</summary>
    public bool IsNoProject => RepositoryId is null;

    /// <summary>A top-level folder (named by <see cref="FolderId"/>) rather than a repository or nothing.</summary>
    public bool IsFolder => FolderId is not null;

    /// <summary>
    /// Name and Path are ignored: two choices naming the same repository and folder are equal even
    /// when their labels or paths differ.
    /// </summary>
    public bool Equals(ProjectChoice? other)
        => other is not null && RepositoryId == other.RepositoryId && FolderId == other.FolderId;

    /// <summary>
    /// Hashes the same two fields Equals compares, keeping equal choices in the same hash bucket.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(RepositoryId, FolderId);
}
