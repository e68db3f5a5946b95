using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Serilog;

namespace Zensavex.App.Services;

/// <summary>
/// Last-resort error surface for when Avalonia can't render at all.
/// Uses whatever native dialog the OS offers; everything here is safe to reach
/// before <see cref="Avalonia.Application"/> exists.
/// </summary>
internal static class NativeErrorDialog
{
    private const uint MB_ICONERROR = 0x10;
    /// <summary>
    /// Same value as 0x40000; keeps the box above other windows when no owner window exists.
    /// </summary>
    private const uint MB_TOPMOST = 0x000040000;

    private static readonly char[] WindowsShellSpecials =
        [' ', '\'', '"', '&', '(', ')', ';', ',', '`', '$', '@', '{', '}', '^', '%', '!', '=', '+', '#'];

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>
    /// Best-effort; on Linux nothing is shown.
    /// </summary>
    public static void TryShow(string title, string text)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Zero as the owner handle because no window may exist this early.
                MessageBoxW(IntPtr.Zero, text, title, MB_ICONERROR | MB_TOPMOST);
            }
            else if (OperatingSystem.IsMacOS())
            {
                // Arguments are passed as a list (never interpolated into a shell
                // string) and Quote guards the AppleScript string literal itself.
                var startInfo = new ProcessStartInfo("/usr/bin/osascript")
                {
                    UseShellExecute = false,
                };
                startInfo.ArgumentList.Add("-e");
                startInfo.ArgumentList.Add(
                    $"display alert {Quote(title)} message {Quote(text)} as critical");
                using var process = Process.Start(startInfo);
                // Bounded wait so a dialog left open cannot hold the failing process for more than
                // 30 seconds.
                process?.WaitForExit(TimeSpan.FromSeconds(30));
            }
        }
        catch
        {
            // Nothing safe to do once even the last-resort surface fails.
        }
    }

    /// <summary>
    /// Appends the command that sends a report through the bundled CLI.
    /// Resolution failures never throw: the result is then <paramref name="text"/> unchanged.
    /// </summary>
    public static string WithReportHint(string text, Func<string> bundledCliPath, bool isWindows)
    {
        // Any exception or empty result from the path delegate leaves the text unchanged.
        string? cli;
        try
        {
            cli = bundledCliPath();
        }
        catch
        {
            cli = null;
        }

        if (string.IsNullOrEmpty(cli))
        {
            return text;
        }

        string command;
        string shellName;
        if (!isWindows)
        {
            // Single-quote so parentheses and spaces in the path survive.
            command = "'" + cli.Replace("'", "'\\''") + "'";
            shellName = "Terminal";
        }
        else if (cli.IndexOfAny(WindowsShellSpecials) < 0)
        {
            command = cli;
            shellName = "Terminal";
        }
        else
        {
            // The call operator runs a quoted path in PowerShell; ' is doubled, so C:\a b\x.exe
            // becomes & 'C:\a b\x.exe'.
            command = "& '" + cli.Replace("'", "''") + "'";
            shellName = "PowerShell";
        }

        return $"{text}{Environment.NewLine}{Environment.NewLine}"
            + $"To send a report, run in {shellName}: {command} report --logs --send";
    }

    /// <summary>
    /// Escapes backslash before quote, so the backslashes added for quotes are not doubled again.
    /// </summary>
    private static string Quote(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
