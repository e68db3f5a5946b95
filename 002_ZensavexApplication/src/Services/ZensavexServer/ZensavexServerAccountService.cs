using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ZensavexServerHttpException = System.Net.Http.HttpRequestException;

namespace Zensavex.Application.Services.ZensavexServer;

/// <summary>
/// Who the human is signed in to Zensavex as: the connection on this computer and the flows that
/// change it. It signs in to Zensavex Cloud or to a self-hosted Zensavex server the human enters,
/// keeps the refresh token in the secret store, reads the account back so a later launch comes
/// up signed in, and publishes <see cref="ZensavexServerAccountView"/> to whoever asks.
/// </summary>
/// <remarks>
/// The sign-in runs in the browser and comes back to the loopback listener
/// <see cref="ILoopbackRedirectListener"/> supplies.
/// </remarks>
public sealed partial class ZensavexServerAccountService : IZensavexServerAccountService, IZensavexServerConnection
{
    const string Triggers = "triggers";

    /// <summary>
    /// The <c>problem.code</c> the public-key endpoints answer for "this sign-in has no device key".
    /// </summary>
    const string NoDeviceKey = "no_device_key";

    readonly IZensavexServerClient _client;
    readonly ILoopbackRedirectListener _listener;
    readonly IZensavexServerSecretStore _secrets;
    readonly ZensavexServerAccountStore _store;
    readonly IFilesystemOpener _browser;
    readonly ZensavexServerOptions _options;
    readonly TimeProvider _time;
    readonly ILogger _logger;

    /// <summary>Serialises the device-key operations.</summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>Guards the service's state.</summary>
    readonly Lock _lock = new();
    long _attempt;
    PendingSignIn? _signIn;
    /// <summary>
    /// The live token session for the signed-in account. <c>null</c> until first needed.
    /// </summary>
    ZensavexServerTokenSession? _session;
    /// <summary>The refresh-token slot of a session being retired — never handed back.</summary>
    ZensavexServerSecretKey? _retiring;
    /// <summary>
    /// The loaded device key and the secret slot it was loaded from. The key is loaded again when
    /// the slot no longer matches the signed-in account's.
    /// </summary>
    (ZensavexServerSecretKey Slot, ZensavexServerDeviceKey Key)? _deviceKey;
    string? _problem;
    (string SessionId, string Message)? _keyProblem;
    string? _updateRequiredFor;
    Task<ZensavexAccountCheck>? _checking;
    /// <summary>
    /// The standing at the last raise to connection subscribers. <c>null</c> until something subscribes.
    /// </summary>
    StandingKey? _published;

    public ZensavexServerAccountService(
        IZensavexServerClient client,
        ILoopbackRedirectListener listener,
        IZensavexServerSecretStore secrets,
        ZensavexServerAccountStore store,
        IFilesystemOpener browser,
        ZensavexServerOptions options,
        TimeProvider time,
        ILogger<ZensavexServerAccountService>? logger = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _listener = listener ?? throw new ArgumentNullException(nameof(listener));
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _browser = browser ?? throw new ArgumentNullException(nameof(browser));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        // The logger is optional; a NullLogger stands in so logging calls need no null checks.
        _logger = (ILogger?)logger ?? NullLogger.Instance;
    }

    /// <summary>The external-account view. Raised when it may have changed.</summary>
    public event EventHandler? Changed;

    /// <summary>Raised when the account's standing changes.</summary>
    event EventHandler IZensavexServerConnection.Changed
    {
        add
        {
            // The store is read outside the lock, and _published is set only for the first
            // subscriber. A later subscriber does not reset the baseline that decides when a raise
            // is due.
            var current = StandingKey.Of(_store.Observe());
            lock (_lock)
            {
                _published ??= current;
                _connectionChanged += value;
            }
        }
        remove { lock (_lock) _connectionChanged -= value; }
    }

    /// <summary>Raised when <see cref="_published"/> changes and a connection subscriber is present.</summary>
    EventHandler? _connectionChanged;

    /// <summary>
    /// The most recently started sign-in's completion — exposed so a caller can wait for it.
    /// </summary>
    internal Task? LastSignIn { get; private set; }

    /// <summary>
    /// The record of the account that's actually signed in — or <c>null</c>.
    /// </summary>
    public ZensavexServerAccountRecord? SignedInAccount => _store.Observe().SignedIn;

    /// <summary>
    /// Who Zensavex is signed in as — or what keeps it from saying.
    /// </summary>
    public ZensavexAccountStanding Standing => _store.Observe();

    /// <summary>
    /// Whether <see cref="SignedInAccount"/>'s host answered <c>426</c> at the version Zensavex
    /// identifies as, and Zensavex has said so since Zensavex last found it to accept that version.
    /// </summary>
    public bool UpdateRequired
    {
        get
        {
            string? flagged;
            lock (_lock) flagged = _updateRequiredFor;
            // The flag applies only while the signed-in session id equals the one flagged, so a
            // new sign-in starts without the update line.
            return flagged is not null && string.Equals(SignedInAccount?.SessionId, flagged, StringComparison.Ordinal);
        }
    }

