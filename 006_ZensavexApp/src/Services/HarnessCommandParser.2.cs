using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zensavex.App.Services;

/// <summary>A harness command line decomposed back into its structured fields — the reverse of
/// <see cref="AiHarness.BuildCommandLine"/>. <paramref name="Kind"/> is one of the known harness
/// kinds (never custom — custom commands are opaque, so parsing them is rejected outright).
/// The three typed harnesses are mapped: claude (model/effort/ultracode/permission mode/
/// settings file), codex (model/effort/sandbox/approval), opencode (model/agent). Harness fields
/// the command doesn't set come back as empty strings — the "provider default".</summary>
/// <param name="ResumeSessionId">The id after a resume flag (claude <c>--resume &lt;id&gt;</c>,
/// codex <c>resume &lt;id&gt;</c>, opencode <c>--session &lt;id&gt;</c>), or <c>null</c> for a
/// fresh session.</param>
public sealed record ParsedHarnessCommand(
    string Kind,
    HarnessLaunchOptions Options,
    string? ResumeSessionId);

/// <summary>Builds a structured <see cref="HarnessLaunchOptions"/> from a live harness command line.
///
/// The shell tokenization is a contract with <see cref="AiHarness.BuildClaudeCommand"/>,
/// <see cref="AiHarness.BuildCodexCommand"/>, and <see cref="AiHarness.BuildOpenCodeCommand"/>:
/// any drift there breaks this parsing.</summary>
public static class HarnessCommandParser
{
    // Set-once memo of the last (command → parsed) pair: the same command string parsed again
    // returns the cached result. Readers are lock-free (a racing re-parse computes the identical
    // result).
    private static volatile CacheEntry? _last;

    /// <param name="command">The full harness command line, as stored in a pane's launch
    /// command / a pin's <c>ProfileCommand</c>.</param>
    /// <returns>The parsed command, or <c>null</c> when the command isn't a recognized typed
    /// harness line (custom commands, plain shells, junk, empty/whitespace).</returns>
    public static ParsedHarnessCommand? Parse(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        // Ordinal match against the single cached entry: alternating between two commands
        // re-parses each time, and a cached null result is returned too.
        if (_last is { } entry && string.Equals(entry.Command, command, StringComparison.Ordinal))
        {
            return entry.Result;
        }

        ParsedHarnessCommand? parsed;
        try
        {
            // Exceptions from tokenization or the validators end up here, so callers only ever see
            // null for bad input.
            parsed = ParseCore(command);
        }
        catch
        {
            // Fail closed: a malformed command line degrades to no parse rather than throwing.
            parsed = null;
        }

        // Published after the parse; a concurrent caller may overwrite it, which only costs a
        // re-parse because results depend solely on the command.
        _last = new CacheEntry(command, parsed);
        return parsed;
    }

    private static ParsedHarnessCommand? ParseCore(string command)
    {
        string? kind = AiHarness.InferKindFromCommandLine(command);
        // Custom commands are opaque, so they are rejected before tokenization.
        if (kind is null || kind == "custom")
        {
            return null;
        }

        IReadOnlyList<string> tokens = ShellCommandLine.Tokenize(command);
        if (tokens.Count == 0)
        {
            return null;
        }

        // Each grammar normalises its parsed fields through the shared AiHarness validators.
        return kind switch
        {
            "claude" => ParseClaude(tokens),
            "codex" => ParseCodex(tokens),
            "opencode" => ParseOpenCode(tokens),
            _ => null,
        };
    }

    // The loop tolerates arbitrary flag ordering; unrecognized tokens are skipped.
    private static ParsedHarnessCommand ParseClaude(IReadOnlyList<string> tokens)
    {
        string model = string.Empty;
        string effort = string.Empty;
        string permissionMode = string.Empty;
        bool allowBypass = false;
        bool settingsFileEnabled = false;
        string? settingsPath = null;
        string? resumeSessionId = null;

        // Duplicate flags are not errors: a later occurrence overwrites the earlier value.
        for (int i = 1; i < tokens.Count; i++) // token 0 is the executable
        {
            switch (tokens[i])
            {
                case "--model":
                    // A missing or flag-looking value reaches the normalizer as null.
                    model = AiHarness.NormalizeModelId(TakeValue(tokens, ref i));
                    break;

                case "--effort":
                    effort = AiHarness.NormalizeEnumToken(TakeValue(tokens, ref i));
                    break;

                case "--settings":
                    // Only our own settings file counts; an anonymous --settings from a foreign
                    // command line is not ours to attribute.
                    string? settingsValue = TakeValue(tokens, ref i);
                    if (settingsValue is not null
                        && string.Equals(FileNameOf(settingsValue), "ultracode-settings.json", StringComparison.Ordinal))
                    {
                        settingsFileEnabled = true;
                        settingsPath = settingsValue;
                    }
                    break;

                case "--permission-mode":
                    // Keep only well-formed mode names — no empty strings, no leading dash, no
                    // shell-ish characters.
                    string? rawMode = TakeValue(tokens, ref i);
                    // The pattern allows 1 to 32 characters starting with a letter, e.g.
                    // "acceptEdits"; anything else clears a mode set by an earlier flag.
                    permissionMode = rawMode is not null && PermissionModePattern.IsMatch(rawMode)
                        ? rawMode
                        : string.Empty;
                    break;

                case "--allow-dangerously-skip-permissions":
                    allowBypass = true;
                    break;

                case "--resume":
                    resumeSessionId = TakeValue(tokens, ref i);
                    break;

                // The value of --teleport is consumed but not recorded.
                case "--teleport":
                    // Consuming the value stops a teleport argument from being read as the next
                    // flag.
                    TakeValue(tokens, ref i);
                    break;
            }
        }

        // "plan --allow-dangerously-skip-permissions" is the launcher's plan-bypass mode.
        if (allowBypass && permissionMode == "plan")
        {
            permissionMode = "planBypass";
        }

        (effort, settingsFileEnabled) = AiHarness.NormalizeClaudeUltracode(effort, settingsFileEnabled);

        HarnessLaunchOptions options = new()
        {
            Model = model,
            Effort = effort,
            Ultracode = settingsFileEnabled,
            PermissionMode = permissionMode,
            UltracodeSettingsPath = settingsPath,
        };
        return new ParsedHarnessCommand("claude", options, resumeSessionId);
    }

