using System.Diagnostics;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Plays the notification sound through the platform's own tools, fire and forget: there is no
/// waveform or bytes here, only a request for something audible, and no output to collect.
/// </summary>
/// <remarks>
/// macOS sounds its alert beep through <c>osascript</c>; Windows plays the system Asterisk sound
/// through PowerShell. On any other platform the call does nothing — a notification still
/// happens, just silently.
/// </remarks>
public sealed class SoundPlayer : ISoundPlayer
{
    /// <summary>
    /// Starts the player in its own process and returns without waiting for the sound to finish.
    /// Any failure to start it is swallowed: an alert that does not sound must not abort the one
    /// holding it, and there is nothing useful to do with the reason.
    /// </summary>
    public void PlayNotification()
    {
        // Any exception from starting the player, such as a missing executable, is caught here and
        // dropped.
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                PlayMacOS();
            }
            else if (OperatingSystem.IsWindows())
            {
                PlayWindows();
            }
            // Elsewhere no player is known to reach.
        }
        catch
        {
            // A missing player ends this alert, not the one holding it.
        }
    }

    /// <summary>
    /// The started process is neither awaited nor disposed, so the call returns at once.
    /// </summary>
    private static void PlayMacOS()
    {
        // AppleScript's beep plays the user's alert sound.
        Process.Start(new ProcessStartInfo
        {
            FileName = "osascript",
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-e", "beep" },
        });
    }

    /// <summary>
    /// Without the sleep PowerShell could exit before the asynchronous Play finishes and cut the
    /// sound off.
    /// </summary>
    private static void PlayWindows()
    {
        // The short sleep keeps PowerShell alive until the system sound has played.
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell",
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList =
            {
                "-NoProfile",
                "-NonInteractive",
                "-Command",
                "[System.Media.SystemSounds]::Asterisk.Play(); Start-Sleep -Milliseconds 600",
            },
        });
    }
}
