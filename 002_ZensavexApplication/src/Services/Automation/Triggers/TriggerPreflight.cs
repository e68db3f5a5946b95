using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.ZensavexServer;
using Zensavex.Domain.Dto;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// Asks the Zensavex server whether an external delivery still stands before a run's effect or the delivery's callback goes ahead.
/// </summary>
/// <remarks>
/// <para>
/// <b>A contact failure is not a refusal.</b> A run that cannot reach the server waits: the file unusable, the server away, or an app
/// this build is too old to speak to. The question is asked again after a pause until the server answers, and cancelling always works.
/// </para>
/// <para>
/// A 2xx answer allows the effect. A 409, a 404 or any other status the server does not ask to be retried refuses it. A 426, a 429 and
/// a 5xx are waited out, a 429 or 5xx for as long as the server's <c>retry-after</c> asks, within a limit.
/// </para>
/// </remarks>
public sealed class TriggerPreflight : IExternalEffectGate
{
    /// <summary>The gate's reason when the account that carried the delivery is no longer the one signed in, or none is.</summary>
    public const string SessionEnded = "session_ended";

    /// <summary>The pauses between attempts to reach the server when nothing better is said, by attempt; the last one repeats.</summary>
    public static readonly IReadOnlyList<TimeSpan> Backoff =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(60),
    ];

    /// <summary>Each attempt's call deadline: a preflight is a small request, and a wedged one must not hold the run's step forever.</summary>
    public static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(15);

    /// <summary>The longest pause a server's <c>retry-after</c> may ask for.</summary>
    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromMinutes(5);

    /// <summary>How long a build the server finds too old waits before asking again. An update may be installed while it
    /// waits.</summary>
    public static readonly TimeSpan UpdateRecheck = TimeSpan.FromMinutes(1);

    private readonly IZensavexServerConnection _connection;
    private readonly TriggerCallbackObligations _obligations;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    /// <summary>
    /// Constructs a preflight over the connection, the store of earned callbacks, and a clock for the pauses.
    /// </summary>
    /// <param name="connection">The Zensavex server connection — the only call this class makes.</param>
    /// <param name="obligations">Where an earned callback is marked suppressed when the run it reports on is refused.</param>
    /// <param name="time">Waits between attempts.</param>
    /// <param name="logger">Where the warnings go.</param>
    /// <exception cref="ArgumentNullException">
    /// If <paramref name="connection"/> is <see langword="null"/> or <paramref name="obligations"/> is <see langword="null"/> or
    /// <paramref name="time"/> is <see langword="null"/>.
    /// </exception>
    public TriggerPreflight(
        IZensavexServerConnection connection,
        TriggerCallbackObligations obligations,
        TimeProvider time,
        ILogger<TriggerPreflight> logger = null)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _obligations = obligations ?? throw new ArgumentNullException(nameof(obligations));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        // The logger is optional. Without one, warnings and waiting notices are dropped, but every
        // decision is unchanged.
        _logger = logger ?? NullLogger<TriggerPreflight>.Instance;
    }

    /// <summary>
    /// Raised after an external run is revoked: the server refused its preflight with a reason that ends the run.
    /// The listener is the caller's shell around the engine: the engine cannot suppress what it renders itself, and a run the server has
    /// refused must not render as if the user quit it.
    /// </summary>
    public event Action<AutomationRun, string> Revoked;

    /// <summary>Whether a refusal with this reason ends the delivery. Every reason does except <c>run_finished</c> and
    /// <c>window_closed</c>.</summary>
    public static bool EndsRun(string reason) => reason is not ("run_finished" or "window_closed");

    /// <inheritdoc/>
    /// <remarks>An ordinary run, or a test of an external setup, is allowed at once; an external delivery is asked of the server.</remarks>
    public async Task<ExternalEffectDecision> AuthorizeAsync(AutomationRun run, ExternalEffect effect, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(run);

        var external = run.External;
        // A test of an external setup never reaches the server, so it cannot be refused or
        // suppressed.
        if (external is null || external.Test)
        {
            return ExternalEffectDecision.Allow;
        }

        // All four ids must be present and the delivery and run ids well formed. Otherwise the run
        // is refused without contacting the server, with a reason that ends it.
        if (external is not { Issuer: { } issuer, AccountId: { } accountId, SessionId: { } sessionId, DeliveryId: { } deliveryId }
            || !ExternalTriggers.IsCanonicalUuid(deliveryId) || !RunIds.IsValidRunId(run.Id))
        {
            return Refused(run, effect, "not_a_delivery");
        }

        // A stored generation of 0 or less is sent as 1. The run's id serves both as the reference
        // and as the log subject.
        var refused = await CheckAsync(issuer, accountId, sessionId, deliveryId, run.Id, Math.Max(1, external.Generation), effect, run.Id, ct)
            .ConfigureAwait(false);
        return refused is null ? ExternalEffectDecision.Allow : Refused(run, effect, refused);
    }

    /// <inheritdoc/>
    /// <remarks>
    /// The delivery's callback is asked of the server on its own: for a run under the run's id and generation, for a rejection under
    /// its reference.
    /// </remarks>
    public async Task<ExternalEffectDecision> AuthorizeCallbackAsync(TriggerCallbackObligation obligation, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(obligation);

        // A rejection is asked without a generation. A missing RejectRef becomes empty and is
        // refused locally before any server call.
        var (reference, generation) = obligation.IsRun
            ? (obligation.RunId, (int?)Math.Max(1, obligation.Generation))
            : (obligation.RejectRef ?? "", null);
        if (reference.Length == 0 || !ExternalTriggers.IsCanonicalUuid(obligation.DeliveryId))
        {
            return RefusedCallback(obligation, "not_a_delivery");
        }

        var refused = await CheckAsync(
            obligation.Issuer,
            obligation.AccountId,
            obligation.SessionId,
            obligation.DeliveryId,
            reference,
            generation,
            ExternalEffect.Callback,
            obligation.DeliveryId,
            ct).ConfigureAwait(false);
        return refused is null ? ExternalEffectDecision.Allow : RefusedCallback(obligation, refused);
    }

    /// <summary>Asks the server whether the delivery's effect may run — waiting out every failure to reach it — and <c>null</c> when it
    /// may, else the reason the server refused.</summary>
    /// <param name="reference">What the server is asked about: the run's id for a run's step, the rejection's reference for a
    /// rejection.</param>
    /// <param name="generation">The run's generation, or <see langword="null"/> for a rejection.</param>
    /// <param name="subject">Who the run is, for the log.</param>
    private async Task<string> CheckAsync(
        string issuer,
        string accountId,
        string sessionId,
        string deliveryId,
        string reference,
        int? generation,
        ExternalEffect effect,
        string subject,
        CancellationToken ct)
    {
        var route = TriggerProtocol.EffectName(effect);
        var body = TriggerProtocol.PreflightBody(reference, generation, route);
        var path = TriggerProtocol.StepPath(deliveryId, "preflight");

        // Local to one check, so each call announces its first waiting state afresh. A network
        // failure does not reset it, so a repeated reason after one stays silent.
        string waitingFor = null;

        // Announces a waiting state once per reason: the sentence is logged only when the reason changes.
        void Waiting(string reason, string sentence)
        {
            if (string.Equals(waitingFor, reason, StringComparison.Ordinal))
            {
                return;
            }

            waitingFor = reason;
            _logger.LogInformation(
                "{Subject}: {Reason}; its {Effect} waits",
                subject,
                sentence,
                effect);
        }

        int attempt = 0;
        while (true)
        {
            // Checked at the top of every pass so a cancelled run stops before reading the
            // standing or sending again.
            ct.ThrowIfCancellationRequested();

            TimeSpan? delay = null;
            var standing = _connection.Standing; // per read — the file may change between attempts

            if (!standing.IsAvailable)
            {
                Waiting("unavailable", "the Zensavex account file cannot be used now");
                // The index clamps at the last entry, so from the fifth attempt on every pause
                // here is 60 seconds. This wait skips the sign-in check and the send, and the next
                // pass reads the standing again.
                await Task.Delay(Backoff[Math.Min(attempt, Backoff.Count - 1)], _time, ct).ConfigureAwait(false);
                ++attempt;
                continue;
            }

            // This runs before every send, so a sign-out or an account switch during a long wait
            // ends the check at the next attempt instead of asking on behalf of another session.
            if (standing.SignedIn is not { } account
                || !string.Equals(account.Issuer, issuer, StringComparison.Ordinal)
                || !string.Equals(account.AccountId, accountId, StringComparison.Ordinal)
                || !string.Equals(account.SessionId, sessionId, StringComparison.Ordinal))
            {
                // A different account signed in since, or the recorded one signed out.
                return SessionEnded;
            }

            try
            {
                // CallTimeout bounds this one request only. The loop itself has no overall
                // deadline and ends only on an answer, a session change or cancellation.
                var response = await _connection.SendAsync("POST", path, body, CallTimeout, ct).ConfigureAwait(false);

                if (response.Status is >= 200 and < 300)
                {
                    return null; // the server's answer to the question this delivery asked: it may continue
                }

                switch (response.Status)
                {
                    case 409:
                        // The server's refusal, named by the problem its body carries.
                        return response.ProblemCode ?? "conflict";
                    case 404:
                        return "not_found";
                    case 426:
                        // This build is too old for the server; an update may arrive while it waits.
                        Waiting("update", "the Zensavex server needs a newer Zensavex");
                        delay = UpdateRecheck;
                        break;
                    case 429:
                    case >= 500:
                        // Reachable but not answering: wait as long as the server asks, within a limit.
                        delay = response.RetryAfter is { } retryAfter && retryAfter > TimeSpan.Zero
                            ? (retryAfter < MaxRetryAfter ? retryAfter : MaxRetryAfter)
                            : null;
                        break;
                    default:
                        // For example, a 400 with no problem code refuses with "status_400", and
                        // EndsRun treats that as ending the delivery.
                        return response.ProblemCode ?? ("status_" + response.Status.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (ZensavexAccountUnavailableException)
            {
                Waiting("unavailable", "the Zensavex account file cannot be used now");
            }
            catch (ZensavexServerSignedOutException)
            {
                // signed_out is not one of the two exempt reasons, so a refusal on this path
                // suppresses the callback.
                return "signed_out";
            }
            catch (ZensavexServerBindingException ex) when (ex.Failure == ZensavexServerBindingFailure.AppTooOld && !ct.IsCancellationRequested)
            {
                // The binding contract says this build is too old, which cannot change while it runs. Say it once and wait it out.
                Waiting("update", "the Zensavex server needs a newer Zensavex");
                delay = UpdateRecheck;
            }
            catch (Exception ex) when (ex is HttpRequestException or TimeoutException or ZensavexServerBindingException && !ct.IsCancellationRequested)
            {
                // The server cannot be reached, or has not vouched for its key yet — unknown, so wait, and say so.
                _logger.LogInformation(
                    "{Subject}: the Zensavex server cannot be reached to check its {Effect}; waiting",
                    subject,
                    effect);
            }

            // A null delay, meaning a 429 or 5xx without a positive retry-after, an unusable file,
            // or an unreachable server, falls back to the backoff list. The attempt count is never
            // reset, so after a one-minute update wait a later outage already pauses 15 or 60
            // seconds. Cancellation during this pause ends the check with an exception, not a
            // refusal.
            await Task.Delay(delay ?? Backoff[Math.Min(attempt, Backoff.Count - 1)], _time, ct).ConfigureAwait(false);
            ++attempt;
        }
    }

    /// <summary>Records and denies a delivery's callback the server has refused, suppressing it when the refusal ends the
    /// delivery.</summary>
    private ExternalEffectDecision RefusedCallback(TriggerCallbackObligation obligation, string reason)
    {
        _logger.LogWarning(
            "Delivery {DeliveryId}: the Zensavex server refused its callback ({Reason})",
            obligation.DeliveryId,
            reason);

        // Unlike a run's refusal, a refused callback raises no Revoked event.
        if (EndsRun(reason))
        {
            try
            {
                _obligations.Suppress(obligation.Issuer, obligation.AccountId, obligation.DeliveryId, reason);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                _logger.LogWarning(ex, "Delivery {DeliveryId}: its callback could not be marked suppressed", obligation.DeliveryId);
            }
        }

        return ExternalEffectDecision.Refuse(reason);
    }

    /// <summary>Records and denies an external effect the server has refused; when the refusal ends the run, suppresses its callback
    /// and says who.</summary>
    private ExternalEffectDecision Refused(AutomationRun run, ExternalEffect effect, string reason)
    {
        _logger.LogWarning(
            "Run {RunId}: the Zensavex server refused its {Effect} ({Reason})",
            run.Id,
            effect,
            reason);

        // A non-ending refusal denies only this effect: the callback stays unsuppressed and no
        // listener hears of it.
        if (!EndsRun(reason))
        {
            return ExternalEffectDecision.Refuse(reason);
        }

        // Suppression needs the issuer, account and delivery ids. A not_a_delivery refusal that
        // lacks them still raises Revoked, but no callback is marked.
        if (run.External is { Issuer: { } issuer, AccountId: { } accountId, DeliveryId: { } deliveryId })
        {
            try
            {
                _obligations.Suppress(issuer, accountId, deliveryId, reason);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                _logger.LogWarning(ex, "Run {RunId}: its callback could not be marked suppressed", run.Id);
            }
        }

        // A failing listener must not turn a refusal into an exception for the engine, so its
        // error is logged and the refusal still returned.
        try
        {
            Revoked?.Invoke(run, reason);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A listener of a refused external effect failed");
        }

        return ExternalEffectDecision.Refuse(reason);
    }
}
