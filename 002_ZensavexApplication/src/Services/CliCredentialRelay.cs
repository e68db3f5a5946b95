using Zensavex.Application.Services.Accounts;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// <see cref="ICliCredentialRelay"/> over the one <see cref="ICredentialStore"/>: Identity Accounts
/// keys are read straight from the store, linked-credential locator keys are resolved through the
/// optional <see cref="IIntegrationAccountService"/>, and anything else yields null.
/// </summary>
public sealed class CliCredentialRelay(
    ICredentialStore store,
    IIntegrationAccountService? accounts = null) : ICliCredentialRelay
{
    /// <inheritdoc />
    public Task<string?> ReadAsync(string key, CancellationToken cancellationToken = default)
    {
        // Only store keys of the exact three-part account shape are read; any other key is never
        // passed to the store, so the tool cannot reach other entries through this relay.
        if (IsIntegrationAccountKey(key))
        {
            return store.GetAsync(key, cancellationToken);
        }

        // With no account service supplied, locator keys fall through to null as if unknown.
        if (accounts is not null && LinkedCredentialLocator.IsLocator(key))
        {
            return accounts.GetLinkedTokenAsync(key, cancellationToken);
        }

        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// True for keys inside the Identity Accounts credential lane (<c>zensavex/{provider}/{guid}</c>).
    /// </summary>
    internal static bool IsIntegrationAccountKey(string key)
    {
        // A key with more or fewer slashes gives a part count other than three and is rejected.
        var parts = key.Split('/');
        return parts.Length == 3 &&
               parts[0] == "zensavex" &&
               Enum.GetNames<ProviderKind>().Any(name => string.Equals(name, parts[1], StringComparison.OrdinalIgnoreCase)) &&
               Guid.TryParseExact(parts[2], "N", out _);
    }
}
