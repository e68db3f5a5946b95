using System;
using Zensavex.Domain.Enums;
namespace Zensavex.Domain.Dto;

/// <summary>
/// Provider-supplied metadata about a repository visible to the
/// authenticated user.
/// </summary>
public sealed record RemoteRepository(
    string ExternalId,
    string FullName,
    string Name,
    string HttpsCloneUrl,
    string SshCloneUrl,
    string WebUrl,
    RepositoryVisibility Visibility,
    DateTimeOffset? LastActivityAt);
