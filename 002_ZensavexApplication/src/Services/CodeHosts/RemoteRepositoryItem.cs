using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.CodeHosts;

/// <summary>
/// One row of the remote repositories list: a discovered <see cref="RemoteRepository"/> plus its
/// already-imported status.
/// </summary>
/// <param name="ExistingRepositoryId">The local repository id when this remote is already imported; otherwise <see langword="null"/>.</param>
public sealed record RemoteRepositoryItem(RemoteRepository Repository, System.Guid? ExistingRepositoryId);
