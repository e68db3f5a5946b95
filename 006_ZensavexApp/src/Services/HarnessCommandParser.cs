using System.Text.RegularExpressions;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// One-way adoption source (PRD §6.9.4): derives each harness's picker values
/// from a configured launch command line so an existing profile shows its
/// current values without rewriting it. Mirrors the transcript readers'
/// lenient posture (§5.7): a command we cannot parse yields <c>null</c> and
/// the caller falls back to its defaults — never a throw, never a rewrite.
/// </summary>
/// <remarks>
/// An unrecognised flag token is skipped on its own. A flag known to consume a
/// value takes the next token only when one follows and that token is not
/// itself a flag.
/// </remarks>
public sealed record ParsedHarnessCommand(string Kind, HarnessLaunchOptions Options, string? ResumeSessionId);

public static class HarnessCommandParser
{
    // A --permission-mode value must look like a plain mode token (a letter,
    // then up to 31 letters, digits, '_' or '-'); anything else leaves the
    // mode unset.
    private static readonly Regex PermissionModePattern = new(
        @"^[A-Za-z][A-Za-z0-9_-]{0,31}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly char[] PathSeparators = ['/', '\\'];

    private const string CodexEffortConfigKey = "model_reasoning_effort=";

    // One-entry cache: the same command is parsed over and over, and a
    // reference to an immutable record is atomically swappable without a lock.
    private static volatile CacheEntry? _last;

    /// <summary>
    /// Parses a configured launch command into the harness's kind, launch
    /// options, and resumed-session id. <c>null</c> when the command is a
    /// shell profile, matches no known harness, the binary's name is not the
    /// harness's executable, or the command line cannot be tokenised.
    /// </summary>
    public static ParsedHarnessCommand? Parse(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return null;
        // The cache holds failures too, so a command that throws while parsing is retried only
        // after a different command has been parsed.
        if (_last is { } cached && string.Equals(cached.Command, command, StringComparison.Ordinal))
            return cached.Result;
        ParsedHarnessCommand? result;
        // Any exception from inference, tokenising or a branch becomes a null result, so callers
        // never see a throw.
        try { result = ParseCore(command); }
        catch { result = null; } // most-recently failing input stays cached
        // Reading and replacing the entry is not atomic; two threads can both parse and the later
        // write wins, which is harmless because equal input gives an equal result.
        _last = new CacheEntry(command, result);
        return result;
    }

    private sealed record CacheEntry(string Command, ParsedHarnessCommand? Result);

    private static ParsedHarnessCommand? ParseCore(string command)
    {
        // The binary's name gates the kind, not a substring anywhere in the line.
        string? kind = AiHarness.InferKindFromCommandLine(command);
        // A custom kind has no flag grammar to read, so it is treated the same as an unknown
        // binary.
        if (kind is null || string.Equals(kind, "custom", StringComparison.Ordinal))
            return null;
        IReadOnlyList<string> tokens = ShellCommandLine.Tokenize(command);
        if (tokens.Count == 0)
            return null;

        return kind switch
        {
            "claude" => ParseClaude(tokens),
            "codex" => ParseCodex(tokens),
            "opencode" => ParseOpenCode(tokens),
            "antigravity" => ParseAntigravity(tokens),
            _ => null,
        };
    }

    /// <summary>
    /// <c>claude</c> flags this codebase emits and round-trips (CommandBuilder
    /// .BuildClaudeCommand).
    /// </summary>
    private static ParsedHarnessCommand ParseClaude(IReadOnlyList<string> tokens)
    {
        string model = "";
        string effort = "";
        string permissionMode = "";
        bool hasDangerouslySkip = false;
        bool ultracode = false;
        string? ultracodeSettings = null;
        string? resume = null;

        // Token 0 is the binary itself; flag scanning always starts at index 1.
        for (int i = 1; i < tokens.Count; i++)
        {
            switch (tokens[i])
            {
                case "--model":
                    model = AiHarness.NormalizeModelId(TakeValue(tokens, ref i));
                    break;
                case "--effort":
                    effort = AiHarness.NormalizeEnumToken(TakeValue(tokens, ref i));
                    break;
                case "--settings":
                    string? settingsPath = TakeValue(tokens, ref i);
                    if (settingsPath != null && string.Equals(
                            FileNameOf(settingsPath), "ultracode-settings.json", StringComparison.Ordinal))
                    {
                        ultracode = true;
                        ultracodeSettings = settingsPath;
                    }
                    break;
                case "--permission-mode":
                    string? mode = TakeValue(tokens, ref i);
                    // A mode that fails the pattern clears any earlier mode rather than keeping
                    // it, so the last --permission-mode always decides.
                    permissionMode = mode != null && PermissionModePattern.IsMatch(mode) ? mode : "";
                    break;
                case "--allow-dangerously-skip-permissions":
                    hasDangerouslySkip = true;
                    break;
                case "--resume":
                    resume = TakeValue(tokens, ref i);
                    break;
                case "--teleport":
                    // The id is consumed so it is not scanned as a flag, but teleport is not
                    // recorded as a resume.
                    TakeValue(tokens, ref i); // consume the session-id token
                    break;
            }
        }

        // Mode granted for a single implementation pass (bypass) while the
        // picked mode is Plan reserves the separate Plan-bypass mode.
        if (hasDangerouslySkip && string.Equals(permissionMode, "plan", StringComparison.Ordinal))
            permissionMode = "planBypass";

        // The alias resolves the marker's level; a stale natural value is
        // stripped. An alias-resolved marker carries no UltracodeSettingsPath,
        // so its Deep command line re-renders canonically on relaunch.
        var (normalizedEffort, normalizedUltracode) = AiHarness.NormalizeClaudeUltracode(effort, ultracode);
        // Normalisation may change both values together, so both are overwritten from the pair.
        effort = normalizedEffort;
        ultracode = normalizedUltracode;

        var options = new HarnessLaunchOptions
        {
            Model = model,
            Effort = effort,
            Ultracode = ultracode,
            PermissionMode = permissionMode,
            UltracodeSettingsPath = ultracodeSettings,
        };
        return new ParsedHarnessCommand("claude", options, resume);
    }

    /// <summary>
    /// <c>codex</c> global flags this codebase emits (CommandBuilder
    /// .BuildCodexFlags). Every value we do not recognise lands on the
    /// defaults (§6.9.4).
    /// </summary>
    private static ParsedHarnessCommand ParseCodex(IReadOnlyList<string> tokens)
    {
        string model = "";
        string effort = "";
        string sandbox = "";
        string approval = "";
        string? resume = null;

        int i = 1;
        // Only a resume subcommand placed directly after the binary is recognised; a later resume
        // token is not read as one.
        if (i < tokens.Count && string.Equals(tokens[i], "resume", StringComparison.Ordinal))
        {
            i++;
            // A foreign configured command line may resume with no id
            // (--last) or a pre--- token as the id; --last and flag-shaped
            // tokens leave the id unknown.
            if (i < tokens.Count && string.Equals(tokens[i], "--last", StringComparison.Ordinal))
                i++;
            else if (i < tokens.Count && !tokens[i].StartsWith('-'))
                resume = tokens[i++];
        }

        for (; i < tokens.Count; i++)
        {
            switch (tokens[i])
            {
                case "--model":
                    model = AiHarness.NormalizeModelId(TakeValue(tokens, ref i));
                    break;
                case "-c":
                    string? configOverride = TakeValue(tokens, ref i);
                    // Only the effort key of a -c override is read; for example "-c
                    // model_reasoning_effort=low" gives "low", and any other key is ignored.
                    if (configOverride != null && configOverride.StartsWith(CodexEffortConfigKey, StringComparison.Ordinal))
                        effort = AiHarness.NormalizeEnumToken(configOverride[CodexEffortConfigKey.Length..]);
                    break;
                case "--sandbox":
                    sandbox = AiHarness.NormalizeEnumToken(TakeValue(tokens, ref i));
                    break;
                case "--ask-for-approval":
                    approval = AiHarness.NormalizeEnumToken(TakeValue(tokens, ref i));
                    break;
                case "--approve-for-me":
                    // Approval flags overwrite one another in order, so the last of them decides.
                    approval = "approve-for-me";
                    break;
                case "--dangerously-bypass-approvals-and-sandbox":
                    approval = "bypass-all";
                    break;
            }
        }

        var options = new HarnessLaunchOptions
        {
            CodexModel = model,
            CodexEffort = effort,
            CodexSandbox = sandbox,
            CodexApproval = approval,
        };
        return new ParsedHarnessCommand("codex", options, resume);
    }

    /// <summary>
    /// <c>opencode</c> flags this codebase emits (CommandBuilder
    /// .BuildOpenCodeCommand). The trailing pass-through argument is a
    /// positional prompt, matching no branch and staying harmless.
    /// </summary>
    private static ParsedHarnessCommand ParseOpenCode(IReadOnlyList<string> tokens)
    {
        string model = "";
        string agent = "";
        string? resume = null;

        // A --session that appears twice keeps the later id, and one with no following value sets
        // the id back to null.
        for (int i = 1; i < tokens.Count; i++)
        {
            switch (tokens[i])
            {
                case "--continue":
                    // Continues the project's latest session; the id, if any,
                    // remains unknown and is never captured.
                    break;
                case "--model":
                    model = AiHarness.NormalizeModelId(TakeValue(tokens, ref i));
                    break;
                case "--agent":
                    agent = AiHarness.NormalizeEnumToken(TakeValue(tokens, ref i));
                    break;
                case "--session":
                    resume = TakeValue(tokens, ref i);
                    break;
            }
        }

        var options = new HarnessLaunchOptions
        {
            OpenCodeModel = model,
            OpenCodeAgent = agent,
        };
        return new ParsedHarnessCommand("opencode", options, resume);
    }

    /// <summary>
    /// <c>agy</c> flags this codebase emits (CommandBuilder
    /// .BuildAntigravityCommand). The last-occurring mode wins — except that
    /// skip-permissions is never downgraded. Flags accept both the
    /// <c>--flag value</c> and <c>--flag=value</c> spellings; unknown flags
    /// do not fabricate a selection.
    /// </summary>
    private static ParsedHarnessCommand ParseAntigravity(IReadOnlyList<string> tokens)
    {
        string model = "", effort = "", mode = "";
        string? resume = null;

        for (int i = 1; i < tokens.Count; i++)
        {
            string token = tokens[i];
            string? inline = null;
            // Only flag-shaped tokens are split; eq > 0 also stops a value that begins with '='
            // from being split. For example "--model=x" gives token "--model" and inline "x".
            int eq = token.StartsWith('-') ? token.IndexOf('=') : -1;
            if (eq > 0)
            {
                inline = token[(eq + 1)..];
                token = token[..eq];
            }
            switch (token)
            {
                case "--model":
                    model = AiHarness.NormalizeModelId(inline ?? TakeValue(tokens, ref i));
                    break;
                case "--effort":
                    effort = AiHarness.NormalizeEnumToken(inline ?? TakeValue(tokens, ref i));
                    break;
                case "--mode":
                    // Once skip-permissions is set, a later --mode cannot replace it, but its
                    // value is still consumed so it is not read as a flag.
                    if (!string.Equals(mode, "skip-permissions", StringComparison.Ordinal))
                        mode = AiHarness.NormalizeEnumToken(inline ?? TakeValue(tokens, ref i));
                    else if (inline == null)
                        TakeValue(tokens, ref i); // consume the ignored value
                    break;
                case "--dangerously-skip-permissions":
                    mode = "skip-permissions";
                    break;
                case "--resume":
                case "--conversation":
                case "-r":
                    resume = inline ?? TakeValue(tokens, ref i);
                    break;
                case "--print":
                case "--prompt":
                case "-i":
                case "-p":
                case "--prompt-interactive":
                    // These flags' values are skipped so prompt text matching a flag name is not
                    // scanned as one.
                    if (inline == null)
                        TakeValue(tokens, ref i); // consume the ignored value
                    break;
            }
        }

        // The model, not raw effort text, gates effort in agy (§6.10.1):
        // an effort token with no model alongside stays unset.
        if (model.Length == 0)
            effort = "";

        var options = new HarnessLaunchOptions
        {
            AntigravityModel = model,
            AntigravityEffort = effort,
            AntigravityMode = mode,
        };
        return new ParsedHarnessCommand("antigravity", options, resume);
    }

    /// <summary>
    /// The flag's value: the next token, provided one follows and it is not
    /// itself a flag token. Returns null otherwise (the flag consumes nothing).
    /// </summary>
    private static string? TakeValue(IReadOnlyList<string> tokens, ref int i)
    {
        // A value that begins with '-' is never taken, so a negative number or a dash-led path
        // leaves the flag without a value and the token is scanned as a flag.
        if (i + 1 >= tokens.Count || tokens[i + 1].StartsWith('-'))
            return null;
        return tokens[++i];
    }

    /// <summary>
    /// Claude's <c>--settings</c> value is the settings file's full path; the
    /// file name is the ownership proof. Either separator, whatever OS
    /// authored the profile.
    /// </summary>
    private static string FileNameOf(string path)
    {
        int cut = path.LastIndexOfAny(PathSeparators);
        return cut < 0 ? path : path[(cut + 1)..];
    }
}
