namespace Zensavex.Application.Services;

// Plays the new-notification chime. Hosted server-side rather than in
// the renderer so audio survives backgrounded / suspended renderer
// states; the timer-based poller in notifications-poller.ts carried
// this in-renderer assumption that renderer throttling broke.
public interface ISoundPlayer
{
    /// <summary>
    /// Takes no arguments: one chime per call, played by the server.
    /// </summary>
    void PlayNotification();
}
