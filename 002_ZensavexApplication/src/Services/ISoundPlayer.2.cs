namespace Zensavex.Application.Services;

/// <summary>
/// Plays a short notification sound.
/// </summary>
public interface ISoundPlayer
{
    /// <summary>Plays the notification sound.</summary>
    void PlayNotification();
}
