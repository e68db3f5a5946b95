using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Zensavex.App.Services.Telemetry;

namespace Zensavex.App.Services;

/// <summary>
/// Pure planning for where an AI harness's first prompt goes: into its argv or into the terminal after
/// typing the working commands. Everything here is string transformation and decision, no OS calls.
/// </summary>
internal static class HarnessPromptArgument
{
    /// <summary>The raw prompt bytes.</summary>
    public const string RawVariant = "raw";

    /// <summary>The <see cref="RawVariant"/> bytes with Windows argv escaping applied, for PowerShell 7.</summary>
    public const string EscapedVariant = "bs";

    /// <summary>
    /// The largest prompt handed to a POSIX shell as an argument.
    /// </summary>
    public const int MaxPosixArgumentChars = 100_000;

    /// <summary>
    /// The largest Windows command line this module will emit.
    /// </summary>
    public const int MaxWindowsCommandLineChars = 32_000;

    internal const int WindowsCommandLineMargin = 8;

    /// <summary>
    /// The planner. The prompt goes on argv only for a supported preset kind, a non-empty prompt, and a
    /// shell whose quoting Zensavex owns; every other case types it.
    /// </summary>
    public static PromptArgumentPlan Plan(string command, string prompt, ShellFlavor shell, string targetExtension)
    {
        // A blank prompt has nothing to deliver, so the plan carries reason "none", no kind and no
        // files.
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return new PromptArgumentPlan(PromptDelivery.None, "none", null, NoFiles);
        }

        if (string.IsNullOrWhiteSpace(command))
        {
            return Typed("no-command", null);
        }

        // Only preset kinds have argv rules known here; a custom or unrecognised command is always
        // typed.
        string kind = AiHarness.InferKindFromCommandLine(command);
        if (!IsPresetKind(kind))
        {
            return Typed("custom", null);
        }

        // A composite line (more than one command) has no single argv to append to.
        if (ClaudeTelemetryPolicy.IsComposite(command))
        {
            return Typed("composite", kind);
        }

        IReadOnlyList<ClaudeTelemetryPolicy.Token> tokens = ClaudeTelemetryPolicy.Scan(command);
        if (ClaudeTelemetryPolicy.StartsWithSubcommand(tokens))
        {
            return Typed("subcommand", kind);
        }

        // A command that already has a prompt operand, a `--` or a prompt flag must not get a
        // second one.
        if (CarriesOperand(tokens, kind))
        {
            return Typed("has-prompt", kind);
        }

        string text = NormalizePrompt(prompt);
        // A prompt starting with `!` is typed without being submitted.
        bool submit = !text.StartsWith('!');

        // Typed fallbacks past this point carry the submit decision; the earlier ones keep the
        // record's default.
        PromptArgumentPlan TypedOrArgument(string argumentReason)
        {
            PromptArgumentPlan choice = Typed(argumentReason, kind);
            return choice with { SubmitTypedPrompt = submit };
        }

        // Codex's plan-mode switch must arrive typed, as a slash command.
        if (kind == "codex" && IsCodexPlanCommand(text))
        {
            // A bare "/plan" takes the plain typed plan; "/plan task" also carries the submit
            // flag.
            return text.Length == "/plan".Length
                ? Typed("plan-mode", kind)
                : TypedOrArgument("plan-mode");
        }

        // A whitespace-free prompt for Claude or a positional catalog harness is typed rather than
        // put on argv.
        if ((kind == "claude" || AiHarness.Find(kind)?.Catalog is { Prompt: CatalogPromptStyle.Positional })
            && !text.Any(char.IsWhiteSpace))
        {
            return TypedOrArgument("single-token");
        }

        // "--%" is PowerShell's stop-parsing token, so as an argument it would change how the rest
        // of the line is parsed.
        if (text == "--%")
        {
            return TypedOrArgument("single-token");
        }

        // A dash-leading prompt would be read as an option by a positional harness that does not take `--`.
        CatalogAgent? hazard = AiHarness.Find(kind)?.Catalog;
        if (hazard is { Prompt: CatalogPromptStyle.Positional }
            && !hazard.PromptAfterDashDash && text.StartsWith('-'))
        {
            return TypedOrArgument("leading-dash");
        }

