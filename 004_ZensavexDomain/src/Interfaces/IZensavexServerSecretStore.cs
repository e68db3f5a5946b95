using Zensavex.Domain.Dto;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Credential Manager seam for the Zensavex server session: access token,
/// refresh token, signing key. These secrets never belong in the JSON state
/// document, settings, or Infrastructure.Database; the concrete implementation
/// (Windows Credential Manager, DPAPI, or libsecret) lives in the Windows
/// shell and writes only under Zensavex's own namespace.
/// </summary>
public interface IZensavexServerSecretStore
{
    /// <summary>Returns null when the key has never been written.</summary>
    Task<string?> GetAsync(ZensavexServerSecretKey key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes under the given key. Whether an existing secret is replaced depends on the
    /// implementation.
    /// </summary>
    Task SetAsync(ZensavexServerSecretKey key, string secret, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the secret for this key.
    /// </summary>
    Task DeleteAsync(ZensavexServerSecretKey key, CancellationToken cancellationToken = default);
}
