namespace Zensavex.Application.Services;

/// <summary>
/// The process-wide "the app should come forward" seam (<c>docs/session-status.md</c>,
/// Activating the app). A host activator (the Main.Gpui window controller) subscribes at its
/// window's construction and handles the request off its own thread; every application-layer
/// caller — the IPC <c>app.activate</c> / <c>inbox.focus</c> verbs, the session picker, and a
/// produced alert's notification activation — raises it. The activation affordance a produced
/// alert carries (<c>docs/desktop-notifications.md</c>, Activation Targets) is this same seam:
/// opening the inbox means requesting application activation plus UI-owned handling, so there
/// is exactly one way the window comes forward beyond the native one a notification tap
/// already delivers.
/// </summary>
public interface IAppActivationNotifier
{
	/// <summary>Raised by <see cref="Notify"/>. The handler owns message hopping.</summary>
	event EventHandler? ActivationRequested;

	/// <summary>Asks the app to come forward. Never throws, and never blocks on its subscribers.</summary>
	void Notify();
}