        if (shell is ShellFlavor.BourneShell or ShellFlavor.VintageSh)
        {
            // POSIX prompts up to 100,000 characters go on argv; longer ones are typed.
            if (text.Length > MaxPosixArgumentChars)
            {
                return TypedOrArgument("too-long");
            }
            // POSIX shells read the raw variant only; the quoting is done by
            // ComposeArgumentCommand.
            return Argument(kind, new Dictionary<string, string>(StringComparer.Ordinal) { [RawVariant] = text });
        }

        if (shell is ShellFlavor.WindowsPowerShell or ShellFlavor.PowerShell)
        {
            // A null extension means the target command was not resolved.
            if (targetExtension is null)
            {
                return TypedOrArgument("not-found");
            }

            // Any other extension, such as a .cmd shim, is not run directly by PowerShell, so the
            // prompt is typed.
            if (!IsDirectPowerShellTarget(targetExtension))
            {
                return TypedOrArgument("cmd-shim");
            }

            string? promptFlag = PromptFlagOf(kind);
            string argumentText = promptFlag is null ? text : promptFlag + text;
            string escapedArgument = EscapeWindowsArgument(argumentText);
            // Worst case sums the command, the escaped argument and an 8-character margin; a
            // 31,000-character command plus a 1,000-character argument gives 32,008 and is typed.
            int worstCaseCharacters = command.Length + escapedArgument.Length + WindowsCommandLineMargin;
            if (worstCaseCharacters > MaxWindowsCommandLineChars)
            {
                return TypedOrArgument("too-long");
            }

            // Windows PowerShell 5.1 does not pass quotes or a trailing backslash through to a native
            // command reliably, so such a prompt stays typed.
            if (shell == ShellFlavor.WindowsPowerShell && (argumentText.Contains('"') || argumentText.EndsWith('\\')))
            {
                return TypedOrArgument("ps51-quote");
            }
            // The raw file holds the flag and prompt together, e.g. "--prompt=hello" for opencode.
            Dictionary<string, string> files = new(StringComparer.Ordinal) { [RawVariant] = argumentText };
            if (shell == ShellFlavor.PowerShell) // Bs: PowerShell 7 only.
            {
                // PowerShell 7 picks between the raw and escaped files when it runs, so both must
                // exist; ComposeArgumentCommand returns null without the escaped path.
                files[EscapedVariant] = escapedArgument;
            }

            return Argument(kind, files);
        }

