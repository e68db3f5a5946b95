using Microsoft.Extensions.Logging;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.ValueObjects;
using ZensavexServerHttpException = System.Net.Http.HttpRequestException;

namespace Zensavex.Application.Services.ZensavexServer;

/// <summary>What a sign-out did.</summary>
public enum ZensavexSignOutResult
{
    /// <summary>The server revoked the sign-in and this device forgot it.</summary>
    SignedOut,
    /// <summary>The server had already ended the sign-in; this device forgot it.</summary>
    AlreadyGone,
    /// <summary>The server couldn't be told; this device forgot the sign-in anyway.</summary>
    SignedOutLocal,
    /// <summary>The account changed since the caller looked, so nothing was signed out.</summary>
    Recut,
    /// <summary>The unreadable account record and the secrets it named were forgotten.</summary>
    Forgotten,
}

public sealed partial class ZensavexServerAccountService
{
    /// <summary>
    /// Signs out: revokes the refresh token at the server (best effort), deletes this device's
    /// secrets for the sign-in and removes the account record. With
    /// <paramref name="expectedSessionId"/>, only that sign-in is signed out. A corrupt record is
    /// forgotten with the secrets its set-aside copies name.
    /// </summary>
    public async Task<ZensavexSignOutResult> SignOutAsync(string? expectedSessionId = null, CancellationToken cancellationToken = default)
    {
        var standing = _store.Observe();
        if (!standing.IsAvailable)
        {
            var slots = _store.SetAsideSlots();
            if (!_store.ForgetCorrupt())
            {
                throw Unavailable(standing.Availability);
            }

            foreach (var slot in slots)
            {
                await TryDeleteAsync(slot);
            }

            ClearProblems();
            ForgetSession();
            RaiseChanged();
            return ZensavexSignOutResult.Forgotten;
        }

        if (standing.Record is not { } record)
        {
            return ZensavexSignOutResult.AlreadyGone;
        }

        if (expectedSessionId is not null && !string.Equals(record.SessionId, expectedSessionId, StringComparison.Ordinal))
        {
            return ZensavexSignOutResult.Recut;
        }

        TakePendingSignIn();
        lock (_lock)
        {
            // From here on no request opens a session on this refresh token again.
            _retiring = record.RefreshTokenKey;
            _session = null;
        }

        var result = record.State == ZensavexServerAccountState.SignedIn
            ? await RevokeAtServerAsync(record, cancellationToken)
            : ZensavexSignOutResult.AlreadyGone;

        if (!_store.DeleteIfSession(record.SessionId))
        {
            return ZensavexSignOutResult.Recut;
        }

        await TryDeleteAsync(record.RefreshTokenKey);
        await TryDeleteAsync(record.DeviceKeySlot);
        ForgetSession();
        ClearProblems();
        _logger.LogInformation("Signed out of the Zensavex server ({Result})", result);
        RaiseChanged();
        return result;
    }

    async Task<ZensavexSignOutResult> RevokeAtServerAsync(ZensavexServerAccountRecord record, CancellationToken cancellationToken)
    {
        try
        {
            var refreshToken = await _secrets.GetAsync(record.RefreshTokenKey, cancellationToken);
            if (string.IsNullOrEmpty(refreshToken) || ZensavexServerOrigin.Of(record.Origin) is not { } origin)
            {
                return ZensavexSignOutResult.SignedOutLocal;
            }

            var server = await ZensavexServerBinder.ConnectAsync(_client, origin, _options.AppVersion, cancellationToken);
            if (server.RevocationEndpoint is null)
            {
                return ZensavexSignOutResult.SignedOutLocal;
            }

            await _client.RevokeAsync(server.RevocationEndpoint, server.ClientId, refreshToken, "refresh_token", cancellationToken);
            return ZensavexSignOutResult.SignedOut;
        }
        catch (ZensavexServerOAuthException ex) when (ex.IsInvalidGrant)
        {
            return ZensavexSignOutResult.AlreadyGone;
        }
        catch (Exception ex) when (ex is ZensavexServerBindingException or ZensavexServerOAuthException or ZensavexServerResponseException
                                       or ZensavexServerHttpException or TimeoutException or CredentialStoreException)
        {
            _logger.LogInformation("The Zensavex server was not told of the sign-out ({Error})", ex.GetType().Name);
            return ZensavexSignOutResult.SignedOutLocal;
        }
    }
}
