using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto.Automation.Triggers;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Application.Services.ZensavexServer;

namespace Zensavex.Application.Services.Automation.Triggers;

/// <summary>
/// One notification in the trigger inbox: a webhook event whose run finished, or
/// whose answer did not go through.
/// </summary>
/// <param name="DeliveryId">
/// The stable event id the callback outbox is idempotent on, equal to the run's `deliveryId`.
/// </param>
/// <param name="RunId">The run behind it; `null` for an event no run started.</param>
/// <param name="WorkflowId">The workflow that received it.</param>
/// <param name="TriggerId">The matched trigger.</param>
/// <param name="RequestId">The reply's correlating `requestId`; `null` without a reply.</param>
/// <param name="Kind">Whether the run or the answer needs attention.</param>
/// <param name="Title">One line, for the inbox row.</param>
/// <param name="Detail">The detail line the dialog shows (outcome, answer status).</param>
/// <param name="At">The last answer attempt, else the run's end, else the last update.</param>
public sealed record TriggerRunActivityItem(
  string DeliveryId,
  string? RunId,
  string WorkflowId,
  string TriggerId,
  string? RequestId,
  TriggerRunActivityKind Kind,
  string Title,
  string Detail,
  DateTimeOffset At);

/// <summary>
/// The callback obligation at the run dialog's current delivery, for the dialog's
/// "Reply" region: the state of the answer the trigger requested. `null` from
/// <see cref="ITriggerRunActivity.AnswerOf"/> when there is no obligation for that
/// delivery.
/// </summary>
/// <param name="DeliveryId">The webhook event's id.</param>
/// <param name="RequestId">The reply's correlating `requestId`; `null` without a reply.</param>
/// <param name="Status">The answer's state, in words the agent and the dialog share.</param>
/// <param name="Answer">
/// The `result` of the answer the workflow sent, pretty-printed; `null` until one was sent,
/// or when the body carries no such result.
/// </param>
/// <param name="ErrorCode">Why the answer failed, on the wire; `null` unless it failed.</param>
/// <param name="Destination">The destination URL without query or fragment; `null` without one.</param>
/// <param name="Attempts">Send attempts so far.</param>
/// <param name="LastAttemptAt">When the app last tried to send it; `null` before the first.</param>
/// <param name="LastProblem">The last failure, redacted; `null` without one.</param>
/// <param name="CanResend">
/// Whether `Resend` may be the dialog's recommended next action: the answer final, with a
/// destination and a body, and failed, rejected, or of unknown fate.
/// </param>
public sealed record TriggerRunAnswer(
  string DeliveryId,
  string? RequestId,
  string Status,
  string? Answer,
  string? ErrorCode,
  string? Destination,
  int Attempts,
  DateTimeOffset? LastAttemptAt,
  string? LastProblem,
  bool CanResend);

/// <summary>
/// The trigger inbox — the desktop's to-do list: "my trigger's run failed," "the answer
/// did not go through," "the Zensavex server will not take the answer I re-sent," each
/// still going somewhere a human must act on it. A dismissed item leaves the list.
/// </summary>
public interface ITriggerRunActivity
{
  /// <summary>Raised when the list changes.</summary>
  event EventHandler? Changed;

  /// <summary>The notifications currently in the inbox, most recent first.</summary>
  IReadOnlyList<TriggerRunActivityItem> List();

  /// <summary>
  /// Clears `deliveryId` from the inbox without resending it. No-op when absent or already
  /// cleared.
  /// </summary>
  bool Dismiss(string deliveryId);

  /// <summary>
  /// The callback obligation belonging to `runId`'s delivery, for the run dialog's
  /// "Reply" region; `null` when signed out or when the run has no obligation for
  /// `deliveryId`. Read-only.
  /// </summary>
  TriggerRunAnswer? AnswerOf(string runId, string deliveryId);

  /// <summary>
  /// The run dialog's `Resend` action for `deliveryId`. See
  /// <see cref="TriggerCallbackDispatcher.ResendAsync"/> for the outcomes.
  /// </summary>
  Task<string> ResendAsync(string deliveryId, CancellationToken ct);
}

/// <summary>
/// <see cref="ITriggerRunActivity"/> over the signed-in account's
/// <see cref="TriggerCallbackObligations"/> store, resending through
/// <see cref="TriggerCallbackDispatcher"/>.
/// </summary>
public sealed class TriggerRunActivity : ITriggerRunActivity
{
  private readonly IZensavexServerConnection _connection;
  private readonly TriggerCallbackObligations _obligations;
  private readonly TriggerCallbackDispatcher _dispatcher;
  private readonly TimeProvider _time;

