/*
 * Finishes a browser sign-in: it waits up to SignInWindow for the loopback redirect, redeems the
 * authorization code with the request's verifier, and validates the id token against issuer,
 * client id and nonce. It then looks up the session id and profile, and files the refresh token
 * and the account record. State shared under _lock, the pending sign-in in _signIn, the problem
 * fields and _session, decides whether this sign-in is still current. A cancelled or replaced
 * sign-in has any tokens it obtained retired and files nothing. Failures become a problem sentence
 * for that pending sign-in. Every path ends by clearing _signIn if it is still this one, disposing
 * the redirect and calling RaiseChanged.
 */
using Microsoft.Extensions.Logging;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.ValueObjects;
using ZensavexServerHttpException = System.Net.Http.HttpRequestException;

namespace Zensavex.Application.Services.ZensavexServer;

public sealed partial class ZensavexServerAccountService
{
    /// <summary>How long a sign-in waits for the browser to come back.</summary>
    internal static readonly TimeSpan SignInWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The second half of a sign-in: waits for the browser's redirect, redeems the code, checks
    /// the id token, names the session, files the account and its refresh token, and publishes
    /// the result. A sign-in superseded meanwhile has its tokens revoked and files nothing.
    /// </summary>
    async Task CompleteSignInAsync(PendingSignIn pending)
    {
        var server = pending.Server;
        var request = pending.Request;
        // Null until the code is redeemed. The catch blocks test it so that tokens are retired
        // only once some were issued.
        ZensavexServerTokenResponse? tokens = null;
        try
        {
            LoopbackCallback callback;
            // The window is linked to the pending sign-in's token, so both a cancelled sign-in and
            // the time limit end the wait. The catch filter turns the wait into TimedOut only when
            // the sign-in itself is still live.
            using (var window = CancellationTokenSource.CreateLinkedTokenSource(pending.Token))
            {
                window.CancelAfter(SignInWindow);
                try
                {
                    callback = await pending.Redirect.WaitAsync(window.Token);
                }
                catch (OperationCanceledException) when (!pending.Token.IsCancellationRequested)
                {
                    throw new ZensavexServerSignInException(ZensavexServerSignInFailure.TimedOut,
                        "The sign-in took too long. Sign in again.");
                }
            }

            var code = request.CodeFrom(callback);
            tokens = await _client.RedeemCodeAsync(server.TokenEndpoint, server.ClientId, code, request.CodeVerifier,
                request.RedirectUri, pending.Token);
            // All three tokens are required. The access token serves the follow-up calls, the
            // refresh token goes to the secret store, and the id token yields the account id.
            if (string.IsNullOrEmpty(tokens.AccessToken) || string.IsNullOrEmpty(tokens.RefreshToken) || string.IsNullOrEmpty(tokens.IdToken))
            {
                throw new ZensavexServerSignInException(ZensavexServerSignInFailure.MalformedResponse,
                    "The server's answer to the sign-in was incomplete. Sign in again.");
            }

            // Validate yields the account id only after checking the issuer, the client id, the
            // nonce sent with this request and the current time.
            var accountId = ZensavexServerIdToken.Validate(tokens.IdToken, server.Issuer, server.ClientId, request.Nonce, _time.GetUtcNow());
            var sessionId = await CurrentSessionIdAsync(server, tokens.AccessToken);
            // An account id that fails IsSlotSegment is treated the same as a missing session id.
            if (!IsSlotSegment(accountId) || sessionId is null)
            {
                throw new ZensavexServerSignInException(ZensavexServerSignInFailure.MalformedResponse,
                    "The server didn't say which account and session this sign-in is. Sign in again.");
            }

            var profile = await ProfileAsync(server, tokens.AccessToken, accountId);
            // If the sign-in is cancelled during the profile call, the tokens are retired and
            // nothing is filed, and no problem is set.
            if (pending.Token.IsCancellationRequested)
            {
                await RetireAsync(server, tokens);
                return;
            }

            var now = _time.GetUtcNow();
            var record = new ZensavexServerAccountRecord
            {
                Origin = server.Origin.ToString(),
                Issuer = server.Issuer,
                AccountId = accountId,
                SessionId = sessionId,
                ServerName = server.DisplayName,
                InstanceId = server.InstanceId,
                UserName = profile?.Name,
                Email = profile?.Email,
                SignedInAt = now,
                State = ZensavexServerAccountState.SignedIn,
                Features = new ZensavexFeatureList(server.Features.ToArray()),
                ProfileCheckedAt = profile is null ? null : now,
            };

            // The secret first: a record on file always has its refresh token beside it.
            await _secrets.SetAsync(record.RefreshTokenKey, tokens.RefreshToken, CancellationToken.None);
            // Checked after the secret is written. A sign-in replaced or cancelled meanwhile
            // deletes the secret it just stored, so no secret outlives its sign-in.
            bool current;
            lock (_lock)
            {
                current = ReferenceEquals(_signIn, pending) && !pending.Token.IsCancellationRequested;
            }

            if (!current)
            {
                await TryDeleteAsync(record.RefreshTokenKey);
                await RetireAsync(server, tokens);
                return;
            }

            try
            {
                // Only IO and access failures are caught here. They undo the stored secret and
                // retire the tokens, so neither is left behind without a record.
                _store.Write(record);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning("Could not file the Zensavex account sign-in ({Error})", ex.GetType().Name);
                await TryDeleteAsync(record.RefreshTokenKey);
                await RetireAsync(server, tokens);
                SetProblemFor(pending, "Zensavex couldn't save the sign-in on " + ZensavexAccountCopy.ThisMachine() + ". Sign in again.");
                return;
            }

            // Success clears every problem, including a recorded update requirement, and installs
            // the new session from the fresh tokens.
            lock (_lock)
            {
                if (ReferenceEquals(_signIn, pending)) _signIn = null;
                _problem = null;
                _keyProblem = null;
                _updateRequiredFor = null;
                _session = NewSession(server, record, tokens);
            }

            _logger.LogInformation("Signed in to the Zensavex server");
        }
        catch (OperationCanceledException) when (pending.Token.IsCancellationRequested)
        {
            // A cancellation of the sign-in itself is silent: any tokens are retired, but no
            // problem is shown.
            if (tokens is not null) await RetireAsync(server, tokens);
        }
        catch (ZensavexServerSignInException ex)
        {
            if (tokens is not null) await RetireAsync(server, tokens);
            SetProblemFor(pending, ex.Message);
        }
        catch (ZensavexServerOAuthException ex)
        {
            SetProblemFor(pending, "The server refused the sign-in (" + ex.Error + "). Sign in again.");
        }
        catch (Exception ex) when (ex is ZensavexServerResponseException or ZensavexServerHttpException or TimeoutException or CredentialStoreException)
        {
            if (tokens is not null) await RetireAsync(server, tokens);
            _logger.LogInformation("The Zensavex account sign-in failed ({Error})", ex.GetType().Name);
            SetProblemFor(pending, ex is CredentialStoreException
                ? "Zensavex couldn't keep the sign-in in " + ZensavexAccountCopy.ThisMachine() + "'s secret store. Sign in again."
                : $"Zensavex couldn't finish signing in to {ZensavexAccountCopy.ServerInSentence(server.Origin)}. Try again.");
        }
        finally
        {
            // Runs on every path, success included. The ReferenceEquals check keeps a newer
            // sign-in started meanwhile from being cleared.
            lock (_lock)
            {
                if (ReferenceEquals(_signIn, pending)) _signIn = null;
            }

            await pending.Redirect.DisposeAsync();
            // Raised last, once _signIn and the problem fields hold their final values for this
            // attempt.
            RaiseChanged();
        }
    }
}