        return TypedOrArgument("shell");
    }

    internal static bool IsCodexPlanCommand(string text) =>
        text.StartsWith("/plan", StringComparison.Ordinal)
        && (text.Length == "/plan".Length || char.IsWhiteSpace(text["/plan".Length]));

    private static bool CarriesOperand(IReadOnlyList<ClaudeTelemetryPolicy.Token> tokens, string kind)
    {
        IReadOnlySet<string> valueFlags = ValueFlagsOf(kind);
        // Index 0 is the harness itself, so the scan starts at 1.
        for (int index = 1; index < tokens.Count; index++)
        {
            string token = tokens[index].Text;
            if (token == "--")
            {
                return true;
            }
            if (kind == "opencode" && (token == "--prompt" || token.StartsWith("--prompt=", StringComparison.Ordinal)))
            {
                return true;
            }
            if (kind == "antigravity" && IsAntigravityPromptFlag(token))
            {
                return true;
            }
            if (AiHarness.Find(kind)?.Catalog is { } catalog && CarriesCatalogPrompt(catalog, token))
            {
                return true;
            }
            // A bare word counts as a prompt unless the previous token is a flag that takes a
            // value, e.g. "sonnet" after "--model".
            if (!token.StartsWith('-') && !valueFlags.Contains(tokens[index - 1].Text))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The flags of a kind that consume the following token as their value.</summary>
    private static IReadOnlySet<string> ValueFlagsOf(string kind) => kind switch
    {
        "claude" => ClaudeValueFlags,
        "codex" => CodexValueFlags,
        "opencode" => OpenCodeValueFlags,
        "antigravity" => AntigravityValueFlags,
        _ => AiHarness.Find(kind)?.Catalog is { } catalog
            ? new HashSet<string>(catalog.ValueFlags, StringComparer.Ordinal)
            : NoValueFlags,
    };

    private static bool CarriesCatalogPrompt(CatalogAgent catalog, string token)
    {
        foreach (string flag in catalog.PromptFlags)
        {
            if (token == flag || token.StartsWith(flag + "=", StringComparison.Ordinal))
            {
                return true;
            }
        }
        string? promptFlag = catalog.PromptFlag;
        if (promptFlag is null)
        {
            return false;
        }
        // A PromptFlag ends in "=", so both "--x=value" and a bare "--x" count.
        return token.StartsWith(promptFlag, StringComparison.Ordinal) || token == promptFlag.TrimEnd('=');
    }

    private static bool IsAntigravityPromptFlag(string text)
    {
        if (!text.StartsWith('-'))
        {
            return false;
        }
        // Both "-p" and "--print" forms are accepted; anything after "=" is ignored.
        string name = text.Substring(text.StartsWith("--", StringComparison.Ordinal) ? 2 : 1);
        int equals = name.IndexOf('=');
        return AntigravityPromptFlagNames.Contains(equals < 0 ? name : name.Substring(0, equals));
    }

    internal static bool IsPresetKind([NotNullWhen(true)] string? kind) =>
        kind is "claude" or "codex" or "opencode" or "antigravity"
        || AiHarness.Find(kind)?.Catalog is { Prompt: CatalogPromptStyle.Positional or CatalogPromptStyle.Flag };

    /// <summary>The inline flag a kind's prompt piggybacks on, or null when the prompt is its own argv token.</summary>
    internal static string? PromptFlagOf(string kind) => kind switch
    {
        "opencode" => "--prompt=",
        "antigravity" => "--prompt-interactive=",
        _ when AiHarness.Find(kind) is { Catalog: { Prompt: CatalogPromptStyle.Flag } catalog } => catalog.PromptFlag,
        _ => null,
    };

    /// <summary>
    /// Whether a bare prompt follows `--`: false only for a positional catalog harness that does not
    /// accept a prompt after `--`.
    /// </summary>
    private static bool TakesDashDash(string kind) =>
        AiHarness.Find(kind) is not { Catalog: { Prompt: CatalogPromptStyle.Positional } catalog } || catalog.PromptAfterDashDash;

    private static PromptArgumentPlan Typed(string reason, string? kind) =>
        new(PromptDelivery.Typed, reason, kind, NoFiles);

    private static PromptArgumentPlan Argument(string kind, IReadOnlyDictionary<string, string> files) =>
        new(PromptDelivery.Argument, "argument", kind, files);

    /// <summary>Targets PowerShell runs directly: an `.exe`/`.com` native command or a `.ps1` script.</summary>
    private static bool IsDirectPowerShellTarget(string extension) =>
        extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
        || extension.Equals(".com", StringComparison.OrdinalIgnoreCase)
        || extension.Equals(".ps1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Composes the final shell line from Zensavex's launch command, the harness kind, and the files the
    /// plan chose. Pure composition: no Process spawn, no file IO. Returns null when the kind is not a
    /// preset, a path cannot be quoted, or the shell has no carrier, so the caller falls back to its
    /// typed path.
    /// </summary>
    public static string? ComposeArgumentCommand(
        string command,
        string kind,
        ShellFlavor shell,
        IReadOnlyDictionary<string, string> pathsByVariant)
    {
        if (!IsPresetKind(kind))
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        string? promptFlag = PromptFlagOf(kind);
        if (!pathsByVariant.TryGetValue(RawVariant, out string? rawPath))
        {
            return null;
        }

        if (shell is ShellFlavor.BourneShell or ShellFlavor.VintageSh)
        {
            // A null quote (control character or `!`) makes the whole command null so the caller
            // types instead.
            string? quotedRaw = QuotePosixSingle(rawPath);
            if (quotedRaw is null)
            {
                return null;
            }
            // The file is read and removed inside one double-quoted substitution, so the prompt
            // stays one argument and the file is removed as it is read; rm errors are discarded.
            string expression = $"\"$(<{quotedRaw})$(command \\rm -f -- {quotedRaw} >/dev/null 2>&1)\"";
            // Without a prompt flag, `--` goes before the prompt only if the harness accepts it;
            // with a flag, the prompt is appended to the flag.
            return command + (promptFlag is null ? (TakesDashDash(kind) ? " -- " : " ") : " " + promptFlag) + expression;
        }

        if (shell == ShellFlavor.PowerShell)
        {
            // One snapshot read and one removal per file.
            string? quotedRaw = QuotePowerShellReadPath(rawPath);
            if (quotedRaw is null || !pathsByVariant.TryGetValue(EscapedVariant, out string? escapedPath)
                || QuotePowerShellReadPath(escapedPath) is not { } quotedEscaped)
            {
                return null;
            }
            // The native-argument convention is runtime state: under 'Standard' or 'Windows' argument
            // passing the raw variant is read, otherwise the escaped one.
            string remove = RemovePromptFiles(quotedRaw + "," + quotedEscaped);
            // Both files are removed after the read whichever one was chosen.
            string expression = $"Get-Content -LiteralPath $(if((Get-Variable PSNativeCommandArgumentPassing -ValueOnly -ErrorAction Ignore) -in 'Standard','Windows'){{{quotedRaw}}}else{{{quotedEscaped}}}) -Raw -Encoding UTF8; {remove}";
            // `--` is single-quoted so PowerShell passes it to the native command.
            string suffix = (promptFlag is null && TakesDashDash(kind) ? " '--' " : " ") + $"\"$({expression})\"";
            return WithResolvedPowerShellTarget(command, suffix, remove);
        }

        if (shell == ShellFlavor.WindowsPowerShell)
        {
            string? quotedRaw = QuotePowerShellReadPath(rawPath);
            if (quotedRaw is null)
            {
                return null;
            }
            string remove = RemovePromptFiles(quotedRaw);
            string expression = $"Get-Content -LiteralPath {quotedRaw} -Raw -Encoding UTF8; {remove}";
            return WithResolvedPowerShellTarget(command, (promptFlag is null && TakesDashDash(kind) ? " '--' " : " ") + $"\"$({expression})\"", remove);
        }

        return null;
    }

    private static string RemovePromptFiles(string quotedPaths) =>
        $"Remove-Item -LiteralPath {quotedPaths} -Force -Confirm:$false -WhatIf:$false -ErrorAction Ignore";

    /// <summary>
    /// Resolves the command's first word to an application or external script and invokes it with
    /// <c>&amp;</c> and the prompt argument; when nothing resolves, removes the prompt files and runs
    /// the command unchanged.
    /// </summary>
    private static string? WithResolvedPowerShellTarget(string command, string argument, string removeFiles)
    {
        int start = 0;
        while (start < command.Length && char.IsWhiteSpace(command[start]))
        {
            start++;
        }
        // The first word ends at a space or tab; leading whitespace is kept in front of the
        // generated script.
        int end = command.IndexOfAny([' ', '\t'], start);
        if (end < 0)
        {
            end = command.Length;
        }
        // A target that cannot be single-quoted makes the whole command null.
        if (QuotePowerShellSingle(command[start..end]) is not { } quotedTarget)
        {
            return null;
        }
        // If no .exe, .com or script resolves, the prompt files are still removed and the original
        // command runs without the prompt.
        string reference = command[..start]
            + "$__zensavexCli = Get-Command " + quotedTarget
            + " -CommandType Application,ExternalScript -ErrorAction Ignore"
            + " | Where-Object { $_.CommandType -eq 'ExternalScript' -or $_.Extension -in '.exe','.com' }"
            + " | Select-Object -First 1; if ($__zensavexCli) { & $__zensavexCli" + command[end..] + argument
            + " } else { " + removeFiles + "; " + command[start..] + " }";
        return reference;
    }

    /// <summary>
    /// Trims and normalizes line endings before the argv quoting step.
    /// </summary>
    public static string NormalizePrompt(string text) =>
        text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();

    /// <summary>
    /// Argv -> command-line encoding for anything handing argv to CommandLineToArgvW.
    /// </summary>
    internal static string EscapeWindowsArgument(string argument)
    {
        // An argument with no whitespace or quotes needs no quoting; an empty one still becomes
        // "".
        if (argument.Length != 0 && argument.All(c => !char.IsWhiteSpace(c) && c != '"'))
        {
            return argument;
        }

        StringBuilder escaped = new StringBuilder(argument.Length + 2).Append('"');
        int index = 0;
        while (index < argument.Length)
        {
            char c = argument[index++];
            if (c == '\\')
            {
                int backslashes = 1;
                while (index < argument.Length && argument[index] == '\\')
                {
                    index++;
                    backslashes++;
                }
                // Trailing backslashes are doubled so the closing quote is not escaped: a\\
                // becomes "a\\\\".
                if (index == argument.Length)
                {
                    escaped.Append('\\', backslashes * 2);
                }
                else if (argument[index] == '"')
                {
                    // Backslashes before a quote are doubled plus one to escape the quote: a\"
                    // becomes "a\\\"".
                    escaped.Append('\\', backslashes * 2 + 1).Append('"');
                    index++;
                }
                else
                {
                    // Backslashes not followed by a quote are literal and copied as they are.
                    escaped.Append('\\', backslashes);
                }
            }
            else if (c == '"')
            {
                escaped.Append('\\').Append('"');
            }
            else
            {
                escaped.Append(c);
            }
        }
        escaped.Append('"');
        return escaped.ToString();
    }

    /// <summary>Single-quoted POSIX literal, or null for a control character or `!`.</summary>
    internal static string? QuotePosixSingle(string path)
    {
        // `!` is rejected as well as control characters, since interactive shells may expand it as
        // history even inside single quotes.
        if (path.Any(char.IsControl) || path.Contains('!'))
        {
            return null;
        }
        // Each ' becomes '\'' : close the quote, an escaped quote, reopen.
        return "'" + path.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
    }

    /// <summary>
    /// Single-quoted PowerShell literal; the only accepted character escape is doubling `'` and its
    /// typographic siblings. Returns null for any control character (newline, NUL, tab): those are not
    /// expressible inside one single-line quoted literal.
    /// </summary>
    internal static string? QuotePowerShellSingle(string path)
    {
        if (path.Any(char.IsControl))
        {
            return null;
        }
        StringBuilder quoted = new(path.Length + 2);
        quoted.Append('\'');
        foreach (char c in path)
        {
            // PowerShell treats typographic single quotes as quote characters too, so each is
            // doubled like '.
            if (c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B')
            {
                quoted.Append(c);
            }
            quoted.Append(c);
        }
        return quoted.Append('\'').ToString();
    }

    /// <summary>Path quote for a read inside a double-quoted PowerShell subexpression: the single-quoted
    /// literal, or null when the path carries a double quote (ASCII or typographic), a parenthesis or a
    /// backtick.</summary>
    internal static string? QuotePowerShellReadPath(string path)
    {
        // These characters would end or alter the double-quoted "$(...)" around the read, so such
        // paths are rejected.
        if (!path.Any(c => c is '"' or '(' or ')' or '`' or '“' or '”' or '„'))
        {
            return QuotePowerShellSingle(path);
        }

        return null;
    }

    /// <summary>
    /// Flags whose next token is a value, used by CarriesOperand so a value is not mistaken for a
    /// prompt.
    /// </summary>
    private static readonly HashSet<string> ClaudeValueFlags = new(StringComparer.Ordinal)
    {
        "--model", "--effort", "--permission-mode", "--settings", "--resume", "-r", "--teleport", "--session-id",
        "--add-dir", "--append-system-prompt", "--system-prompt", "--mcp-config", "--allowedTools", "--allowed-tools",
        "--disallowedTools", "--disallowed-tools", "--agent", "--agents", "--fallback-model", "--debug-file",
        "--output-format", "--input-format", "--permission-prompt-tool", "--setting-sources", "--plugin-dir",
        "--betas", "--max-turns",
    };

    private static readonly HashSet<string> CodexValueFlags = new(StringComparer.Ordinal)
    {
        "--model", "-m", "-c", "--config", "--sandbox", "-s", "--ask-for-approval", "-a", "--profile", "-p",
        "--image", "-i", "--cd", "-C", "--enable", "--disable", "--local-provider", "--remote",
        "--remote-auth-token-env",
    };

    private static readonly HashSet<string> OpenCodeValueFlags = new(StringComparer.Ordinal)
    {
        "--model", "-m", "--agent", "--session", "-s", "--port", "--hostname", "--log-level", "--prompt",
    };

    private static readonly HashSet<string> AntigravityValueFlags = new(StringComparer.Ordinal)
    {
        "--model", "--effort", "--mode", "--conversation", "-r", "--resume", "--print-timeout", "--output-format",
        "--input-format", "--add-dir", "--log-file", "--settings", "--agent", "--project", "--json-schema",
    };

    /// <summary>
    /// Names without leading dashes; IsAntigravityPromptFlag strips the dashes and any "=value"
    /// before looking them up.
    /// </summary>
    private static readonly HashSet<string> AntigravityPromptFlagNames = new(StringComparer.Ordinal)
    {
        "i", "prompt-interactive", "p", "print", "prompt",
    };

    private static readonly HashSet<string> NoValueFlags = new(StringComparer.Ordinal);

    private static readonly IReadOnlyDictionary<string, string> NoFiles = ReadOnlyDictionary<string, string>.Empty;
}
