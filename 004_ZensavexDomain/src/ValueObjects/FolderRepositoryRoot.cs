namespace Zensavex.Domain.ValueObjects;

/// <summary>A repository in an opened folder, by the folder-relative path its repository root sits at.</summary>
public sealed record FolderRepositoryRoot(Guid? RepositoryId, FolderPathKey Root);
