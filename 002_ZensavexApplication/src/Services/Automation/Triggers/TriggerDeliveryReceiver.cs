using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Dto.Automation.Triggers;
using Zensavex.Application.Services.Automation.Format;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.ZensavexServer;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// Claims trigger deliveries from the Zensavex server, accepts or refuses each, starts the runs of accepted ones, and
/// reports their heartbeats and outcomes; after the desktop stopped, it recovers what was left unfinished.
/// </summary>
public sealed class TriggerDeliveryReceiver
{
    private readonly IZensavexServerConnection _connection;
    private readonly TriggerReceiptStore _receipts;
    private readonly TriggerCallbackObligations _obligations;
    private readonly TriggerBindingStore _bindings;
    private readonly IRunStore _runs;
    private readonly AutomationTriggerCatalog _catalog;
    private readonly IAutomationSettings _settings;
    private readonly IExternalRunIngress _ingress;
    private readonly TimeProvider _time;
    private readonly TriggerReceiverOptions _options;
    private readonly ILogger _logger;
    private readonly IReplyExtractor? _extractor;
    private readonly TriggerSessionOwnership _ownership;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastTry = new(StringComparer.Ordinal);

    /// <param name="ownership">
    /// Decides whether a delivery taken by another session of the account may be settled by this one.
    /// </param>
    public TriggerDeliveryReceiver(IZensavexServerConnection connection,
        TriggerReceiptStore receipts, TriggerCallbackObligations obligations, TriggerBindingStore bindings,
        IRunStore runs, AutomationTriggerCatalog catalog, IAutomationSettings settings, IExternalRunIngress ingress,
        TimeProvider time, TriggerReceiverOptions? options = null, ILogger<TriggerDeliveryReceiver>? logger = null,
        IReplyExtractor? extractor = null, TriggerSessionOwnership? ownership = null)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _receipts = receipts ?? throw new ArgumentNullException(nameof(receipts));
        _obligations = obligations ?? throw new ArgumentNullException(nameof(obligations));
        _bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
        _runs = runs ?? throw new ArgumentNullException(nameof(runs));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _ingress = ingress ?? throw new ArgumentNullException(nameof(ingress));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _options = options ?? new();
        _logger = (ILogger?)logger ?? NullLogger.Instance;
        _extractor = extractor;
        _ownership = ownership ?? TriggerSessionOwnership.Release;
    }

    /// <summary>Names the next step to the tests; never set in a real endpoint.</summary>
    internal Action<string>? AfterStep { get; set; }

    /// <summary>What is kept of this desktop's run callbacks: the test reads what its own endpoint answered.</summary>
    internal TriggerCallbackObligations Obligations => _obligations;

    private DateTimeOffset Now => _time.GetUtcNow();

    /// <summary>The signed-in account the receiver works for, when its device key is confirmed and its id is valid.</summary>
    public ZensavexServerAccountRecord? Account()
    {
        var account = _connection.Standing.SignedIn;
        if (account is null || !account.IsDeviceKeyConfirmed ||
            !TriggerFiles.IsAccountId(account.AccountId))
        {
            return null;
        }
        return account;
    }

    /// <summary>
    /// How many deliveries the desktop may still take for this account: its capacity, less the kept callbacks that hold
    /// a slot.
    /// </summary>
    public int FreeCapacity(ZensavexServerAccountRecord account)
    {
        ArgumentNullException.ThrowIfNull(account);
        var kept = _obligations.List(account.Issuer, account.AccountId).Count(o => o.HoldsSlot);
        return Math.Max(0, _options.Capacity - kept);
    }

    /// <summary>
    /// Makes what was already received true again, before anything is asked of the server: after the desktop stopped in
    /// the middle of an acceptance.
    /// </summary>
    public async Task RecoverAsync(ZensavexServerAccountRecord account, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(account);
        // Each recovery pass starts with a fresh receipt index and fresh retry times. Every
        // recovered step is therefore due at once, not held back by tries from before the restart.
        _receipts.ForgetIndex();
        _receipts.PruneNotAccepted(account.Issuer,
            account.AccountId);
        _lastTry.Clear();
        // Orphan reservations are released before any replay. A receipt that gets accepted during
        // the replay then keeps its run id, and only run ids that nothing can still claim are
        // given back.
        ReleaseOrphanReservations(account);
        // This order matters. Takings are renewed first, then accepted runs are started, then
        // finished runs are matched to their callbacks, and only then are outcomes reported. Each
        // step relies on the records the step before it may have written.
        await ReplayProvisionalAsync(account, ct).ConfigureAwait(false);
        await ResumeAcceptedAsync(account, ct).ConfigureAwait(false);
        await ReconcileEndsAsync(account, ct).ConfigureAwait(false);
        await ReportOutcomesAsync(account, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Gives back every run id reserved for a delivery of this account that no live receipt holds: no receipt, a receipt
    /// that was not accepted, a compacted one, or one that names another run id.
    /// </summary>
    private void ReleaseOrphanReservations(ZensavexServerAccountRecord account)
    {
        foreach (var (runId, reservation) in _runs.ListReservations())
        {
            if (!string.Equals(reservation.Issuer, account.Issuer, StringComparison.Ordinal) ||
                !string.Equals(reservation.AccountId, account.AccountId, StringComparison.Ordinal) ||
                !ExternalTriggers.IsCanonicalUuid(reservation.DeliveryId))
            {
                continue;
            }
            var receipt = _receipts.Read(account.Issuer, account.AccountId, reservation.DeliveryId);
            // A reservation stays only while a live receipt names this exact run id. An
            // uncompacted receipt in any state other than NotAccepted counts as live.
            if (receipt is not null && receipt.State != TriggerReceiptState.NotAccepted &&
                receipt.CompactedAt is null && string.Equals(receipt.RunId, runId, StringComparison.Ordinal))
            {
                continue;
            }
            // ReleaseReservation is given the reservation that was read. A release is logged only
            // when the store reports that it took place.
            if (_runs.ReleaseReservation(runId, reservation))
            {
                _logger.LogInformation(
                    "Released run id {RunId}: no receipt of delivery {DeliveryId} holds it",
                    runId, reservation.DeliveryId);
            }
        }
    }

    /// <summary>Renews or abandons every recorded taking, and finishes a refusal whose answer was lost.</summary>
    public async Task ReplayProvisionalAsync(ZensavexServerAccountRecord account, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(account);
        foreach (var receipt in _receipts.List(account.Issuer, account.AccountId))
        {
            ct.ThrowIfCancellationRequested();
            // A pending refusal is a NotAccepted receipt that still carries what its replay needs.
            // It is handled before the state check below, because its state alone would otherwise
            // skip it.
            if (receipt.IsRejectPending)
            {
                if (Due("reject:" + receipt.DeliveryId))
                {
                    await ReplayRejectAsync(account, receipt, ct).ConfigureAwait(false);
                }

                continue;
            }
            // Only provisional takings are renewed here. A taking recorded by another session is
            // left alone while that session may still hold it.
            if (receipt.State != TriggerReceiptState.Provisional || IsOthersLive(account, receipt.Issuer,
                    receipt.AccountId, receipt.SessionId))
            {
                continue;
            }
            if (receipt.LeaseToken is null)
            {
                if (receipt.OpExpiresAt is { } expires && expires > Now)
                {
                    // A provisional receipt with no lease token lost its lease after the taking
                    // was recorded. While its operation window is still open, the server may yet
                    // deliver it again under a new token, and the existing run id is reused for it
                    // then.
                    continue; // the answer may have been lost; an accept would win, so do not take the number backwards
                }
                // Once the operation window has closed, or when no window was recorded, the taking
                // can no longer be accepted, so it is given up and its reserved run id is freed.
                Abandon(receipt, "expired");
                continue;
            }
            if (!Due("accept:" + receipt.DeliveryId))
            {
                continue;
            }
            await AcceptAsync(account, receipt, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Starts every accepted delivery's run that no longer has one; what is already done is done again harmlessly.</summary>
    public async Task ResumeAcceptedAsync(ZensavexServerAccountRecord account, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(account);
        foreach (var receipt in _receipts.List(account.Issuer, account.AccountId))
        {
            ct.ThrowIfCancellationRequested();
            // A compacted receipt has already been settled and cleaned up, so it gets no
            // obligation and no start.
            if (receipt.CompactedAt is not null)
            {
                continue;
            }
            // A Started receipt also gets its obligation ensured here. This restores a callback
            // that could not be written when the run started.
            if (receipt.State is TriggerReceiptState.Accepted or TriggerReceiptState.Started)
            {
                EnsureObligation(receipt);
            }
            if (receipt.State != TriggerReceiptState.Accepted)
            {
                continue;
            }
            // An accepted delivery's run is started only by the session that accepted it; another session's delivery
            // is settled here only once that session may no longer hold it.
            if (!string.Equals(receipt.SessionId, account.SessionId, StringComparison.Ordinal))
            {
                // Settling another session's accepted delivery marks it halted and unreportable.
                // Its run is never started from this session.
                if (_ownership.MaySettle(receipt.Issuer, receipt.AccountId, receipt.SessionId))
                {
                    SessionEnded(receipt);
                }
                continue;
            }
            // The start of a run is paced by its own "start:" key, independent of the accept key.
            if (!Due("start:" + receipt.DeliveryId))
            {
                continue;
            }
            await StartAsync(receipt, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Records that an accepted delivery will not be reported: its session ended before its run started.
    /// </summary>
    private void SessionEnded(TriggerReceipt accepted)
    {
        Write(accepted with
        {
            State = TriggerReceiptState.Halted,
            Reason = "session_ended",
            UpdatedAt = Now
        });
        var obligation = EnsureObligation(accepted);
        // An outcome that is already known, or already marked unreportable, is left as it is.
        if (obligation is not null && obligation.Outcome is null && obligation.OutcomeUnreportable is null)
        {
            try
            {
                _obligations.Update(obligation.Issuer, obligation.AccountId, obligation.DeliveryId,
                    current => current.HoldsSlot ? current with { OutcomeUnreportable = "revoked", UpdatedAt = Now } : null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Delivery {DeliveryId}: the end of its session could not be recorded",
                    accepted.DeliveryId);
            }
        }
        _logger.LogInformation(
            "Delivery {DeliveryId} was accepted by a session that has ended; its run is not started",
            accepted.DeliveryId);
    }

    /// <summary>
    /// Records the end of a finished run whose kept callback does not know it yet, from the run itself, when the run is
    /// this delivery's.
    /// </summary>
    private async Task ReconcileEndsAsync(ZensavexServerAccountRecord account, CancellationToken ct)
    {
        foreach (var obligation in _obligations.List(account.Issuer, account.AccountId))
        {
            // Rejection obligations, and runs whose outcome is already recorded, need no
            // reconciling.
            if (!obligation.IsRun || obligation.Outcome is not null)
            {
                continue;
            }
            RunLocation located;
            try
            {
                located = await _runs.LocateAsync(obligation.RunId, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "The run of delivery {DeliveryId} could not be looked for",
                    obligation.DeliveryId);
                continue;
            }
            var run = located.Run;
            if (run is null || !run.IsFinished || run.External is not { } external ||
                !external.IsSameDelivery(ExternalOf(obligation)))
            {
                continue; // not this delivery's run: someone else's run id, unrelated history
            }
            // RecordFinished takes the outcome from the run itself. That covers runs that ended
            // while the desktop was stopped, before their callback was updated.
            _obligations.RecordFinished(run);
            _logger.LogInformation("Recorded the end of run {RunId} (delivery {DeliveryId}) from the run itself",
                run.Id, obligation.DeliveryId);
        }
    }

    /// <summary>Asks for the deliveries the desktop has free room for.</summary>
    public async Task<TriggerClaim> ClaimAsync(ZensavexServerAccountRecord account, int capacity, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(account);
        var response = await CallAsync("me/deliveries/claim", TriggerProtocol.ClaimBody(capacity),
            _options.ClaimTimeout, ct).ConfigureAwait(false);
        if (response is null)
        {
            return new TriggerClaim(TriggerClaimStatus.Unreachable, Array.Empty<ClaimedDelivery>());
        }
        if (!response.IsSuccess)
        {
            // 429 and 503 carry the server's Retry-After. Any other status, and a 409 with another
            // problem code, is treated as if the server could not be reached.
            return response.Status switch
            {
                429 or 503 => new TriggerClaim(TriggerClaimStatus.RateLimited, Array.Empty<ClaimedDelivery>(),
                    response.RetryAfter),
                409 when response.ProblemCode == "no_device_key" => new TriggerClaim(
                    TriggerClaimStatus.NoDeviceKey, Array.Empty<ClaimedDelivery>()),
                // Refused outright: stopped, not retried.
                403 or 426 => new TriggerClaim(TriggerClaimStatus.Refused, Array.Empty<ClaimedDelivery>()),
                _ => new TriggerClaim(TriggerClaimStatus.Unreachable, Array.Empty<ClaimedDelivery>()),
            };
        }
        try
        {
            // Entries that do not fit the protocol are counted and dropped. They are neither
            // rejected nor released, so the server eventually offers them again.
            var deliveries = TriggerProtocol.ReadClaim(response.Body, out var unreadable);
            if (unreadable > 0)
            {
                _logger.LogWarning("A claim's answer held {Count} deliveries that are not shaped as the protocol says; they are left alone",
                    unreadable);
            }
            return new TriggerClaim(TriggerClaimStatus.Claimed, deliveries);
        }
        catch (JsonException)
        {
            _logger.LogWarning("The Zensavex server's claim answer is not one");
            return new TriggerClaim(TriggerClaimStatus.Unreachable, Array.Empty<ClaimedDelivery>());
        }
    }

    /// <summary>
    /// Takes one claimed delivery: resolves its trigger, reserves a run id, records the taking before asking whether it
    /// can be accepted — and writes down the reason when it cannot.
    /// </summary>
    public async Task<TriggerDeliveryOutcome> HandleAsync(ZensavexServerAccountRecord account,
        ClaimedDelivery delivery, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(delivery);

        // The envelope is parsed before the receipt lookup. A parse failure therefore propagates
        // to the caller without any receipt being written.
        var envelope = TriggerEnvelope.Read(delivery.Envelope);
        var now = Now;
        var existing = _receipts.Read(account.Issuer, account.AccountId, delivery.DeliveryId);
        if (existing is not null)
        {
            // A delivery already taken is not handled again under a fresh run id.
            if (existing.State != TriggerReceiptState.NotAccepted &&
                existing is not { State: TriggerReceiptState.Provisional, LeaseToken: null })
            {
                return TriggerDeliveryOutcome.AlreadyHandled;
            }
            // A refusal whose answer was lost is finished, not retaken.
            if (existing.IsRejectPending)
            {
                return await ReclaimAsync(account, existing, delivery, envelope, ct).ConfigureAwait(false);
            }
        }
        // A delivery whose envelope has expired is skipped without any call to the server. The
        // server's own lease expiry settles it there.
        if (envelope.ExpiresAt <= now)
        {
            return RecordExpired(account, delivery, existing);
        }
        // Only an account signed in for bindings takes deliveries.
        if (!_connection.SignedInForBindings)
        {
            return await RejectAsync(account, delivery, TriggerRejectionReasons.Unsupported,
                existing, ct).ConfigureAwait(false);
        }
        var binding = _bindings.Find(account.Issuer, account.AccountId, delivery.TriggerId);
        // A binding counts only once its status is Accepted. A pending or refused binding leads to
        // the "unbound" refusal.
        if (binding is null)
        {
            return await RejectAsync(account, delivery, TriggerRejectionReasons.Unbound,
                existing, ct).ConfigureAwait(false);
        }
        WorkflowNode triggerNode;
        LibraryWorkflow workflow;
        WorkflowTrigger found;
        try
        {
            workflow = await _catalog.ReadAsync(binding.WorkflowId, ct).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The bound workflow is not in the library.");
            // The workflow must still contain a webhook trigger with the binding's trigger id. If
            // it does not, the missing node turns into the same "unbound" refusal.
            found = Resolve(binding, workflow)
                ?? throw new KeyNotFoundException("The bound workflow has no webhook trigger for the binding.");
            triggerNode = found.Node;
        }
        catch (Exception ex) when (ex is KeyNotFoundException or FormatException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Delivery {DeliveryId}: its trigger could not be resolved", delivery.DeliveryId);
            return await RejectAsync(account, delivery, TriggerRejectionReasons.Unbound, existing, ct).ConfigureAwait(false);
        }

        var start = ExternalRunStarts.Resolve(found, envelope.Payload, DateTimeOffset.UtcNow);
        if (!start.Accepted)
        {
            // When Accepted is false, Refusal is always set, which is why the null-forgiving
            // operator is used here.
            return await RejectAsync(account, delivery, start.Refusal!.Value.ToCode(),
                existing, ct).ConfigureAwait(false);
        }
        // The policy can allow the run but delay it. StartAfter is stored as NotBefore, and the
        // ingress honours it later.
        var policy = await _settings.StartPolicyAsync(found.Workflow.Id, ct).ConfigureAwait(false);
        // The reply decision is made once, now, and recorded with the delivery: the same decision holds when the
        // delivery is taken over later.
        var plan = PlanReply(triggerNode, envelope, _extractor, out var refusal);
        // A reply URL outside the trigger's destinations is refused without reply context. The
        // refusal is then never remembered as pending and has no callback.
        if (plan.DestinationRejected is { } outside)
        {
            return await RejectAsync(account, delivery, outside, existing, ct).ConfigureAwait(false);
        }
        // A schema refusal does carry the reply plan. A destination was resolved, so the refusal's
        // callback can still reach it.
        if (refusal is not null)
        {
            return await RejectAsync(account, delivery, refusal, existing, ct,
                new RejectionContext(envelope.RequestId, found.Workflow.Id, found.Node.Id, plan)).ConfigureAwait(false);
        }

        // A retaken delivery keeps its reserved run id.
        string runId;
        bool fresh;
        // Only a non-empty run id counts as reserved. Reusing it keeps one delivery on one run id
        // across retakes.
        if (existing?.RunId is { Length: > 0 } reserved)
        {
            runId = reserved;
            fresh = false;
        }
        else
        {
            // The reservation is made before the receipt is written. If the desktop stops in
            // between, the next recovery releases the orphan because no receipt names it.
            runId = _runs.ReserveRunId(
                new RunReservation(account.Issuer, account.AccountId, delivery.DeliveryId, binding.TriggerId,
                    found.Workflow.Id, found.Node.Id, DateTimeOffset.UtcNow));
            fresh = true;
        }

        var receipt = new TriggerReceipt
        {
            State = TriggerReceiptState.Provisional,
            Issuer = account.Issuer,
            AccountId = account.AccountId,
            SessionId = account.SessionId,
            TriggerId = delivery.TriggerId,
            DeliveryId = delivery.DeliveryId,
            RequestId = envelope.RequestId,
            WorkflowId = found.Workflow.Id,
            NodeId = found.Node.Id,
            Reply = plan,
            RunId = runId,
            Envelope = Encoding.UTF8.GetString(envelope.Canonical),
            WorkflowText = start.WorkflowText,
            WorkflowHash = start.WorkflowHash,
            ConfirmFirst = start.ConfirmFirst || policy == WorkflowStartPolicy.Ask,
            LeaseToken = delivery.LeaseToken,
            LeaseUntil = delivery.LeaseUntil,
            Generation = delivery.Generation,
            OpExpiresAt = delivery.OpExpiresAt,
            ClaimedAt = now,
            UpdatedAt = now,
        };
        // The taking is recorded before the accept is sent. If the desktop stops after the server
        // accepted, recovery still knows the run id it promised.
        Write(receipt);
        AfterStep?.Invoke("recorded");

        var accepted = await AcceptAsync(account, receipt, ct).ConfigureAwait(false);
        // NotAccepted here means the server answered 404, expired or revoked. Kept outcomes keep
        // the reservation, because the accept will be retried.
        if (accepted == TriggerDeliveryOutcome.NotAccepted && fresh)
        {
            // Abandoning a fresh taking abandons its reservation too; a retried delivery keeps its own.
            _runs.ReleaseReservation(runId, ReservationOf(receipt));
        }
        return accepted;
    }

    /// <summary>
    /// Finishes a refusal whose answer was lost the first time: it is answered the same way again, and the outcome is the
    /// one that holds good.
    /// </summary>
    private async Task<TriggerDeliveryOutcome> ReclaimAsync(
        ZensavexServerAccountRecord account, TriggerReceipt provisional, ClaimedDelivery delivery,
        TriggerEnvelope envelope, CancellationToken ct)
    {
        // The reply context is rebuilt only when the pending receipt holds the workflow, node and
        // reply. Without them, the replayed refusal creates no callback.
        var trusted = provisional is { WorkflowId: { } workflowId, NodeId: { } nodeId, Reply: { } reply }
            ? new RejectionContext(provisional.RequestId ?? envelope.RequestId, workflowId, nodeId, reply)
            : null;
        return await RejectAsync(account, delivery, provisional.Reason ?? "rejected",
            provisional, ct, trusted).ConfigureAwait(false);
    }

    /// <summary>Accepts a delivery whose receipt was written, and only then starts its run.</summary>
    private async Task<TriggerDeliveryOutcome> AcceptAsync(ZensavexServerAccountRecord account,
        TriggerReceipt receipt, CancellationToken ct)
    {
        // The try is stamped before the call, so a call that fails or throws still waits
        // RetryEvery before recovery sends it again.
        _lastTry["accept:" + receipt.DeliveryId] = Now;
        var response = await CallAsync(TriggerProtocol.StepPath(receipt.DeliveryId, "accept"),
            TriggerProtocol.AcceptBody(receipt.LeaseToken!, receipt.RunId!), _options.StepTimeout, ct).ConfigureAwait(false);
        if (response is null)
        {
            return TriggerDeliveryOutcome.Kept;
        }
        if (!response.IsSuccess)
        {
            switch (response.Status)
            {
                case 409 when response.ProblemCode == "lease_lost":
                    // The lease moved on: the receipt keeps its taking, and the delivery comes back under a new token.
                    Write(receipt with { LeaseToken = null, LeaseUntil = null, Reason = "lease_lost", UpdatedAt = Now });
                    return TriggerDeliveryOutcome.Kept;
                case 404:
                    Abandon(receipt, "gone");
                    return TriggerDeliveryOutcome.NotAccepted;
                case 409 when response.ProblemCode is "expired" or "revoked":
                    // The receipt records the server's own problem code as the reason for not
                    // accepting.
                    Abandon(receipt, response.ProblemCode);
                    return TriggerDeliveryOutcome.NotAccepted;
                default:
                    // Any other failure keeps the receipt and the token, so the accept is sent
                    // again once it is due.
                    _logger.LogWarning("Delivery {DeliveryId}: the accept was answered {Status} {Code}; it is tried again",
                        receipt.DeliveryId, response.Status, response.ProblemCode ?? "-");
                    return TriggerDeliveryOutcome.Kept;
            }
        }
        AfterStep?.Invoke("accept-answered");
        var now = Now;
        var accepted = receipt with
        {
            State = TriggerReceiptState.Accepted,
            LeaseToken = null,
            LeaseUntil = null,
            AcceptedAt = now,
            Reason = null,
            UpdatedAt = now,
        };
        try
        {
            // This write is done directly and not through Write, because the failure matters here.
            // If Accepted cannot be recorded, the run must not start. The receipt stays
            // provisional with its token, and the accept is repeated, which starts the same run
            // id.
            _receipts.Write(accepted);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Delivery {DeliveryId} was accepted, but its receipt could not say so yet",
                receipt.DeliveryId);
            return TriggerDeliveryOutcome.Kept;
        }
        // The accept key is cleared only once the Accepted state is on disk.
        _lastTry.TryRemove("accept:" + receipt.DeliveryId, out _);
        AfterStep?.Invoke("accepted");
        // The callback obligation is recorded before the run starts.
        EnsureObligation(accepted);
        _logger.LogInformation("Delivery {DeliveryId} accepted as run {RunId}", accepted.DeliveryId, accepted.RunId);
        // StartedLater covers runs that are held, waiting for approval, refused or halted. The
        // receipt stays Accepted, or becomes Halted, in those cases.
        return await StartAsync(accepted, ct).ConfigureAwait(false)
            ? TriggerDeliveryOutcome.Started
            : TriggerDeliveryOutcome.StartedLater;
    }

    /// <summary>Starts the run of an accepted delivery, wherever it stopped before.</summary>
    private async Task<bool> StartAsync(TriggerReceipt accepted, CancellationToken ct)
    {
        // The start is stamped before the attempt, which paces restarts from recovery.
        _lastTry["start:" + accepted.DeliveryId] = Now;
        ExternalRunStart start;
        try
        {
            // Anything unusable in the receipt halts the delivery for good, since starting it
            // again would fail the same way.
            start = StartOf(accepted);
        }
        catch (Exception ex) when (ex is TriggerEnvelopeException or ArgumentException)
        {
            _logger.LogError("The receipt of delivery {DeliveryId} cannot start its run ({Error})",
                accepted.DeliveryId, ex.Message);
            Halt(accepted, "receipt_invalid");
            return false;
        }
        // The ingress is keyed by the receipt's run id and marker. Starting the same run again
        // reports Adopted or AlreadyRunning instead of making a second run.
        var result = await _ingress.StartForReceiptAsync(start, ct).ConfigureAwait(false);
        switch (result.Outcome)
        {
            // All three outcomes mean a run exists for this delivery, so the receipt moves to
            // Started and is not started again.
            case ReceiptStartOutcome.Started or ReceiptStartOutcome.Adopted or ReceiptStartOutcome.Replayed:
                AfterStep?.Invoke("run-started");
                Write(accepted with
                {
                    State = TriggerReceiptState.Started,
                    StartedAt = Now,
                    UpdatedAt = Now,
                });
                _lastTry.TryRemove("start:" + accepted.DeliveryId, out _);
                AfterStep?.Invoke("started");
                return true;
            case ReceiptStartOutcome.Refused:
                _logger.LogWarning("Delivery {DeliveryId}: its run could not be started ({Reason}); the delivery fails",
                    accepted.DeliveryId, result.Reason);
                Halt(accepted, result.Reason ?? "run_conflict");
                return false;
            // A held run keeps the receipt Accepted and leaves the start key stamped. Recovery
            // therefore tries the start again once it is due.
            default:
                // A run that starts later (a hold, an approval): the delivery stays until its run ends.
                _logger.LogInformation("Delivery {DeliveryId}: its run starts later ({Reason})",
                    accepted.DeliveryId, result.Reason);
                return false;
        }
    }

    /// <summary>
    /// Ends an accepted delivery whose run cannot start: its receipt is halted with the reason, and its callback records
    /// the run as failed.
    /// </summary>
    private void Halt(TriggerReceipt accepted, string reason)
    {
        var now = Now;
        Write(accepted with { State = TriggerReceiptState.Halted, Reason = reason, UpdatedAt = now });
        var obligation = EnsureObligation(accepted);
        if (obligation is not null && obligation.Outcome is null)
        {
            try
            {
                // The update gives up when an outcome already exists, so a run that ended on its
                // own keeps its real result.
                _obligations.Update(obligation.Issuer, obligation.AccountId, obligation.DeliveryId, current =>
                    current.Outcome is not null
                        ? null
                        : current with
                        {
                            Outcome = TriggerRunOutcome.Failed,
                            ErrorCode = "recovery_conflict",
                            EndedAt = now,
                            UpdatedAt = now,
                        });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Delivery {DeliveryId}: its failure could not be recorded", accepted.DeliveryId);
            }
        }
    }

    /// <summary>
    /// Refuses a claimed delivery. A refusal with a reply destination is first remembered as pending, so a lost answer is
    /// replayed; once the server answers it, a callback about the refusal is kept.
    /// </summary>
    private async Task<TriggerDeliveryOutcome> RejectAsync(ZensavexServerAccountRecord account, ClaimedDelivery delivery,
        string reason, TriggerReceipt? provisional, CancellationToken ct, RejectionContext? trusted = null)
    {
        // A refusal is remembered as pending only when a reply URL exists for its callback.
        // Refusals without one are sent once and never replayed.
        bool answered = trusted?.Reply?.Url is not null;

        // Remembered before asking, unless the delivery was already accepted, so a restart replays the refusal.
        if (answered && _receipts.Read(account.Issuer, account.AccountId, delivery.DeliveryId) is not
            { IsAccepted: true })
        {
            Write(PendingReject(account, delivery, reason, trusted!));
        }

        var response = await CallAsync(TriggerProtocol.StepPath(delivery.DeliveryId, "reject"),
            TriggerProtocol.RejectBody(delivery.LeaseToken, reason), _options.StepTimeout, ct).ConfigureAwait(false);
        if (response is null)
        {
            return TriggerDeliveryOutcome.Kept;
        }

        string? reference = null;
        if (response.IsSuccess)
        {
            reference = TriggerProtocol.ReadRejectRef(response.Body);
        }
        else
        {
            // 404: already gone. 409 expired/revoked: the lease moved on; whoever holds it now answers.
            bool given = response.Status == 404 || response.Status == 409 &&
                response.ProblemCode is "expired" or "revoked";
            if (!given)
            {
                // On lease_lost the pending refusal is settled locally. Another holder of the
                // lease answers the delivery now.
                if (answered && response is { Status: 409, ProblemCode: "lease_lost" })
                {
                    FinishPendingReject(account, delivery.DeliveryId, "lease_lost");
                }
                return TriggerDeliveryOutcome.Kept;
            }
        }

        // The receipt is read again after the call. An acceptance recorded in the meantime is left
        // untouched, and no reservation is released.
        if (_receipts.Read(account.Issuer, account.AccountId, delivery.DeliveryId) is { IsAccepted: true })
        {
            return response.IsSuccess ? TriggerDeliveryOutcome.Rejected : TriggerDeliveryOutcome.NotAccepted;
        }

        var now = Now;
        var receipt = new TriggerReceipt
        {
            State = TriggerReceiptState.NotAccepted,
            Issuer = account.Issuer,
            AccountId = account.AccountId,
            SessionId = account.SessionId,
            TriggerId = delivery.TriggerId,
            DeliveryId = delivery.DeliveryId,
            Reason = response.IsSuccess ? reason
                : response.Status == 404 ? "gone" : response.ProblemCode,
            RejectRef = reference,
            UpdatedAt = now,
        };
        Write(receipt);
        // A retaken delivery's reserved run id is freed once its refusal is settled.
        if (provisional?.RunId is { } reserved)
        {
            _runs.ReleaseReservation(reserved, ReservationOf(provisional));
        }
        // A refusal callback needs the server's reference, a success and reply context. If any of
        // them is missing, no callback is kept.
        if (response.IsSuccess && reference is not null && answered)
        {
            EnsureRejectionCallback(account.Issuer, account.AccountId, account.SessionId, delivery.TriggerId,
                delivery.DeliveryId, delivery.Generation, reason, reference, trusted!);
        }
        _logger.LogInformation("Delivery {DeliveryId} refused ({Reason})", delivery.DeliveryId, reason);
        return response.IsSuccess ? TriggerDeliveryOutcome.Rejected : TriggerDeliveryOutcome.NotAccepted;
    }

    /// <summary>
    /// The pending refusal a receipt holds until the server answers it: what a replay asks with, and what its callback
    /// names.
    /// </summary>
    private TriggerReceipt PendingReject(ZensavexServerAccountRecord account, ClaimedDelivery delivery, string reason,
        RejectionContext trusted) => new()
    {
        State = TriggerReceiptState.NotAccepted,
        Issuer = account.Issuer,
        AccountId = account.AccountId,
        SessionId = account.SessionId,
        TriggerId = delivery.TriggerId,
        DeliveryId = delivery.DeliveryId,
        RequestId = trusted.RequestId,
        WorkflowId = trusted.WorkflowId,
        NodeId = trusted.NodeId,
        Reply = trusted.Reply,
        LeaseToken = delivery.LeaseToken,
        LeaseUntil = delivery.LeaseUntil,
        Generation = delivery.Generation,
        OpExpiresAt = delivery.OpExpiresAt,
        ClaimedAt = Now,
        Reason = reason,
        UpdatedAt = Now,
    };

    /// <summary>
    /// Sends again a remembered refusal whose answer was lost. Only the session that took the delivery sends it; another
    /// session's is settled locally once that session may no longer hold it.
    /// </summary>
    private async Task ReplayRejectAsync(ZensavexServerAccountRecord account, TriggerReceipt pending, CancellationToken ct)
    {
        _lastTry["reject:" + pending.DeliveryId] = Now;
        // The try is stamped before this check, so another session's refusal is only checked for
        // settling once per RetryEvery.
        if (!string.Equals(pending.SessionId, account.SessionId, StringComparison.Ordinal))
        {
            if (_ownership.MaySettle(pending.Issuer, pending.AccountId, pending.SessionId))
            {
                FinishPendingReject(account, pending.DeliveryId, "session_ended");
            }
            return;
        }

        var response = await CallAsync(TriggerProtocol.StepPath(pending.DeliveryId, "reject"),
            TriggerProtocol.RejectBody(pending.LeaseToken, pending.Reason ?? "rejected"),
            _options.StepTimeout, ct).ConfigureAwait(false);
        if (response is null)
        {
            return;
        }
        // A success without a reference leaves the refusal pending, so it is sent again later.
        if (response.IsSuccess && TriggerProtocol.ReadRejectRef(response.Body) is { } reference)
        {
            FinishPendingReject(account, pending.DeliveryId, pending.Reason, reference);
            if (pending is { RequestId: { } requestId, WorkflowId: { } workflowId, NodeId: { } nodeId,
                    Reply: { Url: not null } reply })
            {
                EnsureRejectionCallback(pending.Issuer, pending.AccountId, pending.SessionId, pending.TriggerId,
                    pending.DeliveryId, pending.Generation, pending.Reason ?? "rejected", reference,
                    new RejectionContext(requestId, workflowId, nodeId, reply));
            }
            _lastTry.TryRemove("reject:" + pending.DeliveryId, out _);
            _logger.LogInformation("Delivery {DeliveryId}: the refusal whose answer was lost was replayed ({Reason})",
                pending.DeliveryId, pending.Reason);
            return;
        }
        // Other failures keep the refusal pending for the next due replay.
        if (response.Status == 404)
        {
            FinishPendingReject(account, pending.DeliveryId, "gone");
        }
        else if (response is { Status: 409, ProblemCode: "expired" or "revoked" or "lease_lost" })
        {
            // The lease moved on: the refusal is settled here and not sent again.
            FinishPendingReject(account, pending.DeliveryId, response.ProblemCode);
        }
    }

    /// <summary>
    /// Replaces a pending refusal with its settled receipt, with the server's reference when there is one; nothing
    /// happens when the receipt is no longer pending.
    /// </summary>
    private void FinishPendingReject(ZensavexServerAccountRecord account, string deliveryId,
        string? reason, string? rejectRef = null)
    {
        var held = _receipts.Read(account.Issuer, account.AccountId, deliveryId);
        // A receipt that was meanwhile accepted or settled is never overwritten.
        if (held is not { IsRejectPending: true })
        {
            return;
        }

        // The settled receipt drops the lease, the envelope and the reply context, which keeps the
        // replay from running again.
        Write(new TriggerReceipt
        {
            State = TriggerReceiptState.NotAccepted,
            Issuer = held.Issuer,
            AccountId = held.AccountId,
            SessionId = held.SessionId,
            TriggerId = held.TriggerId,
            DeliveryId = held.DeliveryId,
            Reason = reason,
            RejectRef = rejectRef,
            UpdatedAt = Now,
        });
    }

    /// <summary>
    /// Keeps, once, the callback about a refusal, naming the server's reference for it and the reply it goes to.
    /// </summary>
    private void EnsureRejectionCallback(string issuer, string accountId, string sessionId, string triggerId,
        string deliveryId, int generation, string reason, string rejectRef, RejectionContext trusted)
    {
        var now = Now;
        try
        {
            // Ensure records the callback once. The empty RunId marks a rejection, which has no
            // run.
            _obligations.Ensure(new TriggerCallbackObligation
            {
                Kind = TriggerObligationKind.Rejection,
                Issuer = issuer,
                AccountId = accountId,
                SessionId = sessionId,
                TriggerId = triggerId,
                DeliveryId = deliveryId,
                RequestId = trusted.RequestId,
                RunId = "",
                Generation = generation,
                WorkflowId = trusted.WorkflowId,
                NodeId = trusted.NodeId,
                RejectRef = rejectRef,
                RejectReason = reason,
                Reply = trusted.Reply,
                CreatedAt = now,
                UpdatedAt = now,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogWarning(ex, "Delivery {DeliveryId}: the callback about its refusal could not be recorded",
                deliveryId);
        }
    }

    /// <summary>A delivery whose envelope window closed before it was taken over: kept apart for cleanup, never accepted.</summary>
    private TriggerDeliveryOutcome RecordExpired(ZensavexServerAccountRecord account, ClaimedDelivery delivery,
        TriggerReceipt? existing)
    {
        // A receipt that was already settled is left as it is. The delivery is still reported as
        // skipped.
        if (existing is null or { State: TriggerReceiptState.Provisional })
        {
            if (existing is { State: TriggerReceiptState.Provisional })
            {
                TriggerReceipt provisional = existing;
                Abandon(provisional, "expired");
            }
            else
            {
                Write(new TriggerReceipt
                {
                    State = TriggerReceiptState.NotAccepted,
                    Issuer = account.Issuer,
                    AccountId = account.AccountId,
                    SessionId = account.SessionId,
                    TriggerId = delivery.TriggerId,
                    DeliveryId = delivery.DeliveryId,
                    Reason = "expired",
                    UpdatedAt = Now,
                });
            }
        }
        return TriggerDeliveryOutcome.Skipped;
    }

    /// <summary>Gives a claimed delivery's lease back to the server.</summary>
    private async Task<TriggerDeliveryOutcome> ReleaseAsync(ClaimedDelivery delivery, CancellationToken ct)
    {
        // Best effort: a lease the server will not give back frees itself when it runs out.
        await CallAsync(TriggerProtocol.StepPath(delivery.DeliveryId, "release"),
            TriggerProtocol.LeaseBody(delivery.LeaseToken), _options.StepTimeout, ct).ConfigureAwait(false);
        return TriggerDeliveryOutcome.Released;
    }

    /// <summary>Gives up a taking: its receipt records why it was not accepted, and its reserved run id is released.</summary>
    private void Abandon(TriggerReceipt receipt, string reason)
    {
        Write(new TriggerReceipt
        {
            State = TriggerReceiptState.NotAccepted,
            Issuer = receipt.Issuer,
            AccountId = receipt.AccountId,
            SessionId = receipt.SessionId,
            TriggerId = receipt.TriggerId,
            DeliveryId = receipt.DeliveryId,
            Reason = reason,
            UpdatedAt = Now,
        });
        if (receipt.RunId is { } reserved)
        {
            _runs.ReleaseReservation(reserved, ReservationOf(receipt));
        }
        _logger.LogInformation("Delivery {DeliveryId} was not accepted ({Reason})", receipt.DeliveryId, reason);
    }

    /// <summary>
    /// Renews each run's slot, and reports a lease the server no longer lets this desktop keep: a run whose lease was lost
    /// is stopped, which gives the slot back.
    /// </summary>
    public async Task HeartbeatAsync(ZensavexServerAccountRecord account, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(account);
        foreach (var obligation in _obligations.List(account.Issuer, account.AccountId))
        {
            ct.ThrowIfCancellationRequested();
            // Only slot-holding obligations send heartbeats. Another session's runs get none while
            // that session may still hold them.
            if (!obligation.HoldsSlot || IsOthersLive(account, obligation.Issuer, obligation.AccountId,
                    obligation.SessionId))
            {
                continue;
            }
            var response = await CallAsync(TriggerProtocol.StepPath(obligation.DeliveryId, "heartbeat"),
                TriggerProtocol.HeartbeatBody(obligation.RunId, obligation.Generation), _options.StepTimeout,
                ct).ConfigureAwait(false);
            // Unreachable calls and failures not listed here keep the run going. Only the listed
            // answers mean the lease is gone.
            if (response is not null && !response.IsSuccess)
            {
                var lost = response.Status == 404 ? "gone"
                    : response.Status == 409 && response.ProblemCode is
                        "reassigned" or "revoked" or "expired" or "run_mismatch"
                        ? response.ProblemCode : null;
                if (lost is not null)
                {
                    await StopAsync(obligation, lost, ct).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>A lease the server no longer lets this desktop keep: its run stops, with the reason recorded.</summary>
    private async Task StopAsync(TriggerCallbackObligation obligation, string lost, CancellationToken ct)
    {
        try
        {
            // The loss is recorded before the run is stopped. The outcome is then not sent to a
            // server that no longer accepts it.
            var current = _obligations.Update(obligation.Issuer, obligation.AccountId, obligation.DeliveryId,
                c => c.HoldsSlot ? c with { OutcomeUnreportable = lost, UpdatedAt = Now } : null);
            // Update gives back the current obligation. An outcome that already exists means the
            // run ended before the loss was noticed.
            if (current?.Outcome is not null)
            {
                return; // the run stopped of its own accord a moment ago; there is nothing left to give up
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Delivery {DeliveryId}: the end of its authority could not be recorded",
                obligation.DeliveryId);
        }
        string reason = lost == "reassigned"
            ? "The Zensavex server gave this run's slot to another: it sent no heartbeat for too long."
            : lost == "revoked"
                ? "The Zensavex server revoked this run (the session that accepted it ended)."
                : lost == "gone"
                    ? "The Zensavex server no longer knows this run's delivery (its trigger was deleted)."
                    : "The Zensavex server no longer lets this desktop work on this run.";
        // The run is stopped even when the loss could not be recorded.
        var refusal = await _ingress.StopExternalRunAsync(obligation.RunId, reason, ct).ConfigureAwait(false);
        _logger.LogWarning("Run {RunId} of delivery {DeliveryId} stopped: the server answered {Lost}{Refusal}",
            obligation.RunId, obligation.DeliveryId, lost, refusal is null ? "" : " (" + refusal + ")");
    }

    /// <summary>
    /// Tells the server how every ended run went. An outcome the server will no longer take is recorded as unreportable,
    /// so it is not sent again; anything else is tried again.
    /// </summary>
    public async Task ReportOutcomesAsync(ZensavexServerAccountRecord account, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(account);
        foreach (var obligation in _obligations.List(account.Issuer, account.AccountId))
        {
            ct.ThrowIfCancellationRequested();
            // An outcome is sent only once it exists, while it is neither reported nor marked
            // unreportable.
            if (obligation.Outcome is null || obligation.OutcomeReportedAt is not null ||
                obligation.OutcomeUnreportable is not null)
            {
                continue;
            }
            var response = await CallAsync(TriggerProtocol.StepPath(obligation.DeliveryId, "outcome"),
                TriggerProtocol.OutcomeBody(TriggerCallbackObligation.WireName(obligation.Outcome.Value), obligation.Generation,
                    obligation.ErrorCode), _options.StepTimeout,
                ct).ConfigureAwait(false);
            if (response is null)
            {
                continue;
            }
            var now = Now;
            string? unwanted = null;
            Func<TriggerCallbackObligation, TriggerCallbackObligation> change;
            if (response.IsSuccess)
            {
                // The change is built before the update, so that Update below can apply it to the
                // current record.
                change = current => current with { OutcomeReportedAt = now, UpdatedAt = now };
            }
            else if (response.Status == 404)
            {
                unwanted = "gone";
                change = current => current with { OutcomeUnreportable = "gone", UpdatedAt = now };
            }
            else if (response.Status == 409 && response.ProblemCode is { } problem)
            {
                // The server names outcomes it will no longer take (a mismatched generation, a revoked delivery).
                unwanted = problem;
                change = current => current with { OutcomeUnreportable = problem, UpdatedAt = now };
            }
            else
            {
                // A 409 without a problem code, or any other failure, is tried again on the next
                // pass.
                continue;
            }
            try
            {
                _obligations.Update(obligation.Issuer, obligation.AccountId, obligation.DeliveryId,
                    current => current.OutcomeReportedAt is not null || current.OutcomeUnreportable is not null
                        ? null
                        : change(current));
                if (unwanted is null)
                {
                    _logger.LogInformation("Delivery {DeliveryId}: its outcome was sent to the Zensavex server",
                        obligation.DeliveryId);
                }
                else
                {
                    _logger.LogInformation("Delivery {DeliveryId}: its outcome is not wanted ({Reason})",
                        obligation.DeliveryId, unwanted);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Delivery {DeliveryId}: its outcome could not be recorded", obligation.DeliveryId);
            }
        }
    }

    /// <summary>
    /// The workflow's trigger for a binding: the bound node while it is still the binding's webhook trigger, or else the
    /// single webhook trigger with the binding's trigger id, which the binding then follows. Null when there is none or
    /// more than one.
    /// </summary>
    internal WorkflowTrigger? Resolve(TriggerBinding binding, LibraryWorkflow workflow)
    {
        var triggers = workflow.Triggers.ToList();
        // The bound node id is preferred. Matching on the trigger id is the fallback after the
        // node was renamed.
        var bound = triggers.FirstOrDefault(t =>
            string.Equals(t.Node.Id, binding.NodeId, StringComparison.Ordinal));
        if (bound is not null && ExternalTriggers.IsWebhook(bound) && string.Equals(
            ExternalTriggers.TriggerIdOf(bound.Connection), binding.TriggerId, StringComparison.Ordinal))
        {
            return bound;
        }
        var followed = triggers.Where(t => ExternalTriggers.IsWebhook(t) && string.Equals(
            ExternalTriggers.TriggerIdOf(t.Connection), binding.TriggerId, StringComparison.Ordinal)).ToList();
        // With no match, or more than one, the binding has nothing it can follow.
        if (followed.Count != 1)
        {
            return null;
        }
        try
        {
            // The binding is updated to the new node id, so later lookups use the direct match. A
            // failed write still returns the trigger.
            _bindings.RenameNode(binding.Issuer, binding.AccountId, binding.TriggerId, followed[0].Node.Id);
            _logger.LogInformation("The binding of trigger {TriggerId} follows its renamed node to {NodeId}",
                binding.TriggerId, followed[0].Node.Id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "The binding of trigger {TriggerId} could not follow its renamed node",
                binding.TriggerId);
        }
        return followed[0];
    }

    /// <summary>
    /// Decides a delivery's reply once, at the moment it is taken: the asked destination when the trigger allows it, or
    /// the trigger's default; and the asked request schema when the trigger allows one, it is sound, and an extractor is
    /// available. A refusal is the reason the delivery is refused with.
    /// </summary>
    internal static TriggerReplyPlan PlanReply(WorkflowNode trigger, TriggerEnvelope envelope, IReplyExtractor? extractor,
        out string? refusal)
    {
        refusal = null;
        var destinations = WorkflowReplyRules.DestinationsOf(trigger);
        string? url = null;
        string? network = null;
        string? rejected = null;
        if (envelope.ReplyUrl is { } asked)
        {
            // An asked URL must match one of the trigger's destinations. Its network comes from
            // the matching entry.
            if (WorkflowReplyRules.Match(destinations, asked, out _) is { } matched)
            {
                (url, network) = (asked, matched.Network);
            }
            else
            {
                rejected = "outside_destinations";
            }
        }
        else
        {
            (url, network) = DefaultDestination(trigger, destinations);
        }
        string? requestSchema = null;
        // Asking for a schema is checked in order: the trigger allows it, the schema is valid, and
        // an extractor can use it. The first failing check names the refusal.
        if (envelope.ReplySchema is { } schema)
        {
            if (!WorkflowReplyRules.SchemaFromRequest(trigger))
            {
                refusal = "schema_not_allowed";
            }
            else if (TriggerReplyShape.RequestSchemaProblem(schema, out requestSchema) is not null)
            {
                refusal = "schema_invalid";
            }
            else if (extractor is null || extractor.Unavailable() is not null)
            {
                refusal = "extractor_unavailable";
            }
        }
        return new TriggerReplyPlan
        {
            Url = url, Network = network, DestinationRejected = rejected, OutputSchema = OutputSchemaOf(trigger),
            RequestSchema = refusal is null ? requestSchema : null,
        };
    }

    /// <summary>The reply plan from the trigger's default destination alone.</summary>
    internal static TriggerReplyPlan DefaultReplyPlan(WorkflowNode trigger)
    {
        var (url, network) = DefaultDestination(trigger, WorkflowReplyRules.DestinationsOf(trigger));
        return new TriggerReplyPlan { Url = url, Network = network };
    }

    private static (string? Url, string? Network) DefaultDestination(WorkflowNode trigger,
        IReadOnlyList<WorkflowReplyDestination> destinations)
    {
        var defaultUrl = WorkflowReplyRules.DefaultUrlOf(trigger);
        // A default URL counts only while it still matches a destination. Otherwise the plan has
        // no reply URL.
        if (defaultUrl is not null)
        {
            WorkflowReplyDestination? match = WorkflowReplyRules.Match(destinations, defaultUrl, out _);
            if (match is not null)
            {
                return (defaultUrl, match.Network);
            }
        }
        return (null, null);
    }

    /// <summary>The output schema read from the trigger's reply output mapping.</summary>
    private static string? OutputSchemaOf(WorkflowNode trigger) =>
        TriggerReplyShape.OutputSchemaOf(RunOutputSchema.FieldsOf((trigger.Get("reply") as YamlMapping)?.Get("output")));

    /// <summary>
    /// Builds the run ingress's order from the delivery's own record: its bytes and trusted marker, its identity, and
    /// the decision already made about it.
    /// </summary>
    private static ExternalRunStart StartOf(TriggerReceipt receipt)
    {
        if (receipt.RunId is null || receipt.WorkflowId is null || receipt.NodeId is null ||
            receipt.Envelope is null || receipt.WorkflowText is null || receipt.WorkflowHash is null)
        {
            throw new ArgumentException("The receipt lacks what its run starts from.", nameof(receipt));
        }
        var envelope = TriggerEnvelope.Read(Encoding.UTF8.GetBytes(receipt.Envelope));
        // The stored envelope must name the receipt's own delivery and trigger. A mismatch halts
        // the delivery.
        if (!string.Equals(envelope.DeliveryId, receipt.DeliveryId, StringComparison.Ordinal) ||
            !string.Equals(envelope.TriggerId, receipt.TriggerId, StringComparison.Ordinal))
        {
            throw new ArgumentException("The receipt's envelope is another delivery's.", nameof(receipt));
        }
        var marker = ExternalOf(receipt);
        return new ExternalRunStart(receipt.RunId, marker, receipt.WorkflowText, receipt.WorkflowHash,
            envelope.Payload, receipt.ConfirmFirst, envelope.ReceivedAt,
            RunKeys.Server(Domain.Dto.ZensavexServerSecretKey.IssuerIdOf(receipt.Issuer), receipt.DeliveryId),
            envelope.Type);
    }

    private static RunExternal ExternalOf(TriggerReceipt receipt) => new(receipt.TriggerId,
        receipt.WorkflowId!, receipt.NodeId!, receipt.Issuer, receipt.AccountId, receipt.SessionId,
        receipt.DeliveryId, receipt.RequestId, receipt.Generation, false)
    {
        Push = receipt.Push,
        FullAccess = receipt.FullAccess,
    };

    /// <summary>The marker a kept delivery's run is looked for under, met wherever it is now by IsSameDelivery.</summary>
    private static RunExternal ExternalOf(TriggerCallbackObligation obligation) => new(obligation.TriggerId,
        obligation.WorkflowId, obligation.NodeId, obligation.Issuer, obligation.AccountId,
        obligation.SessionId, obligation.DeliveryId, obligation.RequestId, obligation.Generation, false);

    private static RunReservation ReservationOf(TriggerReceipt receipt) => new(
        receipt.Issuer, receipt.AccountId, receipt.DeliveryId, receipt.TriggerId,
        receipt.WorkflowId ?? "", receipt.NodeId ?? "", receipt.ClaimedAt ?? receipt.UpdatedAt);

    /// <summary>
    /// The delivery's callback obligation — what its run's answer becomes once the run has ended — recorded once. Null
    /// when its run or workflow is unknown, the receipt was already compacted, or the obligation cannot be written yet.
    /// </summary>
    private TriggerCallbackObligation? EnsureObligation(TriggerReceipt accepted)
    {
        // Without a run id, a workflow or a node there is no run to report on, and compacted
        // receipts are settled already.
        if (accepted.RunId is null || accepted.WorkflowId is null || accepted.NodeId is null
            || accepted.CompactedAt is not null)
        {
            return null;
        }
        string? replyUrl = null;
        if (accepted.Envelope is { } stored)
        {
            try
            {
                replyUrl = TriggerEnvelope.Read(Encoding.UTF8.GetBytes(stored)).ReplyUrl;
            }
            catch (TriggerEnvelopeException)
            {
                // An unreadable envelope names no reply URL.
            }
        }
        var now = Now;
        try
        {
            return _obligations.Ensure(new TriggerCallbackObligation
            {
                Issuer = accepted.Issuer,
                AccountId = accepted.AccountId,
                SessionId = accepted.SessionId,
                TriggerId = accepted.TriggerId,
                DeliveryId = accepted.DeliveryId,
                RequestId = accepted.RequestId,
                RunId = accepted.RunId,
                Generation = accepted.Generation,
                WorkflowId = accepted.WorkflowId,
                NodeId = accepted.NodeId,
                ReplyUrl = replyUrl,
                Reply = accepted.Reply,
                CreatedAt = now,
                UpdatedAt = now,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Delivery {DeliveryId}: its callback obligation could not be written yet",
                accepted.DeliveryId);
            return null;
        }
    }

    private void Write(TriggerReceipt receipt)
    {
        try
        {
            // Write failures are logged and not thrown. Callers go on, and the next recovery pass
            // finds the state that is on disk.
            _receipts.Write(receipt);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "The receipt of delivery {DeliveryId} could not be written", receipt.DeliveryId);
        }
    }

    /// <summary>
    /// A step is due when it was never tried in this session or when at least RetryEvery has passed
    /// since its last try. With RetryEvery at 30 seconds, a key tried at 10:00:00 is skipped at
    /// 10:00:20 and due again at 10:00:30. Keys carry their step as a prefix ("accept:", "start:",
    /// "reject:"), so the three steps of one delivery are paced apart.
    /// </summary>
    private bool Due(string key) => !_lastTry.TryGetValue(key, out var last) ||
        Now - last >= _options.RetryEvery;

    /// <summary>
    /// Whether the taking belongs to another session that may still hold it, and so is not this one's to finish, to
    /// report on, or to take over.
    /// </summary>
    private bool IsOthersLive(ZensavexServerAccountRecord account, string issuer, string accountId, string sessionId)
    {
        // A taking is this session's own when the session ids match. Otherwise the ownership
        // policy decides whether it may be settled.
        return !string.Equals(sessionId, account.SessionId, StringComparison.Ordinal) &&
               !_ownership.MaySettle(issuer, accountId, sessionId);
    }

    /// <summary>
    /// One authenticated call: `Null` when the server cannot be reached or the call fails on the way — either way, the
    /// step is tried again later.
    /// </summary>
    private async Task<ZensavexServerApiResponse?> CallAsync(string path, string body, TimeSpan timeout,
        CancellationToken ct)
    {
        try
        {
            return await _connection.SendAsync("POST", path, body, timeout, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or ZensavexServerBindingException
                                       or ZensavexServerResponseException or IOException
                                   || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            _logger.LogInformation("The Zensavex server could not be reached for {Step} ({Error})", Step(path),
                ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// The step is the last path segment, for example "accept" from ".../accept".
    /// </summary>
    private static string Step(string path) => path[(path.LastIndexOf('/') + 1)..];

    /// <summary>What a refusal's callback names: the delivery's request, its workflow and node, and its reply plan.</summary>
    private sealed record RejectionContext(
        string RequestId, string WorkflowId, string NodeId, TriggerReplyPlan Reply);
}
