using Zensavex.Domain.Dto;

namespace Zensavex.Domain.ValueObjects;

/// <summary>
/// A repository root registered with a folder, paired with the repository id it belongs to.
/// <see cref="RepositoryId"/> is null when the root has no repository id.
/// </summary>
public sealed record FolderRepositoryRoot(Guid? RepositoryId, FolderPathKey Root);

/// <summary>
/// Routes a watcher path to the one identity that owns it. Repositories are checked first,
/// then exclusions, then loose files.
/// </summary>
public static class FolderPathOwnership
{
	/// <summary>
	/// Returns the identity that owns <paramref name="path"/>, or <c>null</c> when the path lies
	/// inside an exclusion. The first root in <paramref name="roots"/> that holds the path wins.
	/// </summary>
	public static FolderChangeOwner? Resolve(
		FolderPathKey path,
		IReadOnlyList<FolderRepositoryRoot> roots,
		IReadOnlyList<FolderPathKey> exclusions,
		FolderPathComparer comparer)
	{
		// Repositories are checked before exclusions, so a repository root keeps its changes even
		// under an excluded path, although ValidateRoots rejects that layout.
		foreach (var root in roots)
		{
			if (comparer.IsSameOrUnder(path, root.Root))
				return FolderChangeOwner.Repository(root.Root, root.RepositoryId);
		}

		foreach (var exclusion in exclusions)
		{
			if (comparer.IsSameOrUnder(path, exclusion))
				return null;
		}

		// A path under no root and no exclusion, including the folder root itself, falls to the
		// loose files.
		return FolderChangeOwner.LooseFiles;
	}

	/// <summary>
	/// Rejects a repository at the folder root itself, duplicate and nested repository roots,
	/// and repository roots that lie inside an exclusion.
	/// </summary>
	public static void ValidateRoots(
		IReadOnlyList<FolderRepositoryRoot> roots,
		IReadOnlyList<FolderPathKey> exclusions,
		FolderPathComparer comparer)
	{
		for (var index = 0; index < roots.Count; index++)
		{
			var root = roots[index].Root;
			// A repository at the folder root would hold every path, leaving nothing for
			// exclusions or loose files.
			if (root.IsRoot)
				throw new ArgumentException("The folder itself is a repository, so it can't hold a folder session.", nameof(roots));

			for (var other = 0; other < roots.Count; other++)
			{
				if (index == other)
					continue;
				var otherRoot = roots[other].Root;

				if (comparer.Equals(root, otherRoot))
					throw new ArgumentException("Two repositories in the folder share one root.", nameof(roots));
				// Only one direction is tested because the loop visits every ordered pair, so a
				// nested root is caught when either root comes first.
				if (comparer.IsStrictlyUnder(root, otherRoot))
					throw new ArgumentException("A repository lies inside another repository.", nameof(roots));
			}

			// Same-or-under rejects a root equal to an exclusion as well as one inside it.
			if (exclusions.Any(exclusion => comparer.IsSameOrUnder(root, exclusion)))
				throw new ArgumentException("A repository lies inside an excluded path.", nameof(exclusions));
		}
	}
}