    /// <inheritdoc />
    public Task<ZensavexServerAccountView> GetViewAsync(CancellationToken cancellationToken = default)
    {
        var standing = _store.Observe();
        PendingSignIn? pending;
        string? lastProblem;
        (string SessionId, string Message)? keyProblem;
        string? updateRequiredFor;
        lock (_lock)
        {
            pending = _signIn;
            lastProblem = _problem;
            keyProblem = _keyProblem;
            updateRequiredFor = _updateRequiredFor;
        }

        var isMacOS = OperatingSystem.IsMacOS();

        // A pending sign-in takes precedence over the stored record, so the view shows SigningIn
        // for the new server while the old record is still on file.
        if (pending is not null)
        {
            var origin = pending.Server.Origin;
            return Task.FromResult(new ZensavexServerAccountView(
                ZensavexServerAccountPhase.SigningIn,
                origin.ToString(),
                origin.Authority,
                ZensavexCloud.NameOf(origin, pending.Server.DisplayName),
                null,
                false,
                pending.Server.OffersTriggers,
                null)
            {
                IsZensavexCloud = ZensavexCloud.Is(origin),
                ServerLabel = ZensavexCloud.Describe(origin),
            });
        }

        if (!standing.IsAvailable)
        {
            return Task.FromResult(ZensavexServerAccountView.SignedOut with
            {
                Problem = lastProblem ?? ZensavexAccountCopy.UnavailableSentence(standing.Availability, isMacOS),
                Availability = standing.Availability,
                Attention = ZensavexAccountAttention.Unavailable,
            });
        }

        var stored = standing.Record;
        if (stored is null)
        {
            return Task.FromResult(ZensavexServerAccountView.SignedOut with { Problem = lastProblem });
        }

        var storedOrigin = ZensavexServerOrigin.Of(stored.Origin);
        var signedIn = stored.State == ZensavexServerAccountState.SignedIn;
        // Shown only for a signed-in record whose session id was flagged; a parked record shows
        // SignInAgain instead.
        var updateRequired = signedIn && string.Equals(updateRequiredFor, stored.SessionId, StringComparison.Ordinal);
        var attention = !signedIn ? ZensavexAccountAttention.SignInAgain
            : updateRequired ? ZensavexAccountAttention.UpdateZensavex
            : ZensavexAccountAttention.None;
        // The line for a parked or outdated sign-in is composed here, at read time, for
        // whichever account is signed in — so it never goes stale when the sign-in does.
        lastProblem ??= attention switch
        {
            ZensavexAccountAttention.SignInAgain => ZensavexAccountCopy.ParkedSentence(stored.ParkReason, storedOrigin, isMacOS),
            ZensavexAccountAttention.UpdateZensavex => ZensavexAccountCopy.UpdateSentence(storedOrigin),
            _ => null,
        };

        return Task.FromResult(new ZensavexServerAccountView(
            signedIn ? ZensavexServerAccountPhase.SignedIn : ZensavexServerAccountPhase.SignedOut,
            stored.Origin,
            storedOrigin?.Authority ?? stored.Origin,
            ZensavexCloud.NameOf(storedOrigin, stored.ServerName),
            stored.Email ?? stored.UserName,
            signedIn && stored.IsDeviceKeyConfirmed,
            stored.OffersTriggers,
            lastProblem)
        {
            UserName = stored.UserName,
            Email = stored.Email,
            IsZensavexCloud = ZensavexCloud.Is(storedOrigin),
            ServerLabel = ZensavexCloud.Describe(storedOrigin),
            SessionId = stored.SessionId,
            ParkReason = signedIn ? null : stored.ParkReason,
            Attention = attention,
            DeviceKeyProblem = signedIn && keyProblem is { } forKey
                               && string.Equals(forKey.SessionId, stored.SessionId, StringComparison.Ordinal)
                ? forKey.Message
                : null,
            ProfileCheckedAt = stored.ProfileCheckedAt,
        });
    }

    /// <inheritdoc />
    public async Task<string?> BeginSignInAsync(ZensavexSignInTarget target, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);