  /// <summary>
  /// Binds to the connection's signed-in account and its obligations store.
  /// </summary>
  /// <exception cref="ArgumentNullException">A collaborator is missing.</exception>
  public TriggerRunActivity(
    IZensavexServerConnection connection,
    TriggerCallbackObligations obligations,
    TriggerCallbackDispatcher dispatcher,
    TimeProvider time)
  {
    _connection = connection ?? throw new ArgumentNullException(nameof(connection));
    _obligations = obligations ?? throw new ArgumentNullException(nameof(obligations));
    _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    _time = time ?? throw new ArgumentNullException(nameof(time));
    // Raised from the obligations store's own Changed event, so every store change reaches inbox
    // listeners, including ones for other accounts.
    _obligations.Changed += _ => Changed?.Invoke(this, EventArgs.Empty);
  }

  /// <inheritdoc />
  public event EventHandler? Changed;

  /// <inheritdoc />
  public IReadOnlyList<TriggerRunActivityItem> List()
  {
    // Without a signed-in account whose id passes TriggerFiles.IsAccountId, the inbox reads as
    // empty rather than failing.
    var account = Account();
    if (account is null)
    {
      return Array.Empty<TriggerRunActivityItem>();
    }

    var items = new List<TriggerRunActivityItem>();
    foreach (var obligation in _obligations.List(account.Issuer, account.AccountId))
    {
      // A dismissed item stays in the store; only the inbox hides it.
      if (obligation.InboxDismissedAt is not null)
      {
        continue;
      }

      var item = ItemOf(obligation);
      if (item is not null)
      {
        items.Add(item);
      }
    }

    var ordered = new List<TriggerRunActivityItem>();
    // Newest first by At, so an answer retried after the run ended moves up to its last attempt
    // time.
    ordered.AddRange(items.OrderByDescending(i => i.At));
    return ordered.AsReadOnly();
  }

  /// <inheritdoc />
  public bool Dismiss(string deliveryId)
  {
    var account = Account();
    // A delivery id that is not a canonical UUID is refused before it reaches the store.
    if (account is null || !ExternalTriggers.IsCanonicalUuid(deliveryId))
    {
      return false;
    }

    var now = _time.GetUtcNow();
    // Returning null from the updater leaves an already dismissed item as it was, and Update then
    // hands that item back with its earlier time, so the result is false for a second dismiss as
    // well as for an absent delivery.
    return _obligations.Update(account.Issuer, account.AccountId, deliveryId,
      current => current.InboxDismissedAt is not null
        ? null
        : current with { InboxDismissedAt = now, UpdatedAt = now })
      ?.InboxDismissedAt == now;
  }

  /// <inheritdoc />
  public TriggerRunAnswer? AnswerOf(string runId, string deliveryId)
  {
    var account = Account();
    if (account is null || deliveryId is null || !ExternalTriggers.IsCanonicalUuid(deliveryId))
    {
      return null;
    }

    var obligation = _obligations.Read(account.Issuer, account.AccountId, deliveryId);
    // A matching delivery id alone is not enough: the obligation must belong to this run, compared
    // ordinally.
    if (obligation is null || !string.Equals(obligation.RunId, runId, StringComparison.Ordinal))
    {
      return null;
    }

    var outbox = obligation.Callback;
    // Before the outbox is frozen, the destination falls back to the reply's requested URL.
    var destination = outbox?.Url ?? obligation.Reply?.Url;
    return new TriggerRunAnswer(
      DeliveryId: obligation.DeliveryId,
      RequestId: obligation.RequestId,
      Status: StatusText(obligation),
      Answer: ResultOf(outbox?.Body),
      ErrorCode: outbox?.ErrorCode,
      Destination: DestinationOf(destination),
      Attempts: outbox?.Attempts ?? 0,
      LastAttemptAt: outbox?.LastAttemptAt,
      LastProblem: outbox?.LastProblem,
      CanResend: outbox is
      {
        // Must stay in step with the undelivered-answer test in ItemOf, plus a destination and a
        // body to send again.
        Final: true,
        Url: not null,
        Body: not null,
        Status: TriggerCallbackStatus.Failed or TriggerCallbackStatus.DestinationRejected
          or TriggerCallbackStatus.Unknown,
      });
  }

  /// <inheritdoc />
  public Task<string> ResendAsync(string deliveryId, CancellationToken ct)
  {
    return _dispatcher.ResendAsync(deliveryId, ct);
  }

  private ZensavexServerAccountRecord? Account()
  {
    var account = _connection.Standing.SignedIn;
    return account is not null && TriggerFiles.IsAccountId(account.AccountId)
      ? account
      : null;
  }