    // Accepted Claude permission modes.
    private static readonly Regex PermissionModePattern = new(
        "^[A-Za-z][A-Za-z0-9_-]{0,31}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly char[] PathSeparators = ['/', '\\'];

    // BuildCodexCommand emits base [resume <id>] [--model X] [-c effort=V] [--sandbox S]
    // [--ask-for-approval A | --approve-for-me | --dangerously-bypass-approvals-and-sandbox].
    private static ParsedHarnessCommand ParseCodex(IReadOnlyList<string> tokens)
    {
        string model = string.Empty;
        string effort = string.Empty;
        string sandbox = string.Empty;
        string approval = string.Empty;
        string? sessionId = null;

        int i = 1;
        // The resume subcommand is only recognized directly after the executable, matching the
        // order BuildCodexCommand emits.
        if (i < tokens.Count && string.Equals(tokens[i], "resume", StringComparison.Ordinal))
        {
            i++;
            // "resume" directly before an option flag is not an id.
            if (i < tokens.Count && string.Equals(tokens[i], "--last", StringComparison.Ordinal))
            {
                i++; // "resume --last": codex resumes the most recent session — sessionId stays null
            }
            else if (i < tokens.Count && !tokens[i].StartsWith('-'))
            {
                // The id is consumed here, so the flag loop below starts after it.
                sessionId = tokens[i++];
            }
        }

        for (; i < tokens.Count; i++)
        {
            switch (tokens[i])
            {
                case "--model":
                    model = AiHarness.NormalizeModelId(TakeValue(tokens, ref i));
                    break;

                case "-c":
                    string? configValue = TakeValue(tokens, ref i);
                    // Only the reasoning-effort override is read; other -c overrides are consumed
                    // and ignored. For "model_reasoning_effort=high" the effort passed on is
                    // "high".
                    if (configValue is not null && configValue.StartsWith(CodexEffortConfigKey, StringComparison.Ordinal))
                    {
                        effort = AiHarness.NormalizeEnumToken(configValue[CodexEffortConfigKey.Length..]);
                    }

                    break;

                case "--sandbox":
                    sandbox = AiHarness.NormalizeEnumToken(TakeValue(tokens, ref i));
                    break;

                case "--ask-for-approval":
                    approval = AiHarness.NormalizeEnumToken(TakeValue(tokens, ref i));
                    break;

                case "--approve-for-me":
                    // A later --ask-for-approval or bypass flag overwrites this; the last approval
                    // flag wins.
                    approval = "approve-for-me";
                    break;

                case "--dangerously-bypass-approvals-and-sandbox":
                    approval = "bypass-all";
                    break;
            }
        }

        HarnessLaunchOptions options = new()
        {
            CodexModel = model,
            CodexEffort = effort,
            CodexSandbox = sandbox,
            CodexApproval = approval,
        };
        return new ParsedHarnessCommand("codex", options, sessionId);
    }

    // BuildOpenCodeCommand emits base [--continue] [--model X] [--agent A] [--session <id>].
    private static ParsedHarnessCommand ParseOpenCode(IReadOnlyList<string> tokens)
    {
        string model = string.Empty;
        string agent = string.Empty;
        string? sessionId = null;

        for (int i = 1; i < tokens.Count; i++)
        {
            switch (tokens[i])
            {
                case "--continue":
                    break; // no value; no structured field to set

                case "--model":
                    model = AiHarness.NormalizeModelId(TakeValue(tokens, ref i));
                    break;

                case "--agent":
                    agent = AiHarness.NormalizeEnumToken(TakeValue(tokens, ref i));
                    break;

                case "--session":
                    sessionId = TakeValue(tokens, ref i);
                    break;
            }
        }

        HarnessLaunchOptions options = new()
        {
            OpenCodeModel = model,
            OpenCodeAgent = agent,
        };
        return new ParsedHarnessCommand("opencode", options, sessionId);
    }

    /// <summary>Matches the <c>-c effort=…</c> config override Build emits.</summary>
    private const string CodexEffortConfigKey = "model_reasoning_effort=";

    /// <summary>The token after flag <c>tokens[i]</c>, for space-separated <c>--flag value</c>
    /// launch options. Advances <paramref name="i"/> past the value; returns <c>null</c> at end of
    /// line or when the next token looks like another flag (a truncated value).</summary>
    private static string? TakeValue(IReadOnlyList<string> tokens, ref int i)
    {
        // A value that really begins with a dash is treated as missing; the flag is then consumed
        // alone and the dash token is handled as the next flag.
        if (i + 1 >= tokens.Count || tokens[i + 1].StartsWith('-'))
        {
            return null;
        }

        i++;
        return tokens[i];
    }

    private static string FileNameOf(string path)
    {
        int separator = path.LastIndexOfAny(PathSeparators);
        return separator < 0 ? path : path[(separator + 1)..];
    }

    // Single-entry memo of the last parsed command.
    private sealed record CacheEntry(string Command, ParsedHarnessCommand? Result);
}
