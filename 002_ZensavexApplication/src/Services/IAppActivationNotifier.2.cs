namespace Zensavex.Application.Services;

/// <summary>
/// In-process fan-out for a request that Zensavex be brought to the foreground — raised
/// by a detached agent needing the user's attention (e.g. to answer an <c>AskUserQuestion</c>),
/// delivered over IPC from its hook. Subscribers (the desktop window) re-surface the
/// existing window; there is no per-tab payload, since this is a coarse "look at me".
/// </summary>
/// <remarks>
/// Unlike <see cref="IInboxFocusNotifier"/>, which carries a specific item to select, this is
/// signal-only. Distinct from <see cref="IDesktopNotifier.Show"/>, which posts an OS desktop
/// notification rather than stealing focus.
/// </remarks>
public interface IAppActivationNotifier
{
    /// <summary>
    /// Carries no payload; subscribers only bring the existing window forward.
    /// </summary>
    event EventHandler? ActivationRequested;

    /// <summary>
    /// Repeated calls are independent; each one raises ActivationRequested again.
    /// </summary>
    void Notify();
}
