using System.Diagnostics;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Production <see cref="ITerminalLauncher"/>, opening the platform's own
/// terminal app with the working directory set — the <c>open -a Terminal</c>
/// pattern on macOS, and on Windows Terminal when present with a
/// <c>cmd.exe</c> fallback.
/// </summary>
/// <remarks>
/// The path is passed as its own argument or as the working directory — never
/// string-built into a command line — so folder names with shell
/// metacharacters cannot run commands.
/// </remarks>
public sealed class TerminalLauncher : ITerminalLauncher
{
    public Task LaunchAsync(string workingDirectory, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(workingDirectory))
        {
            // Validation throws before any platform check, so a bad path fails the same way
            // everywhere.
            throw new ArgumentException("Working directory must not be empty.", nameof(workingDirectory));
        }

        if (!Directory.Exists(workingDirectory))
        {
            throw new DirectoryNotFoundException($"Working directory does not exist: {workingDirectory}");
        }

        if (OperatingSystem.IsMacOS())
        {
            LaunchMacOS(workingDirectory);
        }
        else if (OperatingSystem.IsWindows())
        {
            LaunchWindows(workingDirectory);
        }
        else
        {
            // Unlike the recycle bin, an unsupported platform throws here.
            throw new PlatformNotSupportedException("Terminal launch is supported on macOS and Windows only.");
        }

        return Task.CompletedTask;
    }

    private static void LaunchMacOS(string workingDirectory)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "open",
            UseShellExecute = false,
            ArgumentList = { "-a", "Terminal", workingDirectory },
        });
    }

    private static void LaunchWindows(string workingDirectory)
    {
        // wt.exe takes -d's value as the new tab's working directory, passed
        // as its own argument like on macOS.
        try
        {
            // Any failure to start wt.exe, not just absence, falls back to cmd.exe.
            Process.Start(new ProcessStartInfo
            {
                FileName = "wt.exe",
                UseShellExecute = false,
                ArgumentList = { "-d", workingDirectory },
            });
        }
        catch
        {
            // Windows Terminal not installed — fall back to cmd.exe started
            // in the working directory.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                WorkingDirectory = workingDirectory,
                UseShellExecute = true,
                ArgumentList = { "/K" },
            });
        }
    }
}
