using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

/// <summary>
/// Hands a child process the record Zensavex itself wrote (<see cref="IIntegrationAccountService"/>), redirected into an environment
/// variable its tooling already reads -- so there is one refresh token in one record rather than a second copy in the child's files.
/// </summary>
/// <remarks>
/// Scoped deliberately to the integration-account namespace rather than being a general "read any credential into a spawned CLI"
/// service: relaying a host's own keys or the personal GitHub token into a process Zensavex launched would widen those secrets' blast
/// radius for nothing, since none of the CLIs Zensavex drives read them from an environment variable anyway.
/// </remarks>
public sealed class CliCredentialRelay(ICredentialStore store) : ICliCredentialRelay
{
    /// <inheritdoc/>
    public Task<string?> ReadAsync(string key, CancellationToken cancellationToken = default)
    {
        // Anything off the integration-account key shape is refused before it reaches the store, so a caller cannot learn which
        // other secrets exist (or project an unrelated credential into a spawned CLI) by asking.
        if (!IsIntegrationAccountKey(key))
        {
            // A rejected key looks the same to the caller as a key that is not in the store.
            return Task.FromResult<string?>(null);
        }

        return store.GetAsync(key, cancellationToken);
    }

    /// <summary>The key shape <see cref="IIntegrationAccountService"/> writes (<c>zensavex/{provider}/{guid}</c>), and nothing else.</summary>
    internal static bool IsIntegrationAccountKey(string key)
    {
        // A key with a trailing or doubled slash gives more or empty parts and is refused, for
        // example "zensavex/x/" splits into three with an empty guid.
        var parts = key.Split('/');
        // The provider match ignores case but "zensavex" must match exactly, and the guid must be 32
        // hex digits with no hyphens or braces.
        return parts.Length == 3 && parts[0] == "zensavex" && Enum.GetNames<ProviderKind>().Any(k => string.Equals(k, parts[1], StringComparison.OrdinalIgnoreCase)) && Guid.TryParseExact(parts[2], "N", out _);
    }
}
