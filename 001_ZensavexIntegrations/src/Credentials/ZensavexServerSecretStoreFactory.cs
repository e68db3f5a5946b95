using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Integrations.Credentials;

/// <summary>
/// Builds the Zensavex server's secret store: the session's refresh token and device key, each under
/// its <see cref="ZensavexServerSecretKey.StoreKey"/>. Where the OS has a keychain the secrets go to
/// the registered credential store; on Linux they are files under <c>secretsRoot</c>, readable only
/// by the user.
/// </summary>
public static class ZensavexServerSecretStoreFactory
{
    public static IZensavexServerSecretStore Create(ICredentialStore credentials, string secretsRoot)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(secretsRoot);
        return new KeyedSecretStore(OperatingSystem.IsLinux() ? new FileCredentialStore(secretsRoot) : credentials);
    }

    private sealed class KeyedSecretStore(ICredentialStore store) : IZensavexServerSecretStore
    {
        public Task<string?> GetAsync(ZensavexServerSecretKey key, CancellationToken cancellationToken = default) =>
            store.GetAsync(key.StoreKey, cancellationToken);

        public Task SetAsync(ZensavexServerSecretKey key, string secret, CancellationToken cancellationToken = default) =>
            store.SetAsync(key.StoreKey, secret, cancellationToken);

        public Task DeleteAsync(ZensavexServerSecretKey key, CancellationToken cancellationToken = default) =>
            store.DeleteAsync(key.StoreKey, cancellationToken);
    }
}
