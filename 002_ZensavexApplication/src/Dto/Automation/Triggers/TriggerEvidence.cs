namespace Zensavex.Application.Dto.Automation.Triggers;

/// <summary>
/// The local ingress receipt states, stored as strings in the ingress journal. A receipt
/// state is kept distinct from the external acknowledgement, run-limit halt, and admission
/// blocks, so crash recovery can reconstruct "already started?" versus "no destination
/// accepted" without guessing.
/// </summary>
public enum TriggerReceiptState
{
	/// <summary>
	/// Durably claimed for decision-making, but terminal success cannot be affirmed
	/// until the leg is externally hardened and no deferred failure was recorded.
	/// </summary>
	Provisional,

	/// <summary>Every destination leg hardened the record (or it was recorded without contract legs).</summary>
	Accepted,

	/// <summary>
	/// Sits between Accepted and Halted as a local receipt state, distinct from the external
	/// acknowledgement in TriggerCallbackStatus.
	/// </summary>
	Started,

	/// <summary>Accepted, but the run-limit buffer halted delivery.</summary>
	Halted,

	/// <summary>No destination leg could accept the record.</summary>
	NotAccepted,

	/// <summary>Accepted, and its run's callback was delivered.</summary>
	Delivered,

	/// <summary>Accepted and delivered, then compacted to its identity.</summary>
	Compacted
}

/// <summary>
/// The per-external-destination acknowledgement aggregate on a receipt — separate
/// from the local receipt state above.
/// </summary>
public enum TriggerCallbackStatus
{
	/// <summary>
	/// The implicit values run None 0, Pending 1, Delivered 2, Failed 3; Unknown and
	/// DestinationRejected are pinned out of declaration order.
	/// </summary>
	None,
	Pending,
	Delivered,
	/// <summary>
	/// Failed is 3, the last implicit value before the explicitly numbered members.
	/// </summary>
	Failed,

	/// <summary>
	/// The destination's restart-safe retry budget is spent; retained as an explicit
	/// unknown handoff, never silently deleted as ordinary retention expiry.
	/// </summary>
	Unknown = 6,

	/// <summary>
	/// The destination is proven permanently unable to place required notices.
	/// </summary>
	DestinationRejected = 4,

	/// <summary>
	/// Retention policy disabled notification or the receipt has terminal
	/// disposition; retention removal remains safe.
	/// </summary>
	Suppressed
}

/// <summary>
/// One obligation owned by a webhook receipt, carried as its own durable state
/// instead of encoding it as "no run": a run obligation may carry its destination
/// acknowledgement aggregate over the created run, while a rejection obligation
/// has no managed run to hand over and is never resolved by completion/cancel.
/// </summary>
public enum TriggerObligationKind
{
	/// <summary>A managed run spawn.</summary>
	Run,

	/// <summary>
	/// The delivery's notice-owning obligation: callback delivery and the rejection
	/// notice belong to this explicit state rather than to run adoption.
	/// </summary>
	Rejection
}

/// <summary>The GitHub webhook subscription account state (design.md, integration account card).</summary>
public enum WebhookAccountState
{
	/// <summary>
	/// Without explicit numbers, adding a state anywhere but the end shifts the values of every
	/// state after it.
	/// </summary>
	SignedOut,
	Unsupported,
	ReadyNoKey,
	Ready,
	ProofFailed,
	AccountUnavailable,
	UpdateRequired
}
