using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Zensavex.App.Services;

// Reports a failure without going through Avalonia: a Win32 message box on Windows, an
// osascript alert on macOS, nothing elsewhere. Any failure to show it is swallowed.
internal static class NativeErrorDialog
{
    private const uint MB_ICONERROR = 0x00000010;
    private const uint MB_TOPMOST = 0x00040000;

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    public static void TryShow(string title, string text)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // A null owner window plus topmost keeps the box visible when no Avalonia window
                // exists.
                _ = MessageBoxW(nint.Zero, text, title, MB_ICONERROR | MB_TOPMOST);
            }
            else if (OperatingSystem.IsMacOS())
            {
                // MB_ICONERROR/MB_TOPMOST are Win32 bit values with no osascript meaning.
                var psi = new ProcessStartInfo
                {
                    FileName = "/usr/bin/osascript",
                    UseShellExecute = false,
                };
                psi.ArgumentList.Add("-e");
                // ArgumentList passes the script as one argument with no shell in between, so only
                // AppleScript string quoting is needed.
                psi.ArgumentList.Add($"display alert {Quote(title)} message {Quote(text)} as critical");
                using var p = Process.Start(psi);
                // Bounded wait so a stuck alert blocks the caller at most 30 seconds.
                p?.WaitForExit(30_000);
            }
        }
        catch
        {
        }
    }

    public static string WithReportHint(string text, Func<string> bundledCliPath, bool isWindows)
    {
        string? cli;
        try
        {
            // Resolving the path may throw; the hint is then dropped and the plain text returned.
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

        // A plain Windows path runs as is; one with shell specials goes through PowerShell's call
        // operator. Under sh the path is single-quoted.
        string pattern;
        string shell;
        if (isWindows)
        {
            if (cli.IndexOfAny(WindowsShellSpecials) < 0)
            {
                pattern = cli;
                shell = "Terminal";
            }
            else
            {
                // Inside PowerShell single quotes a quote is doubled, e.g. O'Neil becomes
                // 'O''Neil'.
                pattern = $"& '{cli.Replace("'", "''", StringComparison.Ordinal)}'";
                shell = "PowerShell";
            }
        }
        else
        {
            // Under sh a quote closes the string, adds an escaped quote and reopens, e.g. a'b
            // becomes 'a'\''b'.
            pattern = $"'{cli.Replace("'", @"'\''", StringComparison.Ordinal)}'";
            shell = "Terminal";
        }

        return $"{text}{Environment.NewLine}{Environment.NewLine}To send a report, run in {shell}: {pattern} report --logs --send";
    }

    // Characters that make a bare Windows path unsafe to paste into a shell.
    // `\` `/` `:` `.` occur in every resolved path and are left alone.
    private static readonly char[] WindowsShellSpecials =
        [' ', '\'', '"', '&', '(', ')', ';', ',', '`', '$', '@', '{', '}', '^', '%', '!', '=', '+', '#'];

    private static string Quote(string value)
    {
        // Backslashes are escaped before quotes, otherwise the backslash added for a quote would
        // be doubled again.
        return "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }
}
