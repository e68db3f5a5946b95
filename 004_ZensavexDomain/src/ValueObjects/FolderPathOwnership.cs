using Zensavex.Domain.Dto;

namespace Zensavex.Domain.ValueObjects;

/// <summary>
/// Which repository, if any, a path under an opened folder belongs to.
/// </summary>
/// <remarks>
/// A path belongs to the repository whose root contains it; otherwise, unless it is excluded, it
/// belongs to the folder's loose files.
/// </remarks>
public static class FolderPathOwnership
{
    /// <summary>
    /// The owner of <paramref name="path"/>, or <c>null</c> when the path is excluded.
    /// </summary>
    public static FolderChangeOwner? Resolve(
        FolderPathKey path,
        IReadOnlyList<FolderRepositoryRoot> roots,
        IReadOnlyList<FolderPathKey> exclusions,
        FolderPathComparer comparer)
    {
        // Roots are checked before exclusions. Validated roots do not contain one another, so at
        // most one contains the path, and none lies under an exclusion.
        foreach (var root in roots)
        {
            // The first containing root wins; ValidateRoots makes it the only one.
            if (comparer.IsSameOrUnder(path, root.Root))
            {
                return FolderChangeOwner.Repository(root.Root, root.RepositoryId);
            }
        }

        foreach (var exclusion in exclusions)
        {
            if (comparer.IsSameOrUnder(path, exclusion))
            {
                // A path under an exclusion and in no repository has no owner.
                return null;
            }
        }

        return FolderChangeOwner.LooseFiles;
    }

    /// <summary>
    /// Refuses a declaration in which a path could not have exactly one owner: the folder itself
    /// as a root, two equal roots, a root inside another root, or a root under an exclusion.
    /// </summary>
    public static void ValidateRoots(
        IReadOnlyList<FolderRepositoryRoot> roots,
        IReadOnlyList<FolderPathKey> exclusions,
        FolderPathComparer comparer)
    {
        // Every ordered pair is checked both ways, so a root inside another is found whichever
        // comes first in the list.
        for (var i = 0; i < roots.Count; i++)
        {
            var root = roots[i].Root;
            if (root.IsRoot)
            {
                // The folder itself is a repository, which a folder session cannot hold.
                throw new ArgumentException(
                    "The folder itself is a repository, so it can't hold a folder session.", nameof(roots));
            }

            for (var j = 0; j < roots.Count; j++)
            {
                if (i == j)
                {
                    continue;
                }

                var other = roots[j].Root;
                if (comparer.Equals(root, other))
                {
                    throw new ArgumentException(
                        "Two repositories in the folder share one root.", nameof(roots));
                }

                if (comparer.IsStrictlyUnder(root, other))
                {
                    throw new ArgumentException(
                        "A repository lies inside another repository.", nameof(roots));
                }
            }

            // A root that only contains an exclusion is allowed; only a root inside one is
            // refused.
            if (exclusions.Any(exclusion => comparer.IsSameOrUnder(root, exclusion)))
            {
                throw new ArgumentException(
                    "A repository lies inside an excluded path.", nameof(exclusions));
            }
        }
    }
}
