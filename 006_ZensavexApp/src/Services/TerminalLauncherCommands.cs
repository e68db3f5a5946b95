using System.Diagnostics;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

// Written from its callers (the agents settings page and the onboarding agents step hand an
// ExternalTerminalCommand to the terminal launcher): defined nowhere in the first commit.

/// <summary>
/// Runs an <see cref="ExternalTerminalCommand"/> in the platform's own terminal app, as
/// <see cref="TerminalLauncher"/> opens one: Terminal on macOS, Windows Terminal (else
/// <c>cmd.exe</c>) on Windows. Arguments are passed one by one, never string-built.
/// </summary>
public static class TerminalLauncherCommands
{
    public static Task RunAsync(this ITerminalLauncher launcher, ExternalTerminalCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        var arguments = command.Arguments is { Count: > 0 } list
            ? list
            : OperatingSystem.IsWindows()
                ? new[] { "cmd.exe", "/K", command.CommandLine ?? "" }
                : new[] { "/bin/sh", "-c", command.CommandLine ?? "" };

        ProcessStartInfo start;
        if (OperatingSystem.IsMacOS())
        {
            start = new ProcessStartInfo { FileName = "open", UseShellExecute = false };
            foreach (var a in new[] { "-a", "Terminal", "--args" }.Concat(arguments)) start.ArgumentList.Add(a);
        }
        else if (OperatingSystem.IsWindows())
        {
            start = new ProcessStartInfo { FileName = "wt.exe", UseShellExecute = false };
            foreach (var a in new[] { "--title", command.Title }.Concat(arguments)) start.ArgumentList.Add(a);
        }
        else
        {
            // The launcher itself opens terminals on macOS and Windows only.
            throw new PlatformNotSupportedException("Terminal launch is supported on macOS and Windows only.");
        }

        if (command.Environment is { } environment)
        {
            foreach (var (name, value) in environment) start.Environment[name] = value;
        }
        Process.Start(start);
        return Task.CompletedTask;
    }
}
