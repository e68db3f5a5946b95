using Zensavex.Domain.Dto;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.ZensavexServer;

/// <summary>
/// One sign-in's tokens: the access token held in memory until shortly before it expires, the
/// refresh token in the secret store under <see cref="RefreshTokenSlot"/>, rotated on every
/// refresh. A request refused with 401 is sent once more on a fresh token. A refresh the server
/// refuses (<c>invalid_grant</c>), a refresh token gone from the store, or a fresh token refused
/// again ends the session for good and tells the owner through <c>onEndedByServer</c>.
/// </summary>
public sealed class ZensavexServerTokenSession
{
    /// <summary>An access token is renewed this long before the server says it expires.</summary>
    static readonly TimeSpan ExpirySlack = TimeSpan.FromSeconds(30);

    /// <summary>Used for a token answer that states no lifetime.</summary>
    static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(5);

    readonly IZensavexServerClient _client;
    readonly IZensavexServerSecretStore _secrets;
    readonly TimeProvider _time;
    readonly Func<ZensavexServerTokenSession, ZensavexServerSessionEnd, Task> _onEndedByServer;
    readonly SemaphoreSlim _refresh = new(1, 1);
    string? _accessToken;
    DateTimeOffset _expiresAt;
    volatile bool _ended;

    public ZensavexServerTokenSession(
        BoundZensavexServer server,
        ZensavexServerSecretKey refreshTokenSlot,
        IZensavexServerClient client,
        IZensavexServerSecretStore secrets,
        TimeProvider time,
        Func<ZensavexServerTokenSession, ZensavexServerSessionEnd, Task> onEndedByServer,
        ZensavexServerTokenResponse? initialToken = null)
    {
        Server = server ?? throw new ArgumentNullException(nameof(server));
        RefreshTokenSlot = refreshTokenSlot ?? throw new ArgumentNullException(nameof(refreshTokenSlot));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _onEndedByServer = onEndedByServer ?? throw new ArgumentNullException(nameof(onEndedByServer));
        if (initialToken?.AccessToken is { Length: > 0 } access)
        {
            _accessToken = access;
            _expiresAt = _time.GetUtcNow() + (initialToken.ExpiresIn ?? DefaultLifetime) - ExpirySlack;
        }
    }

    public BoundZensavexServer Server { get; }

    public ZensavexServerSecretKey RefreshTokenSlot { get; }

    /// <summary>True once the server has ended this session; it is never used again.</summary>
    public bool IsEnded => _ended;

    /// <summary>Sends one API call on this session's access token.</summary>
    /// <exception cref="ZensavexServerSignedOutException">The session has ended.</exception>
    public async Task<ZensavexServerApiResponse> SendAsync(ZensavexServerApiRequest request, CancellationToken cancellationToken)
    {
        var token = await AccessTokenAsync(forceRefresh: false, cancellationToken);
        var response = await _client.SendAsync(request, token, cancellationToken);
        if (response.Status != 401)
        {
            return response;
        }

        // The token may have been revoked or expired early: one more try on a fresh one.
        var fresh = await AccessTokenAsync(forceRefresh: true, cancellationToken, refused: token);
        response = await _client.SendAsync(request, fresh, cancellationToken);
        if (response.Status == 401)
        {
            await EndAsync(ZensavexServerSessionEnd.TokenUnavailable);
        }

        return response;
    }

    async Task<string> AccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken, string? refused = null)
    {
        ThrowIfEnded();
        await _refresh.WaitAsync(cancellationToken);
        try
        {
            ThrowIfEnded();
            // Another caller refreshed while this one waited: its token is the fresh one.
            var current = _accessToken;
            if (current is not null && _time.GetUtcNow() < _expiresAt && (!forceRefresh || !string.Equals(current, refused, StringComparison.Ordinal)))
            {
                return current;
            }

            string? refreshToken;
            try
            {
                refreshToken = await _secrets.GetAsync(RefreshTokenSlot, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The store can't be read just now: not the server's verdict, so the session stays.
                throw new ZensavexServerSignedOutException("Zensavex couldn't read its sign-in from this device's secret store. Try again.");
            }

            if (string.IsNullOrEmpty(refreshToken))
            {
                await EndCoreAsync(ZensavexServerSessionEnd.TokenUnavailable);
                throw new ZensavexServerSignedOutException("This device no longer holds the sign-in. Sign in again.");
            }

            ZensavexServerTokenResponse answer;
            try
            {
                answer = await _client.RefreshAsync(Server.TokenEndpoint, Server.ClientId, refreshToken, cancellationToken);
            }
            catch (ZensavexServerOAuthException ex) when (ex.IsInvalidGrant)
            {
                await EndCoreAsync(ZensavexServerSessionEnd.RefreshRejected);
                throw new ZensavexServerSignedOutException("The Zensavex server ended this sign-in. Sign in again.");
            }

            if (string.IsNullOrEmpty(answer.AccessToken))
            {
                throw new ZensavexServerResponseException("The token endpoint issued no access token.");
            }

            // Rotation: the new refresh token replaces the old before the access token is used.
            if (!string.IsNullOrEmpty(answer.RefreshToken) && !string.Equals(answer.RefreshToken, refreshToken, StringComparison.Ordinal))
            {
                await _secrets.SetAsync(RefreshTokenSlot, answer.RefreshToken, CancellationToken.None);
            }

            _accessToken = answer.AccessToken;
            _expiresAt = _time.GetUtcNow() + (answer.ExpiresIn ?? DefaultLifetime) - ExpirySlack;
            return answer.AccessToken;
        }
        finally
        {
            _refresh.Release();
        }
    }

    async Task EndAsync(ZensavexServerSessionEnd reason)
    {
        await _refresh.WaitAsync(CancellationToken.None);
        try
        {
            await EndCoreAsync(reason);
        }
        finally
        {
            _refresh.Release();
        }
    }

    async Task EndCoreAsync(ZensavexServerSessionEnd reason)
    {
        if (_ended)
        {
            return;
        }

        _ended = true;
        _accessToken = null;
        await _onEndedByServer(this, reason);
    }

    void ThrowIfEnded()
    {
        if (_ended)
        {
            throw new ZensavexServerSignedOutException("The Zensavex server ended this sign-in. Sign in again.");
        }
    }
}
