using System.Globalization;
using Zensavex.App.Views;

namespace Zensavex.App.Services;

// Written from its callers (WebTerminalSession, LoginShellEnvironment, LaunchPromptComposer,
// HarnessPromptArgument): which shell a terminal runs, what family a shell or command belongs to,
// and which job a shell has in the foreground.
internal static class TerminalShell
{
    /// <summary>
    /// The shell a terminal tab starts: on Windows the preferred one (pwsh, Windows PowerShell or
    /// cmd); elsewhere the user's login shell ($SHELL), else /bin/bash, else /bin/sh.
    /// </summary>
    public static string ResolveShellApp(string? windowsShell)
    {
        if (OperatingSystem.IsWindows())
        {
            return WebTerminalSession.ResolveWindowsShellApp(windowsShell, FindOnPath, Environment.GetEnvironmentVariable("ComSpec"));
        }
        var shell = Environment.GetEnvironmentVariable("SHELL");
        if (!string.IsNullOrWhiteSpace(shell) && File.Exists(shell))
        {
            return shell;
        }
        return File.Exists("/bin/bash") ? "/bin/bash" : "/bin/sh";
    }

    /// <summary>
    /// The shell family of a shell path or a command line (its first word); Other for anything
    /// that is not a known shell.
    /// </summary>
    public static ShellFlavor FlavorOf(string? commandOrPath)
    {
        var text = commandOrPath?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return ShellFlavor.Other;
        }
        // A login shell shows as "-zsh"; a path with spaces is taken whole when it exists.
        var first = File.Exists(text) ? text : text.Split(' ', 2)[0];
        var name = Path.GetFileName(first.Trim('"')).TrimStart('-').ToLowerInvariant();
        if (name.EndsWith(".exe", StringComparison.Ordinal))
        {
            name = name[..^4];
        }
        return name switch
        {
            "zsh" => ShellFlavor.Zsh,
            "bash" when OperatingSystem.IsWindows() && first.Contains("Git", StringComparison.OrdinalIgnoreCase) => ShellFlavor.GitBash,
            "bash" => ShellFlavor.Bash,
            "ksh" or "mksh" or "ksh93" => ShellFlavor.Ksh,
            "fish" => ShellFlavor.Fish,
            "sh" or "dash" or "ash" => ShellFlavor.BourneShell,
            "bsh" => ShellFlavor.VintageSh,
            "pwsh" => ShellFlavor.PowerShell,
            "powershell" => ShellFlavor.WindowsPowerShell,
            "cmd" => ShellFlavor.Cmd,
            "wsl" => ShellFlavor.Wsl,
            _ => ShellFlavor.Other,
        };
    }

    /// <summary>
    /// The job in the foreground of the shell's terminal (its process group and command line), read
    /// from /proc on Linux and from ps elsewhere; null when it can't be read.
    /// </summary>
    public static ForegroundProcess? ProbeForeground(int shellPid)
    {
        if (shellPid <= 0 || OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            if (OperatingSystem.IsLinux())
            {
                var stat = File.ReadAllText($"/proc/{shellPid}/stat");
                // Fields after the parenthesised name: state ppid pgrp session tty_nr tpgid ...
                var rest = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
                var tpgid = int.Parse(rest[5], CultureInfo.InvariantCulture);
                if (tpgid <= 0)
                {
                    return null;
                }
                var cmdline = File.ReadAllText($"/proc/{tpgid}/cmdline").Replace('\0', ' ').Trim();
                if (cmdline.Length == 0)
                {
                    cmdline = File.ReadAllText($"/proc/{tpgid}/comm").Trim();
                }
                return new ForegroundProcess(tpgid, cmdline);
            }
            // macOS: the shell's terminal's foreground group (tpgid) and that group leader's command.
            var psi = new System.Diagnostics.ProcessStartInfo("ps", ["-o", "tpgid=", "-p", shellPid.ToString(CultureInfo.InvariantCulture)])
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using var ps = System.Diagnostics.Process.Start(psi)!;
            var group = int.Parse(ps.StandardOutput.ReadToEnd().Trim(), CultureInfo.InvariantCulture);
            ps.WaitForExit();
            var cmd = new System.Diagnostics.ProcessStartInfo("ps", ["-o", "command=", "-p", group.ToString(CultureInfo.InvariantCulture)])
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using var ps2 = System.Diagnostics.Process.Start(cmd)!;
            var command = ps2.StandardOutput.ReadToEnd().Trim();
            ps2.WaitForExit();
            return new ForegroundProcess(group, command);
        }
        catch (Exception)
        {
            return null;
        }
    }

    static string? FindOnPath(string name)
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
        {
            if (dir.Length == 0) continue;
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
