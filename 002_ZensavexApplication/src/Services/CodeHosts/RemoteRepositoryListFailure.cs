namespace Zensavex.Application.Services.CodeHosts;

/// <summary>Why a code host could not be listed.</summary>
public enum RemoteRepositoryListFailure
{
    NotAuthorized,
    Forbidden,
    RateLimited,
    Other
}