  /// <summary>The inbox item an obligation becomes, or `null` when it needs no attention.</summary>
  internal static TriggerRunActivityItem? ItemOf(TriggerCallbackObligation obligation)
  {
    var outbox = obligation.Callback;
    // A final Suppressed answer counts as undelivered only if it never arrived; a Suppressed
    // answer with DeliveredAt set was delivered and only the resend was refused.
    var undeliveredAnswer = outbox is
    {
      Final: true,
      Status: TriggerCallbackStatus.Failed or TriggerCallbackStatus.DestinationRejected
        or TriggerCallbackStatus.Unknown,
    } or { Final: true, Status: TriggerCallbackStatus.Suppressed, DeliveredAt: null };
    // An event no run started appears only when its answer is stuck.
    if (!obligation.IsRun && !undeliveredAnswer)
    {
      // No run and no undelivered answer: nothing to show.
      return null;
    }

    // A run with no outcome yet stays hidden unless its answer has already failed.
    if (obligation.IsRun && obligation.Outcome is null && !undeliveredAnswer)
    {
      return null;  // still running, and its answer has not failed
    }

    // Without an outcome to report, a run is shown as "failed" and an event no run started as
    // "rejected".
    var outcome = obligation.OutcomeToReport ?? (obligation.IsRun ? "failed" : "rejected");
    // An undelivered answer outranks the run's outcome, so a failed run whose answer also failed
    // shows as CallbackFailed.
    var kind = undeliveredAnswer ? TriggerRunActivityKind.CallbackFailed
      : outcome == "failed" ? TriggerRunActivityKind.RunFailed
      : TriggerRunActivityKind.Finished;
    var title = kind switch
    {
      TriggerRunActivityKind.RunFailed => "Webhook run failed",
      TriggerRunActivityKind.CallbackFailed => "The answer did not reach the sender",
      _ => outcome == "succeeded" ? "Webhook run finished" : $"Webhook run {outcome}",
    };
    // A retried answer dates the item by its last attempt; otherwise the run's end, then the last
    // update.
    var at = obligation.Callback?.LastAttemptAt
      ?? obligation.EndedAt
      ?? obligation.UpdatedAt;
    return new(
      DeliveryId: obligation.DeliveryId,
      RunId: obligation.IsRun ? obligation.RunId : null,
      WorkflowId: obligation.WorkflowId,
      TriggerId: obligation.TriggerId,
      RequestId: obligation.RequestId,
      Kind: kind,
      Title: title,
      Detail: $"Run {outcome}; answer {StatusText(obligation)}.",
      At: at);
  }

  /// <summary>The dialog's account of where this obligation's answer currently stands.</summary>
  internal static string StatusText(TriggerCallbackObligation obligation)
  {
    var outbox = obligation.Callback;
    return outbox switch
    {
      null => obligation.CallbackSuppressed is not null
        ? "suppressed"
        : obligation.Reply?.Url is null && obligation.Reply?.DestinationRejected is null
          ? "not sent (no address)"
          : "not frozen yet",
      { Status: TriggerCallbackStatus.None } => "not sent (no address)",
      { Status: TriggerCallbackStatus.Pending } => "being sent",
      { Status: TriggerCallbackStatus.Delivered } => "delivered",
      { Status: TriggerCallbackStatus.Failed, Final: false } => $"failed, retrying ({outbox.LastProblem})",
      { Status: TriggerCallbackStatus.Failed } => $"failed ({outbox.LastProblem})",
      { Status: TriggerCallbackStatus.Unknown, Final: false } => "unknown (may have arrived), retrying",
      { Status: TriggerCallbackStatus.Unknown } => "unknown (may have arrived)",
      { Status: TriggerCallbackStatus.DestinationRejected } => "not sent: the request's address is outside the workflow's destinations",
      { Status: TriggerCallbackStatus.Suppressed, DeliveredAt: null } => $"suppressed by the Zensavex server ({outbox.LastProblem})",
      { Status: TriggerCallbackStatus.Suppressed } => $"delivered; sending it again was refused by the Zensavex server ({outbox.LastProblem})",
      _ => "unknown",
    };
  }

  /// <summary>
  /// The `result` of the response envelope that was sent, pretty-printed, so the dialog
  /// reads like a result, not like the envelope around it; `null` when the body is not
  /// JSON or carries no result.
  /// </summary>
  private static string? ResultOf(byte[]? body)
  {
    if (body is null)
    {
      return null;
    }

    try
    {
      // The body is the sent envelope; only its data.result is shown.
      using var document = JsonDocument.Parse(body);
      if (document.RootElement.TryGetProperty("data", out var data)
        && data.TryGetProperty("result", out var result))
      {
        return JsonSerializer.Serialize(result, new JsonSerializerOptions
        {
          WriteIndented = true,
          NewLine = "\n",
          Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });
      }
    }
    catch (JsonException)
    {
      return null;
    }

    return null;
  }

  private static string? DestinationOf(string? url)
  {
    return url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri)
      ? new System.Text.StringBuilder()
        .Append(uri.Scheme).Append("://")
        .Append(uri.Authority)
        .Append(uri.AbsolutePath)
        .ToString()
      : null;
  }
}
