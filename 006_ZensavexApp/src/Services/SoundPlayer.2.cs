using System.Diagnostics;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Production <see cref="ISoundPlayer"/>, playing the platform's standard
/// attention cue through the shipped `osascript` (macOS) and `powershell`
/// (Windows) tools.
/// </summary>
public sealed class SoundPlayer : ISoundPlayer
{
    /// <summary>
    /// Fire-and-forget: the caller never waits and a failure here must not
    /// surface as one, so the play-out is wrapped in an intentional broad
    /// catch. A failure reads as "no tone", never as a crash.
    /// </summary>
    public void PlayNotification()
    {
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
        }
        catch
        {
            // Best-effort cue — no tone beats an exception here.
        }
    }

    /// <summary>The single-beep system sound — shipped system tool, argv-pinned.</summary>
    private static void PlayMacOS()
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "osascript",
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-e", "beep" },
        });
    }

    /// <summary>
    /// Asterisk (the information sound) plus a held beat so the cue isn't
    /// clipped — PowerShell can exit before the sound finishes. Fixed script
    /// text; nothing from notification content interpolates.
    /// </summary>
    private static void PlayWindows()
    {
        // The process is not awaited, so the 600 ms sleep only holds PowerShell open and does not
        // delay the caller.
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell",
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList =
            {
                "-NoProfile", "-NonInteractive", "-Command",
                "[System.Media.SystemSounds]::Asterisk.Play(); Start-Sleep -Milliseconds 600",
            },
        });
    }
}