        var standing = _store.Observe();
        ZensavexServerOrigin origin;
        switch (target)
        {
            case ZensavexSignInTarget.CloudTarget:
                origin = ZensavexCloud.Origin;
                break;
            case ZensavexSignInTarget.StoredServerTarget:
                // The stored origin is used even if the record is parked; only a missing or
                // unparseable origin refuses.
                if (standing.Record is not { } record || ZensavexServerOrigin.Of(record.Origin) is not { } stored)
                {
                    return "Zensavex has no server to sign in to again. Sign in to Zensavex Cloud.";
                }

                origin = stored;
                break;
            case ZensavexSignInTarget.AddressTarget address:
                if (!ZensavexServerOrigin.TryParse(address.Value, _options.AllowLoopbackHttp, out var parsed, out var problem))
                {
                    return problem;
                }

                // TryParse returned true, so parsed is non-null here.
                origin = parsed!;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(target));
        }

        // The store's Newer or Unreadable states refuse a sign-in, because a new record written
        // now would overwrite a file Zensavex cannot read.
        if (standing.Availability is ZensavexAccountAvailability.Newer or ZensavexAccountAvailability.Unreadable)
        {
            return ZensavexAccountCopy.UnavailableSentence(standing.Availability, OperatingSystem.IsMacOS());
        }

        if (standing.SignedIn is { } already)
        {
            var alreadyAt = ZensavexServerOrigin.Of(already.Origin);
            return $"You're already signed in to {ZensavexAccountCopy.ServerInSentence(alreadyAt)}. Sign out first.";
        }

        long attempt;
        PendingSignIn? abandoned;
        lock (_lock)
        {
            // Every new attempt increments the counter. Any await in an older attempt then finds
            // IsCurrent false and returns null, so its result never overwrites the newer one.
            attempt = _attempt = _attempt + 1;
            abandoned = _signIn;
            _signIn = null;
            _problem = null;
        }

        if (abandoned is not null)
        {
            // The human tries again: the last sign-in's answer, whenever it comes, goes nowhere.
            abandoned.Cancel();
            RaiseChanged();
        }

        BoundZensavexServer server;
        try
        {
            server = await ZensavexServerBinder.ConnectAsync(_client, origin, _options.AppVersion, cancellationToken);
        }
        catch (ZensavexServerBindingException ex)
        {
            // A different answer now stands — the human moved on before the read returned.
            return IsCurrent(attempt) ? ex.Message : null;
        }

        if (!IsCurrent(attempt))
        {
            return null;
        }

        ILoopbackRedirect redirect;
        try
        {
            redirect = _listener.Listen(server.RedirectHosts, server.RedirectPath);
        }
        catch (InvalidOperationException)
        {
            return $"Zensavex could not listen on {ZensavexAccountCopy.ThisMachine()}'s loopback address for the sign-in.";
        }

        var request = ZensavexServerAuthorizationRequest.Create(server, redirect.RedirectUri);
        var pending = new PendingSignIn(server, request, redirect);

        bool superseded;
        // The attempt is checked again after the listener opened, because CancelSignIn or another
        // BeginSignInAsync may have bumped _attempt meanwhile.
        lock (_lock)
        {
            superseded = _attempt != attempt;
            if (!superseded)
            {
                _signIn = pending;
            }
        }

        if (superseded)
        {
            // The human cancelled while the listener was opening. Bind nothing.
            await redirect.DisposeAsync();
            return null;
        }

        try
        {
            await _browser.OpenUrlAsync(request.AuthorizationUrl.AbsoluteUri, cancellationToken);
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                // Clears _signIn only if it still holds this pending sign-in, so a failure here
                // never erases a newer attempt's pending sign-in.
                if (ReferenceEquals(_signIn, pending)) _signIn = null;
            }

            pending.Cancel();
            await redirect.DisposeAsync();
            // Cancellation propagates as an exception; every other browser failure becomes the
            // returned sentence.
            if (ex is OperationCanceledException) throw;
            return "Zensavex could not open your browser for the sign-in.";
        }

        // Completion runs on the thread pool with no caller token, so the caller's cancellation
        // ends only its own wait; the sign-in itself stops through pending.Cancel.
        pending.Completion = Task.Run(() => CompleteSignInAsync(pending), CancellationToken.None);
        LastSignIn = pending.Completion;
        RaiseChanged();
        return null;
    }

    /// <inheritdoc />
    public void CancelSignIn()
    {
        if (TakePendingSignIn())
        {
            RaiseChanged();
        }
    }

    /// <inheritdoc />
    public Task<ZensavexAccountCheck> RefreshAccountAsync(CancellationToken cancellationToken = default)
    {
        Task<ZensavexAccountCheck> shared;
        lock (_lock)
        {
            // The shared check runs to the end regardless of who's waiting here; each caller
            // only abandons its own wait for it.
            shared = _checking ??= Task.Run(RunCheckAsync, CancellationToken.None);
        }

        return shared.WaitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<string?> SetUpDeviceKeyAsync(CancellationToken cancellationToken = default)
    {
        // Through the same guarded path the session uses, so the button issues exactly the
        // PUT a request would have met.
        var (exception, problem) = await ProveAsync(null, cancellationToken);
        return exception is null ? null : problem;
    }

    /// <inheritdoc />
    public async Task<BoundZensavexServer> GetServerAsync(CancellationToken cancellationToken = default)
    {
        var account = SignedInOrThrow();
        return (await EnsureSessionAsync(account, cancellationToken)).Server;
    }

    /// <inheritdoc />
    public async Task<ZensavexServerApiResponse> SendAsync(
        string method,
        string apiPath,
        string? jsonBody = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        var account = SignedInOrThrow();
        var session = await EnsureSessionAsync(account, cancellationToken);
        return await SendCoreAsync(session, account,
            new ZensavexServerApiRequest(method, session.Server.Api(apiPath), jsonBody, timeout),
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<ZensavexServerApiResponse> SendForSessionAsync(
        string expectedSessionId,
        string method,
        string apiPath,
        string? jsonBody = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(expectedSessionId);
        var account = SignedInOrThrow();
        // A request made for a sign-in that is no longer the signed-in one is refused.
        if (!string.Equals(account.SessionId, expectedSessionId, StringComparison.Ordinal))
        {
            throw AccountChanged();
        }

        var session = await EnsureSessionAsync(account, cancellationToken);
        return await SendCoreAsync(session, account,
            new ZensavexServerApiRequest(method, session.Server.Api(apiPath), jsonBody, timeout),
            cancellationToken);
    }

    /// <inheritdoc />
    public string? DeviceKeyProblem
    {
        get
        {
            (string SessionId, string Message)? problem;
            lock (_lock) problem = _keyProblem;
            // Read at, not remembered for: the sign-in the line was taken on may be
            // gone by now, and then there is nothing for it to say about.
            return problem is { } forKey
                   && string.Equals(SignedInAccount?.SessionId, forKey.SessionId, StringComparison.Ordinal)
                ? forKey.Message
                : null;
        }
    }

    /// <inheritdoc />
    public async Task<ZensavexServerApiResponse> PatchAsync(
        string apiPath,
        string mergePatch,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mergePatch);
        var account = SignedInOrThrow();
        var session = await EnsureSessionAsync(account, cancellationToken);
        return await SendCoreAsync(session, account,
            new ZensavexServerApiRequest("PATCH", session.Server.Api(apiPath), mergePatch)
            {
                ContentType = "application/merge-patch+json",
            },
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task EnsureDeviceKeyAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        string sessionId;
        bool register;
        try
        {
            var account = SignedInOrThrow();
            sessionId = account.SessionId;
            (_, register) = await EnsureDeviceKeyCoreAsync(account, cancellationToken);
        }
        finally { _gate.Release(); }

        if (register)
        {
            PublishProof(sessionId, null);
        }
    }

    /// <inheritdoc />
    public async Task EnsureDeviceKeyAsync(string expectedSessionId, CancellationToken cancellationToken = default)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(expectedSessionId);
        var (exception, _) = await ProveAsync(expectedSessionId, cancellationToken);
        if (exception is not null)
        {
            // Rethrows with the original stack trace, because ProveAsync captured the exception
            // rather than letting it propagate.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(exception);
        }
    }

    /// <inheritdoc />
    public async Task<byte[]> DecryptAsync(string compactJwe, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        string sessionId;
        byte[] result;
        bool register;
        try
        {
            var account = SignedInOrThrow();
            // Decryption requires a filed confirmation beforehand; it never registers a key on its
            // own initiative from unconfirmed state.
            if (!account.IsDeviceKeyConfirmed)
            {
                throw new ZensavexServerDeviceKeyException("This device's key is not set up for webhooks yet.");
            }

            sessionId = account.SessionId;
            (var key, register) = await EnsureDeviceKeyCoreAsync(account, cancellationToken);
            // Decrypt runs under the gate, so a key replaced by another operation is never
            // disposed in the middle of decryption.
            result = key.Decrypt(compactJwe);
        }
        finally { _gate.Release(); }

        if (register)
        {
            PublishProof(sessionId, null);
        }

        return result;
    }

    /// <summary>
    /// The id of the session the server marks as current for an access token, or <c>null</c>
    /// when the server does not name one.
    /// </summary>
    async Task<string?> CurrentSessionIdAsync(BoundZensavexServer server, string accessToken)
    {
        var response = await _client.SendAsync(
            new ZensavexServerApiRequest("GET", server.Api("me/sessions")), accessToken, CancellationToken.None);
        // Any non-success or empty body reads as "no current session named", not as an error.
        if (!response.IsSuccess || response.Body is null)
        {
            return null;
        }

        try
        {
            if (JsonNode.Parse(response.Body) is not JsonArray sessions)
            {
                return null;
            }

            foreach (var entry in sessions.OfType<JsonObject>())
            {
                // Only an entry with current true and an id that parses as a Guid counts; its id
                // is returned in "D" form, for example lower-case with hyphens.
                if (entry["current"] is JsonValue currentValue
                    && currentValue.TryGetValue<bool>(out var isCurrent)
                    && isCurrent
                    && entry["id"] is JsonValue idValue
                    && idValue.TryGetValue<string>(out var id)
                    && Guid.TryParse(id, out var sessionId))
                {
                    return sessionId.ToString("D");
                }
            }

            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The profile's name and email for an access token, or <c>null</c> when it cannot be read.</summary>
    async Task<(string? Name, string? Email)?> ProfileAsync(BoundZensavexServer server, string accessToken, string accountId)
    {
        try
        {
            var response = await _client.SendAsync(
                new ZensavexServerApiRequest("GET", server.Api("me")), accessToken, CancellationToken.None);
            if (!response.IsSuccess || !TryReadProfile(response.Body, accountId, out var name, out var email))
            {
                return null;
            }

            return (name, email);
        }
        catch (Exception ex) when (ex is ZensavexServerHttpException or TimeoutException or ZensavexServerResponseException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a profile answer: it must name <paramref name="accountId"/> and carry both
    /// <c>displayName</c> and <c>email</c>.
    /// </summary>
    internal static bool TryReadProfile(string? body, string accountId, out string? name, out string? email)
    {
        name = null;
        email = null;
        if (string.IsNullOrEmpty(body))
        {
            return false;
        }

        try
        {
            // The profile must name this account, compared case-insensitively, and carry both
            // keys; either key may hold null, which reads as no value.
            if (JsonNode.Parse(body) is not JsonObject profile
                || profile["id"] is not JsonValue idValue
                || !idValue.TryGetValue<string>(out var id)
                || !string.Equals(id, accountId, StringComparison.OrdinalIgnoreCase)
                || !profile.ContainsKey("displayName")
                || !profile.ContainsKey("email"))
            {
                return false;
            }

            return TryReadProfileText(profile["displayName"], out name) && TryReadProfileText(profile["email"], out email);
        }
        catch (Exception ex) when (ex is JsonException or System.ArgumentException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    /// <summary>Revokes the tokens of a sign-in Zensavex will not use.</summary>
    async Task RetireAsync(BoundZensavexServer server, ZensavexServerTokenResponse obtained)
    {
        // A server that offers no revocation endpoint has nothing to revoke at.
        if (server.RevocationEndpoint is null)
        {
            return;
        }

        try
        {
            // A non-empty refresh token is revoked in preference; otherwise the access token is
            // revoked.
            if (obtained.RefreshToken is { Length: > 0 } refreshToken)
            {
                await _client.RevokeAsync(server.RevocationEndpoint, server.ClientId, refreshToken, "refresh_token", CancellationToken.None);
                return;
            }

            await _client.RevokeAsync(server.RevocationEndpoint, server.ClientId, obtained.AccessToken, "access_token", CancellationToken.None);
        }
        catch (Exception ex) when (ex is ZensavexServerOAuthException or ZensavexServerResponseException or ZensavexServerHttpException or TimeoutException)
        {
            _logger.LogInformation("Could not revoke the tokens of an abandoned Zensavex account sign-in ({Error})", ex.GetType().Name);
        }
    }

    /// <summary>
    /// The current account's session, opening one when there is none yet and replacing it with a
    /// fresh one if a failure has ended the old.
    /// </summary>
    async Task<ZensavexServerTokenSession> EnsureSessionAsync(
        ZensavexServerAccountRecord account,
        CancellationToken cancellationToken,
        bool retiring = false)
    {
        lock (_lock)
        {
            // A slot that a sign-out is retiring never gets a session again unless the caller is
            // the retiring path itself, which passes retiring=true to reach it.
            if (!retiring && _retiring == account.RefreshTokenKey)
            {
                // A sign-out has ended this session for good; it is never handed back.
                throw AccountChanged();
            }

            var existing = _session;
            if (existing is { IsEnded: false } && existing.RefreshTokenSlot == account.RefreshTokenKey)
            {
                return existing;
            }
        }

        var origin = ZensavexServerOrigin.Of(account.Origin)
                     ?? throw new ZensavexServerBindingException(
                         ZensavexServerBindingFailure.OriginMismatch,
                         "The stored Zensavex server address is not valid. Sign out, then sign in again.");

        BoundZensavexServer server;
        try
        {
            server = await ZensavexServerBinder.ConnectAsync(_client, origin, _options.AppVersion, cancellationToken);
        }
        catch (ZensavexServerBindingException ex) when (ex.Failure == ZensavexServerBindingFailure.AppTooOld)
        {
            NoteUpdateRequired(account.SessionId);
            throw;
        }

        if (!string.Equals(server.Issuer, account.Issuer, StringComparison.Ordinal))
        {
            throw new ZensavexServerBindingException(
                ZensavexServerBindingFailure.OriginMismatch,
                $"{ZensavexAccountCopy.ServerWithoutHost(origin, capitalize: true)} no longer states the issuer Zensavex signed in to. Sign out, then sign in again.");
        }

        // Read again before writing: the seconds the binding took are a window in which a
        // sign-out can remove the record, and a check performed at the start of this method
        // proves nothing about the save at the end of it.
        var identity = account.Identity;
        var bindingChanged = false;
        ZensavexServerAccountRecord? persisted;
        try
        {
            // The binding is compared and written inside the store's update for this identity. If
            // the record changed while ConnectAsync was awaited, Update returns null and the
            // session is not created.
            persisted = _store.Update(identity, current =>
            {
                if (SameBinding(current, server))
                {
                    return null;
                }

                bindingChanged = true;
                return current with
                {
                    ServerName = server.DisplayName,
                    InstanceId = server.InstanceId,
                    Features = new ZensavexFeatureList(server.Features.ToArray()),
                };
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The account file could not be written: what is on file is read again and the
            // session serves on regardless.
            var reread = _store.Observe();
            if (!reread.IsAvailable)
            {
                throw Unavailable(reread.Availability);
            }

            // After a failed write, the reread record is used only if it is still the same
            // identity. In that case the session serves with the old filing, and bindingChanged is
            // reset so no raise claims the new binding was saved.
            persisted = reread.Record is { } r && r.Identity == identity ? r : null;
            bindingChanged = false;
        }

        if (persisted is null)
        {
            var standing = _store.Observe();
            throw standing.IsAvailable ? AccountChanged() : Unavailable(standing.Availability);
        }

        ZensavexServerTokenSession created;
        lock (_lock)
        {
            // Both checks are repeated under the lock after the awaits. A sign-out or another
            // caller's session may have arrived meanwhile, and two live sessions on one refresh
            // token would compete for its rotation.
            if (!retiring && _retiring == account.RefreshTokenKey)
            {
                throw AccountChanged();
            }

            // Another caller won the race for the refresh token while this one waited; serve
            // from its session, so only one is ever in use.
            var existing = _session;
            if (existing is { IsEnded: false } && existing.RefreshTokenSlot == account.RefreshTokenKey)
            {
                return existing;
            }

            // The session is created without an initial token, so its first request draws on the
            // refresh token stored in the account's RefreshTokenKey slot.
            _session = NewSession(server, account, null);
            created = _session;
        }

        // Published only when something a human can read has actually moved on.
        if (bindingChanged)
        {
            RaiseChanged();
        }

        return created;
    }

    /// <summary>Whether what the host states matches what is filed.</summary>
    static bool SameBinding(ZensavexServerAccountRecord record, BoundZensavexServer server) =>
        string.Equals(record.ServerName, server.DisplayName, StringComparison.Ordinal) &&
        string.Equals(record.InstanceId, server.InstanceId, StringComparison.Ordinal) &&
        record.Features.SequenceEqual(server.Features, StringComparer.Ordinal);

    /// <summary>
    /// Sends through a session, as <see cref="SendAsync"/>, with the one reaction the host's
    /// answer itself demands: <c>426</c> as the gate this app is stopped at.
    /// </summary>
    async Task<ZensavexServerApiResponse> SendCoreAsync(
        ZensavexServerTokenSession session,
        ZensavexServerAccountRecord account,
        ZensavexServerApiRequest request,
        CancellationToken cancellationToken)
    {
        var response = await session.SendAsync(request, cancellationToken);
        if (response.Status == 426)
        {
            // A 426 flags the update line and every success clears it, so the line tracks the
            // host's latest verdict for this session.
            NoteUpdateRequired(account.SessionId);
        }
        else if (response.IsSuccess)
        {
            // The host just accepted this version for this session: the line yields.
            ClearUpdateRequired(account.SessionId);
        }

        // A 409 with no_device_key withdraws the filed proof, but the response is still returned
        // unchanged, so the caller sees the host's own answer while the next device-key operation
        // registers again.
        if (response.Status == 409
            && string.Equals(response.ProblemCode, NoDeviceKey, StringComparison.Ordinal))
        {
            // The host has no registration although Zensavex filed one. The proof is withdrawn
            // and the next request that needs it registers again; this answer still reaches
            // whoever made the request, as the host's own.
            ForgetKeyProof(account);
        }

        return response;
    }

    /// <summary>
    /// Records that the host has no device key for the signed-in account, clearing the
    /// filed confirmation — so the next device-key operation registers again instead of
    /// matching a proof the host no longer knows of.
    /// </summary>
    void ForgetKeyProof(ZensavexServerAccountRecord account)
    {
        if (!account.IsDeviceKeyConfirmed)
        {
            return;
        }

        ZensavexServerAccountRecord? persisted;
        try
        {
            // The update clears the confirmation only if it is still the one this request was sent
            // under, matched by DeviceKeyConfirmedAt. A newer proof filed by a concurrent
            // registration is left alone.
            persisted = _store.Update(account.Identity, current =>
                current.IsDeviceKeyConfirmed
                && current.DeviceKeyConfirmedAt == account.DeviceKeyConfirmedAt
                    ? current with { DeviceKeyConfirmedAt = null }
                    : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Could not record that the Zensavex server has no device key for this sign-in ({Error})", ex.GetType().Name);
            return;
        }

        // persisted is null when the identity no longer matches, and still confirmed when the
        // compare-and-clear found a newer proof. In both cases no problem line is published.
        if (persisted is null || persisted.IsDeviceKeyConfirmed)
        {
            // The sign-in changed meanwhile, or nothing in the filing was actually
            // confirmed: there is nothing of ours to say.
            return;
        }

        _logger.LogInformation("The Zensavex server has no device key for this sign-in; it is set up again when next asked");
        var thisMachine = ZensavexAccountCopy.ThisMachine();
        // Capitalises only the first character of ThisMachine(), so that sentence assumes
        // ThisMachine() returns at least one character.
        PublishProof(
            account.SessionId,
            $"{char.ToUpperInvariant(thisMachine[0])}{thisMachine[1..]}'s key for webhooks is no longer set up with {ZensavexAccountCopy.ServerInSentence(ZensavexServerOrigin.Of(account.Origin))}. Set it up again.",
            raise: true);
    }

    /// <summary>
    /// Records that the signed-in host needs a newer Zensavex than this one — the flag
    /// the view's action line reads.
    /// </summary>
    void NoteUpdateRequired(string sessionId)
    {
        lock (_lock)
        {
            // Already flagged for this session: nothing changes, so no raise is made.
            if (string.Equals(_updateRequiredFor, sessionId, StringComparison.Ordinal))
            {
                return;
            }

            _updateRequiredFor = sessionId;
        }

        _logger.LogInformation("The Zensavex server needs a newer Zensavex");
        RaiseChanged();
    }

    /// <summary>Lets the host's acceptance of this application version show again.</summary>
    void ClearUpdateRequired(string sessionId)
    {
        lock (_lock)
        {
            // Clears only a flag for this session; a success on one session never clears another
            // session's flag.
            if (!string.Equals(_updateRequiredFor, sessionId, StringComparison.Ordinal))
            {
                return;
            }

            _updateRequiredFor = null;
        }

        RaiseChanged();
    }

    ZensavexServerTokenSession NewSession(
        BoundZensavexServer server,
        ZensavexServerAccountRecord account,
        ZensavexServerTokenResponse? initial) =>
        new(server, account.RefreshTokenKey, _client, _secrets, _time,
            onEndedByServer: OnEndedByServerAsync, initialToken: initial);

    /// <summary>
    /// Records an end the server imposed: the account is filed as signed out, the secrets are
    /// deleted and the ended session no longer holds its place. Signing in again is the only
    /// way back.
    /// </summary>
    async Task OnEndedByServerAsync(ZensavexServerTokenSession session, ZensavexServerSessionEnd reason)
    {
        // The identity is rebuilt from the session's slot with state SignedIn. The update
        // therefore matches only while the record still shows this very session as signed in, and
        // a later sign-in is never parked by a stale session.
        var identity = new ZensavexAccountIdentity(session.RefreshTokenSlot.Issuer, session.RefreshTokenSlot.AccountId, session.RefreshTokenSlot.SessionId, ZensavexServerAccountState.SignedIn);
        var parkReason = reason == ZensavexServerSessionEnd.TokenUnavailable ? ZensavexAccountParkReason.ServerDistrusted : ZensavexAccountParkReason.SignedOutElsewhere;
        string? fallback = null;
        ZensavexServerAccountRecord? identified;
        try
        {
            identified = _store.Update(identity, current => current with
            {
                State = ZensavexServerAccountState.SignedOutByServer,
                DeviceKeyId = null,
                DeviceKeyConfirmedAt = null,
                ParkReason = parkReason,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The account file could not be written: the server's verdict is acted on —
            // the session ends; only its filing is lost.
            _logger.LogWarning("Could not record the Zensavex account's sign-out by the server ({Error})", ex.GetType().Name);
            // The fallback sentence is stored in _problem only when the record still matches.
            // GetViewAsync prefers _problem, so the view reports the park even though the file
            // still says SignedIn.
            var reread = _store.Read();
            identified = reread is not null && reread.Identity == identity ? reread : null;
            if (identified is not null)
            {
                // The state that should have been filed is worded from what it says:
                // the view would otherwise keep claiming the account is signed in.
                fallback = ZensavexAccountCopy.ParkedSentence(parkReason, ZensavexServerOrigin.Of(identified.Origin), OperatingSystem.IsMacOS());
            }
        }

        if (identified is null)
        {
            // The sign-in this session served has already gone — someone else's decision, not
            // the server's. Removing its secrets now would take the new sign-in's with them.
            return;
        }

        _logger.LogInformation("The Zensavex server ended this device's session ({Reason})", reason);

        // Secrets are deleted only after the identity match is confirmed. Deleting first could
        // remove the slots a newer sign-in reuses.
        await TryDeleteAsync(identified.RefreshTokenKey);
        await TryDeleteAsync(identified.DeviceKeySlot);

        lock (_lock)
        {
            // The cached session and device key are dropped only if this ended session is still
            // the current one, so a newer session that has already replaced it survives.
            if (ReferenceEquals(_session, session))
            {
                _session = null;
                _deviceKey = null;
            }

            // The problem lines are reset for every ending, including ones whose session was no
            // longer current.
            _problem = fallback;
            _keyProblem = null;
            _updateRequiredFor = null;
        }

        RaiseChanged();
    }

    void ForgetSession()
    {
        lock (_lock)
        {
            _session = null;
            _deviceKey?.Key.Dispose();
            _deviceKey = null;
        }
    }

    void ClearProblems()
    {
        lock (_lock)
        {
            _problem = null;
            _keyProblem = null;
            _updateRequiredFor = null;
        }
    }

    /// <summary>Cancels the current attempt, if there is one. Does not raise: the caller decides.</summary>
    bool TakePendingSignIn()
    {
        PendingSignIn? pending;
        lock (_lock)
        {
            // Bumps the attempt even when nothing is pending, so a BeginSignInAsync still awaiting
            // its binding sees itself superseded.
            _attempt++;
            pending = _signIn;
            _signIn = null;
        }

        pending?.Cancel();
        return pending is not null;
    }

    bool IsCurrent(long attempt)
    {
        lock (_lock) return _attempt == attempt;
    }

    async Task TryDeleteAsync(ZensavexServerSecretKey key)
    {
        try { await _secrets.DeleteAsync(key); }
        catch (CredentialStoreException ex)
        {
            _logger.LogWarning("Could not delete a Zensavex account secret ({Failure})", ex.Failure);
        }
    }

    void SetProblemFor(PendingSignIn pending, string problem)
    {
        lock (_lock)
        {
            // A problem from a sign-in that was cancelled and replaced is dropped, while a
            // cancelled sign-in that is still the current one may still report.
            if (pending.Token.IsCancellationRequested && !ReferenceEquals(_signIn, pending))
            {
                return;
            }

            _problem = problem;
        }
    }

    void RaiseChanged()
    {
        Invoke(Changed);

        StandingKey current;
        // The general Changed always fires. The connection event fires only when StandingKey
        // differs from the last published value, and not at all while the store is unreadable.
        try { current = StandingKey.Of(_store.Observe()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The account store cannot be read: the connection subscriber hears of a
            // change when it can be.
            return;
        }

        EventHandler? toInvoke;
        lock (_lock)
        {
            // An unchanged reading raises nothing.
            if (_published == current) return;
            _published = current;
            toInvoke = _connectionChanged;
        }

        Invoke(toInvoke);
    }

    void Invoke(EventHandler? handler)
    {
        // One failing subscriber is logged, not rethrown, so it cannot break the state change that
        // raised the event. It does stop the rest of that multicast invocation list.
        try { handler?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _logger.LogWarning(ex, "A Zensavex account listener failed"); }
    }

    // ---- individual steps ----------------------------------------------------------------------

    /// <summary>
    /// Whether a value is a valid secret-store path segment: one to sixty-four ASCII letters,
    /// digits, '-' or '_'.
    /// </summary>
    static bool IsSlotSegment(string value) =>
        value.Length is >= 1 and <= 64 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Reads the signed-in account's profile from the server and files its name and email.
    /// Shared by every caller of <see cref="RefreshAccountAsync"/> while it runs.
    /// </summary>
    async Task<ZensavexAccountCheck> RunCheckAsync()
    {
        try
        {
            var account = SignedInAccount;
            if (account is null)
            {
                return ZensavexAccountCheck.Skipped;
            }

            var identity = account.Identity;
            try
            {
                var session = await EnsureSessionAsync(account, CancellationToken.None);
                var response = await SendCoreAsync(session, account,
                    new ZensavexServerApiRequest("GET", session.Server.Api("me")), CancellationToken.None);
                if (response.Status == 426)
                {
                    return ZensavexAccountCheck.UpdateRequired;
                }

                if (!response.IsSuccess || !TryReadProfile(response.Body, account.AccountId, out var name, out var email))
                {
                    _logger.LogInformation("The Zensavex account check got no profile Zensavex reads ({Status})", response.Status);
                    return ZensavexAccountCheck.Failed;
                }

                var checkedAt = _time.GetUtcNow();
                // Name and email are written inside the identity-matched update, so a profile read
                // for one sign-in is never filed on another. Unchanged values keep their current
                // instances.
                var persisted = _store.Update(identity, current => current with
                {
                    UserName = string.Equals(current.UserName, name, StringComparison.Ordinal) ? current.UserName : name,
                    Email = string.Equals(current.Email, email, StringComparison.Ordinal) ? current.Email : email,
                    ProfileCheckedAt = checkedAt,
                });
                if (persisted is null)
                {
                    // The sign-in changed meanwhile: the check is for an account no longer signed in.
                    return ZensavexAccountCheck.Skipped;
                }

                RaiseChanged();
                return ZensavexAccountCheck.Checked;
            }
            catch (ZensavexServerAccountChangedException)
            {
                return ZensavexAccountCheck.Skipped;
            }
            catch (ZensavexServerSignedOutException)
            {
                // A signed-out exception means the server ended this session only when the file
                // shows SignedOutByServer for the same session id; otherwise the account merely
                // changed.
                var ended = _store.Read();
                return ended is { State: ZensavexServerAccountState.SignedOutByServer }
                       && ended.SessionId == identity.SessionId
                    ? ZensavexAccountCheck.SignedOutElsewhere
                    : ZensavexAccountCheck.Skipped;
            }
            catch (ZensavexServerBindingException ex) when (ex.Failure == ZensavexServerBindingFailure.AppTooOld)
            {
                return ZensavexAccountCheck.UpdateRequired;
            }
            catch (Exception ex) when
                (ex is ZensavexServerBindingException
                 or ZensavexServerHttpException
                 or TimeoutException
                 or ZensavexServerResponseException
                 or ZensavexServerOAuthException
                 or CredentialStoreException
                 or IOException
                 or UnauthorizedAccessException)
            {
                _logger.LogInformation("The Zensavex account check did not reach a profile ({Error})", ex.GetType().Name);
                return ZensavexAccountCheck.Failed;
            }
        }
        finally
        {
            lock (_lock) _checking = null;
        }
    }

    /// <summary>
    /// The one guarded path to "this sign-in has — and is known to have — a device key",
    /// for the places that need that promise: the up-front request and the settings button.
    /// Failures come back as values, together with the line to show for them.
    /// </summary>
    async Task<(Exception? Exception, string? Problem)> ProveAsync(string? expectedSessionId, CancellationToken cancellationToken)
    {
        // The sign-in this call is about: a change in between has to be looked at here.
        string? sessionId = null;
        Exception? failure = null;
        try
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                var standing = _store.Observe();
                if (!standing.IsAvailable)
                {
                    throw Unavailable(standing.Availability);
                }

                var signedIn = standing.SignedIn;
                // The session check comes before the null check: with an expected id and no one
                // signed in, the caller learns of an account change, not of a sign-out.
                if (expectedSessionId is not null
                    && !string.Equals(signedIn?.SessionId, expectedSessionId, StringComparison.Ordinal))
                {
                    throw AccountChanged();
                }

                if (signedIn is null)
                {
                    throw NotSignedIn();
                }

                sessionId = signedIn.SessionId;
                await EnsureDeviceKeyCoreAsync(signedIn, cancellationToken);
            }
            finally { _gate.Release(); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            failure = ex;
        }

        var problem = failure is null ? null : KeyProblemOf(failure);
        if (failure is not null)
        {
            _logger.LogInformation("The device key for the Zensavex account is not set up ({Error})", failure.GetType().Name);
        }

        // A change to another sign-in's identity is not a fact about this one;
        // the raise still lets a waiter across that change observe it.
        if (sessionId is not null && failure is not ZensavexServerAccountChangedException)
        {
            // raise is false here because the RaiseChanged just below covers it, which avoids
            // raising twice.
            PublishProof(sessionId, problem, raise: false);
        }

        RaiseChanged();
        return (failure, problem);
    }

    /// <summary>
    /// Messages already worded for the person are passed through unchanged; other failures map to a
    /// fixed sentence by kind.
    /// </summary>
    static string KeyProblemOf(Exception failure) => failure switch
    {
        // The thrower already said what to say, in Zensavex's words: its
        // message is the whole of the case.
        ZensavexServerDeviceKeyException or ZensavexServerSignedOutException
            or ZensavexServerBindingException or ZensavexAccountUnavailableException => failure.Message,
        ZensavexServerHttpException or TimeoutException =>
            "Zensavex could not reach the Zensavex server to set up this device's key. Try again later.",
        CredentialStoreException => "Zensavex could not keep this device's key in the secret store. Try again.",
        ZensavexServerJweException => "The server's key challenge did not open with this device's key. Try again.",
        IOException or UnauthorizedAccessException =>
            "Zensavex could not save the device key's state on this computer. Try again.",
        _ => "The server's answer about this device's key is not one Zensavex reads. Try again later.",
    };

    void PublishProof(string sessionId, string? problem, bool raise = true)
    {
        lock (_lock)
        {
            // Stores the session id with the message so that readers can drop the line once that
            // sign-in is no longer the signed-in one.
            _keyProblem = problem is null ? null : (sessionId, problem);
        }

        if (raise)
        {
            RaiseChanged();
        }
    }

    /// <summary>
    /// Registers this sign-in's device key when it has none confirmed, reading the key back before
    /// accepting it — so the "set up" claim is about the server's state, not about a request that
    /// returned 200. The caller holds <see cref="_gate"/>.
    /// </summary>
    async Task<(ZensavexServerDeviceKey Key, bool Registered)> EnsureDeviceKeyCoreAsync(
        ZensavexServerAccountRecord account,
        CancellationToken cancellationToken)
    {
        var identity = account.Identity;
        var key = await LoadOrMakeDeviceKeyAsync(account, cancellationToken);
        // A confirmed filing counts only when it names this exact kid. A key regenerated since
        // then, with a different kid, goes through registration again.
        if (account.IsDeviceKeyConfirmed
            && string.Equals(account.DeviceKeyId, key.Kid, StringComparison.Ordinal))
        {
            return (key, false);
        }

        // Only the key's kid and public half travel, and only to this server.
        var session = await EnsureSessionAsync(account, cancellationToken);
        // Loops at most twice: attempt 0 may continue once on key_challenge_invalid, and every
        // other path returns or throws. Each pass sends a fresh PUT, so the retry signs a new
        // challenge rather than the one that failed.
        for (var attempt = 0;; attempt++)
        {
            var registration = new JsonObject { ["jwk"] = key.PublicJwk() };
            var put = await SendCoreAsync(session, account,
                new ZensavexServerApiRequest("PUT", session.Server.Api("me/sessions/current/public-key"),
                    registration.ToJsonString()),
                cancellationToken);
            if (!put.IsSuccess)
            {
                throw KeyRefusal(put, account);
            }

            // Some answers to the PUT already carry confirmedAt, for example when the server holds
            // this kid as proven. Only when that is absent is the challenge answered with a POST.
            var (confirmedAt, challenge) = KeyStateOf(put, key);
            if (confirmedAt is null)
            {
                var confirm = new JsonObject { ["nonce"] = key.ChallengeNonce(challenge ?? throw new ZensavexServerDeviceKeyException("The server gave no challenge for this device's key.")) };
                var proven = await SendCoreAsync(session, account,
                    new ZensavexServerApiRequest("POST", session.Server.Api("me/sessions/current/public-key/confirm"), confirm.ToJsonString()),
                    cancellationToken);
                if (!proven.IsSuccess)
                {
                    if (proven.ProblemCode == "key_challenge_invalid" && attempt == 0)
                    {
                        // The challenge the server read differs from the one Zensavex signed — one retry.
                        continue;
                    }

                    throw KeyRefusal(proven, account);
                }

                (confirmedAt, _) = KeyStateOf(proven, key);
            }

            if (confirmedAt is not { } setUpAt)
            {
                throw new ZensavexServerDeviceKeyException("The server did not confirm this device's key.");
            }

            // The confirmation is filed through the identity read at the start. A null result
            // means the record has changed or gone since then, so the proof belongs to no current
            // sign-in and the call fails as an account change.
            if (_store.Update(identity, current => current with
                {
                    DeviceKeyId = key.Kid,
                    DeviceKeyConfirmedAt = setUpAt,
                }) is null)
            {
                throw AccountChanged();
            }

            _logger.LogInformation("The device key for the Zensavex account is registered and proven");
            return (key, true);
        }
    }

    /// <summary>
    /// This sign-in's device key, from memory or from the secret store — created when there is
    /// none and the sign-in has nothing confirmed.
    /// </summary>
    async Task<ZensavexServerDeviceKey> LoadOrMakeDeviceKeyAsync(
        ZensavexServerAccountRecord account,
        CancellationToken cancellationToken)
    {
        // The loaded key is tied to the slot it was read from, which is also
        // how a changed sign-in is noticed.
        lock (_lock)
        {
            // The cached key is reused only while its slot equals the account's DeviceKeySlot; a
            // new sign-in has a different slot, so its key is read from the secret store and never
            // borrowed from the previous account.
            if (_deviceKey is { Slot: var loadedSlot, Key: var loaded } && loadedSlot == account.DeviceKeySlot)
            {
                return loaded;
            }
        }

        string? json;
        try
        {
            json = await _secrets.GetAsync(account.DeviceKeySlot, cancellationToken);
        }
        catch (CredentialStoreException ex) when (ex.Failure == CredentialStoreFailure.NotFound && !account.IsDeviceKeyConfirmed)
        {
            json = null;
        }
        catch (CredentialStoreException ex) when (ex.Failure == CredentialStoreFailure.NotFound)
        {
            throw new ZensavexServerDeviceKeyException(KeyLost("cannot be read"));
        }

        ZensavexServerDeviceKey key;
        if (json is not null)
        {
            try
            {
                key = ZensavexServerDeviceKey.Import(json);
            }
            catch (CryptographicException) when (account.IsDeviceKeyConfirmed)
            {
                throw new ZensavexServerDeviceKeyException(KeyLost("cannot be read"));
            }
            catch (CryptographicException)
            {
                key = await MakeDeviceKeyAsync(account, cancellationToken);
            }
        }
        else if (account.IsDeviceKeyConfirmed)
        {
            throw new ZensavexServerDeviceKeyException(KeyLost("is missing"));
        }
        else
        {
            key = await MakeDeviceKeyAsync(account, cancellationToken);
        }

        lock (_lock)
        {
            // Disposes the key this one replaces so its private material is not left behind; the
            // new key takes its slot.
            _deviceKey?.Key.Dispose();
            _deviceKey = (account.DeviceKeySlot, key);
        }

        return key;
    }

    static string KeyLost(string what) =>
        $"This device's key for your Zensavex account {what}. Sign out in Settings › Zensavex account, then sign in again.";

    async Task<ZensavexServerDeviceKey> MakeDeviceKeyAsync(
        ZensavexServerAccountRecord account,
        CancellationToken cancellationToken)
    {
        var key = ZensavexServerDeviceKey.Generate();
        try
        {
            await _secrets.SetAsync(account.DeviceKeySlot, key.Export(), cancellationToken);
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>Reads a key registration or confirmation answer.</summary>
    static (DateTimeOffset? ConfirmedAt, string? Challenge) KeyStateOf(ZensavexServerApiResponse response, ZensavexServerDeviceKey key)
    {
        try
        {
            if (response.Body is null || JsonNode.Parse(response.Body) is not JsonObject body)
            {
                throw new ZensavexServerDeviceKeyException("The server's answer about this device's key is not one Zensavex reads.");
            }

            // A kid that differs from the one sent is refused outright, so a confirmation can
            // never be filed against a key this device does not hold.
            if (body["kid"] is not JsonValue kidValue || !kidValue.TryGetValue<string>(out var kid) ||
                !string.Equals(kid, key.Kid, StringComparison.Ordinal))
            {
                throw new ZensavexServerDeviceKeyException("The server registered another key than this device's.");
            }

            // confirmedAt must parse as a round-trip timestamp in the invariant culture; anything
            // else reads as "not confirmed" and does not throw. The caller then asks for the
            // challenge.
            DateTimeOffset? confirmedAt = body["confirmedAt"] is JsonValue confirmedValue
                                          && confirmedValue.TryGetValue<string>(out var text)
                                          && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                                              DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed
                : null;
            string? challenge = body["challenge"] is JsonValue challengeValue && challengeValue.TryGetValue<string>(out var nonce)
                ? nonce
                : null;
            return (confirmedAt, challenge);
        }
        catch (JsonException)
        {
            throw new ZensavexServerDeviceKeyException("The server's answer about this device's key is not one Zensavex reads.");
        }
    }

    /// <summary>Turns a refusal on the key endpoints into a named line.</summary>
    static ZensavexServerDeviceKeyException KeyRefusal(ZensavexServerApiResponse response, ZensavexServerAccountRecord account) =>
        response.ProblemCode switch
        {
            "public_key_conflict" => new ZensavexServerDeviceKeyException("This sign-in already has another device key on the server. Sign out in Settings › Zensavex account, then sign in again."),
            "desktop_session_required" => new ZensavexServerDeviceKeyException("The server does not take a device key from this kind of sign-in."),
            "client_too_old" => new ZensavexServerDeviceKeyException($"{ZensavexAccountCopy.ServerWithoutHost(ZensavexServerOrigin.Of(account.Origin), capitalize: true)} needs a newer Zensavex. Update Zensavex."),
            _ => new ZensavexServerDeviceKeyException($"The server refused this device's key ({response.Status}{(response.ProblemCode is { } code ? ", " + code : string.Empty)})."),
        };

    // ---- exceptions raised for each failure mode ----

    ZensavexServerAccountRecord SignedInOrThrow()
    {
        var standing = _store.Observe();
        if (!standing.IsAvailable)
        {
            throw Unavailable(standing.Availability);
        }

        return standing.SignedIn ?? throw NotSignedIn();
    }

    static ZensavexAccountUnavailableException Unavailable(ZensavexAccountAvailability availability) =>
        new(availability, ZensavexAccountCopy.UnavailableSentence(availability, OperatingSystem.IsMacOS()));

    static ZensavexServerSignedOutException NotSignedIn() =>
        new("Zensavex is not signed in to a Zensavex account. Sign in in Settings › Zensavex account.");

    static ZensavexServerAccountChangedException AccountChanged() =>
        new("Your Zensavex account changed meanwhile, so Zensavex stopped. Try again.");

    // ---- helpers ----

    /// <summary>
    /// The account's standing as the connection subscribers see it, compared by value to tell
    /// whether a raise is due.
    /// </summary>
    readonly record struct StandingKey(
        ZensavexAccountAvailability Availability,
        string? Issuer,
        string? AccountId,
        string? SessionId,
        ZensavexServerAccountState? State,
        string? DeviceKeyId,
        bool OffersTriggers)
    {
        public static StandingKey Of(ZensavexAccountStanding standing)
        {
            var record = standing.Record;
            // No record gives nulls and false, so going from signed out to signed out never
            // raises.
            return record is null
                ? new StandingKey(standing.Availability, null, null, null, null, null, false)
                : new StandingKey(standing.Availability, record.Issuer, record.AccountId,
                    record.SessionId, record.State, record.DeviceKeyId, record.OffersTriggers);
        }
    }

    /// <summary>A sign-in Zensavex is running and has not finished: the redirect isn't back.</summary>
    sealed class PendingSignIn
    {
        readonly CancellationTokenSource _cancel = new();

        public PendingSignIn(
            BoundZensavexServer server,
            ZensavexServerAuthorizationRequest request,
            ILoopbackRedirect redirect)
        {
            Server = server;
            Request = request;
            Redirect = redirect;
        }

        public BoundZensavexServer Server { get; }
        public ZensavexServerAuthorizationRequest Request { get; }
        public ILoopbackRedirect Redirect { get; }
        public CancellationToken Token => _cancel.Token;
        public Task? Completion { get; set; }

        public void Cancel()
        {
            // Cancel on a disposed source is tolerated, so cancelling twice or late is harmless.
            try { _cancel.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Reads an optional profile text: absent reads as <c>null</c>; a value that isn't a string
    /// or is longer than 320 characters is refused; empty after cleaning reads as <c>null</c>.
    /// </summary>
    internal static bool TryReadProfileText(JsonNode? node, out string? text)
    {
        text = null;
        if (node is null)
        {
            return true;
        }

        // More than 320 characters is refused before cleaning, so the limit counts the raw UTF-16
        // units, including any that are stripped afterwards.
        if (node is not JsonValue { } value || !value.TryGetValue<string>(out var raw) || raw.Length > 320)
        {
            return false;
        }

        // Strip control and format characters — RLO, ZWSP, ZWJ and the like — so a name
        // cannot pass as part of its neighbour.
        var cleaned = new string(raw.Where(c => char.GetUnicodeCategory(c)
            is not (UnicodeCategory.Control or UnicodeCategory.Format)).ToArray()).Trim();
        text = cleaned.Length == 0 ? null : cleaned;
        return true;
    }
}
