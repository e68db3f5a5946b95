using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Dto;

// A folder's change-set owner: a repository rooted below the folder, keyed by
// RepositoryId, or loose files when the root is the folder itself.
public readonly record struct FolderChangeOwner
{
    /// <summary>
    /// The default value has a root key equal to the folder itself, which marks loose files.
    /// </summary>
    public static readonly FolderChangeOwner LooseFiles = default;

    private FolderChangeOwner(FolderPathKey root, Guid? repositoryId)
        => (Root, RepositoryId) = (root, repositoryId);

    /// <summary>
    /// Refuses a root key for the folder itself, so a repository owner can never be mistaken for
    /// LooseFiles.
    /// </summary>
    public static FolderChangeOwner Repository(FolderPathKey root, Guid? repositoryId) =>
        root.IsRoot
            ? throw new ArgumentException("A repository can't be rooted at the folder itself.", nameof(root))
            : new FolderChangeOwner(root, repositoryId);

    public FolderPathKey Root { get; }
    public Guid? RepositoryId { get; }
    public bool IsLooseFiles => Root.IsRoot;
}
