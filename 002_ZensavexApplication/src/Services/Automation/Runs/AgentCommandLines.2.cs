/*
 * Builds the command-line arguments and prompt text for one agent step, choosing one of two
 * command shapes by whether AgentHarnesses.IsCodex matches the request's harness. Build checks its
 * inputs and picks the turn text. Claude or Codex then turns the request's model, effort,
 * permission level and extra directories into flags. The Codex path also folds the protocol text,
 * inline skills and extra worktrees into the prompt, and names a last-message file in the exec
 * folder. RunEnvironment and BundleExtractDirectory supply the process environment and an optional
 * extraction folder, and Toml, Effort, Clean and Distinct are the shared normalizers.
 */
using System.Text;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

public static class AgentCommandLines {

    public const  int    Version             = 3;
    public const  string LastMessageFileName = "last-message.txt";

    /// <summary>
    /// Added only for read-only Claude steps, just before the permission mode.
    /// </summary>
    public const string NoSettingSources = "--setting-sources=";

    /// <summary>
    /// Placed in the Claude allow list for every level except full access, because a full-access
    /// step gets no allow list at all.
    /// </summary>
    public const string RunVerbsRule = "Bash(zensavex run:*)";

    /// <summary>
    /// BundleExtractDirectory returns the exec folder joined with BundleFolderName only for Codex
    /// steps at the development level.
    /// </summary>
    public const string BundleExtractVariable = "DOTNET_BUNDLE_EXTRACT_BASE_DIR";
    public const string BundleFolderName      = "cli-bundle";

    /// <summary>
    /// Base allow list for any permission level other than development or full access. The same
    /// level also gets ReadOnlyDenied added to its deny list.
    /// </summary>
    public static IReadOnlyList<string> ReadOnlyTools { get; } = [ "Read", "Glob", "Grep", "WebFetch" ];

    public static IReadOnlyList<string> ReadOnlyDenied { get; } = [ "Edit", "Write", "NotebookEdit" ];

    public static IReadOnlyList<string> DevelopmentTools { get; } = [
        "Read", "Glob", "Grep", "Edit", "Write", "NotebookEdit", "Bash", "WebFetch"
    ];

    /// <summary>
    /// Claude accepts "max" but not "minimal". The Codex list stops at "xhigh", so Effort clamps
    /// "max" to "xhigh" for Codex.
    /// </summary>
    private static readonly string[] ClaudeEfforts = [ "low", "medium", "high", "xhigh", "max" ];
    private static readonly string[] CodexEfforts  = [ "minimal", "low", "medium", "high", "xhigh" ];

    public static AgentCommandLine Build(
        AgentStepRequest request,
        string           protocolText,
        string           execFolder,
        string?          newSessionId  = null,
        string?          resumeSessionId = null,
        string?          message       = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(protocolText);
        ArgumentException.ThrowIfNullOrWhiteSpace(execFolder);

        // A first Claude turn is started with --session-id, so it needs a chosen id. Codex first
        // turns pass no id.
        if (resumeSessionId is null  &&  string.IsNullOrWhiteSpace(newSessionId)  &&  !AgentHarnesses.IsCodex(request.Harness)) {
            throw new ArgumentException("A first Claude turn needs the session id Zensavex chose for it.", nameof(newSessionId));
        }

        // When resuming, message replaces the prompt and falls back to request.Prompt if it is
        // null. A first turn always uses request.Prompt and ignores message.
        var turn = resumeSessionId is not null  ? ( message ?? request.Prompt )  :  request.Prompt;

        return AgentHarnesses.IsCodex(request.Harness)
                   ? Codex(request, protocolText, execFolder, resumeSessionId, turn)
                   : Claude(request, protocolText, newSessionId, resumeSessionId, turn);
    }

    private static AgentCommandLine Claude(AgentStepRequest request, string protocolText, string? newSessionId,
                                           string? resumeSessionId, string turn)
    {
        var arguments = new List<string> {
            "-p", "--output-format", "stream-json", "--verbose",
        };

        if (resumeSessionId is null) {
            // Build has already rejected a blank newSessionId whenever resumeSessionId is null, so
            // the null-forgiving operator holds here.
            arguments.AddRange([ "--session-id", newSessionId! ]);
        }

        arguments.AddRange([ "--append-system-prompt", protocolText ]);

        if (Clean(request.Model) is { } model) {
            arguments.AddRange([ "--model", model ]);
        }

        // An effort value outside ClaudeEfforts yields null, so the flag is left out instead of
        // passing an unknown value.
        if (Effort(request.Effort, ClaudeEfforts, clampMax: false) is { } claudeEffort) {
            arguments.AddRange([ "--effort", claudeEffort ]);
        }

        var (mode, allow, deny) = ClaudePermissions(request);

        if (IsReadOnly(request)) {
            arguments.Add(NoSettingSources);
        }

        arguments.AddRange([ "--permission-mode", mode ]);

        if (allow.Count > 0) {
            arguments.Add("--allowedTools");
            arguments.AddRange(allow);
        }

        if (deny.Count > 0) {
            arguments.Add("--disallowedTools");
            arguments.AddRange(deny);
        }

        // The worktree itself is filtered out, and Distinct then trims values, drops blanks and
        // removes duplicates. For example, ["/a", " /a", ""] becomes ["/a"].
        var directories = Distinct(request.ExtraDirs.Where(d => !string.Equals(d, request.WorktreePath, StringComparison.Ordinal)));

        if (directories.Count > 0) {
            arguments.Add("--add-dir");
            arguments.AddRange(directories);
        }

        if (Clean(request.SkillsPluginDir) is { } plugin) {
            arguments.AddRange([ "--plugin-dir", plugin ]);
        }

        if (resumeSessionId is not null) {
            arguments.AddRange([ "--resume", resumeSessionId ]);
        }

        return new(arguments, turn);
    }

    /// <summary>
    /// Full access returns bypassPermissions with an empty allow list and only the request's
    /// DenyTools. Every other level returns dontAsk. Its allow list is the level's base tools plus
    /// RunVerbsRule, AllowTools and GrantedTools, and read-only levels also deny ReadOnlyDenied.
    /// </summary>
    private static (string Mode, List<string> Allow, List<string> Deny) ClaudePermissions(AgentStepRequest request)
    {
        var deny = new List<string>();

        if (request.Permissions == "fullAccess") {
            deny.AddRange(request.DenyTools);

            return ( "bypassPermissions", [], Distinct(deny) );
        }

        // Every non-full-access level also gets RunVerbsRule, so the step can always run zensavex run
        // commands.
        var allow = new List<string>(request.Permissions == "development" ? DevelopmentTools : ReadOnlyTools) {
            RunVerbsRule
        };

        allow.AddRange(request.AllowTools);
        allow.AddRange(request.GrantedTools);

        if (IsReadOnly(request)) {
            deny.AddRange(ReadOnlyDenied);
        }

        deny.AddRange(request.DenyTools);

        return ( "dontAsk", Distinct(allow), Distinct(deny) );
    }

    /// <summary>
    /// The check is exact and case-sensitive, so a null, misspelled or unknown Permissions value
    /// counts as read-only.
    /// </summary>
    private static bool IsReadOnly(AgentStepRequest request) =>
        request.Permissions is not "development" and not "fullAccess";

    private static AgentCommandLine Codex(AgentStepRequest request, string protocolText, string execFolder,
                                          string? resumeSessionId, string turn)
    {
        // This path is passed with -o and also returned as the third value of the command line.
        var lastMessage = Path.Combine(execFolder, LastMessageFileName);
        var resuming    = resumeSessionId is not null;

        var arguments = new List<string> { "exec" };

        // "resume" must directly follow "exec". The session id itself is added later as a
        // positional argument after the options.
        if (resuming) {
            arguments.Add("resume");
        }

        arguments.AddRange([ "--json", "--skip-git-repo-check" ]);

        if (Clean(request.Model) is { } model) {
            arguments.AddRange([ "-m", model ]);
        }

        if (Effort(request.Effort, CodexEfforts, clampMax: true) is { } effort) {
            // The value goes into a -c key=value override, so it is quoted as a TOML string.
            arguments.AddRange([ "-c", "model_reasoning_effort=" + Toml(effort) ]);
        }

        var extras = Distinct(request.ExtraDirs.Where(d => !string.Equals(d, request.WorktreePath, StringComparison.Ordinal)));

        // The exec folder is always added last, so a development step can write there even with no
        // extra directories. For example, extras ["/a"] and exec folder "/e" give ["/a", "/e"].
        var writable = Distinct([ .. extras, execFolder ]);

        switch (request.Permissions) {
            case "fullAccess":
                arguments.Add("--dangerously-bypass-approvals-and-sandbox");
                break;
            case "development":
                // Resumed turns set the sandbox through -c overrides, with writable roots as a
                // TOML array such as ["/a", "/e"]. First turns use -s and one --add-dir per
                // directory instead.
                if (resuming) {
                    arguments.AddRange([
                        "-c", "sandbox_mode=" + Toml("workspace-write"),
                        "-c", "sandbox_workspace_write.writable_roots=[" + string.Join(", ", writable.Select(Toml)) + "]",
                    ]);
                } else {
                    arguments.AddRange([ "-s", "workspace-write" ]);

                    foreach (var directory in writable) {
                        arguments.AddRange([ "--add-dir", directory ]);
                    }
                }

                break;
            default:
                // Unknown and read-only levels split the same way between a first turn and a
                // resumed turn.
                arguments.AddRange(resuming  ?  [ "-c", "sandbox_mode=" + Toml("read-only") ]  :  [ "-s", "read-only" ]);

                break;
        }

        // Full access is left out because its bypass flag already skips approvals.
        if (request.Permissions is not "fullAccess") {
            arguments.AddRange([ "-c", "approval_policy=" + Toml("never") ]);
        }

        arguments.AddRange([ "-c", "notify=[]" ]);
        arguments.AddRange([ "-o", lastMessage ]);

        if (resuming) {
            arguments.Add(resumeSessionId!);
        }

        // The final positional argument is always "-", placed after the resumed session id when
        // there is one.
        arguments.Add("-");

        // Only a first development turn gets the extra directories as --add-dir flags, so only
        // that case leaves them out of the prompt. Read-only turns and resumed turns list them in
        // the prompt.
        var otherWorktrees = request.Permissions is "development"  &&  !resuming
                                 ? (IReadOnlyList<string>) [ ]
                                 : extras;

        return new(arguments, CodexPrompt(protocolText, request.InlineSkills, turn, otherWorktrees), lastMessage);
    }

    /// <summary>
    /// Sections are joined in a fixed order: the protocol, which is always present; the inline
    /// skills, only if not blank; the worktree list, only if not empty; and finally the turn text,
    /// untouched. Each section except the turn is trimmed or wrapped and followed by a blank line.
    /// </summary>
    internal static string CodexPrompt(string protocolText, string inlineSkills, string turn, IReadOnlyList<string> otherWorktrees)
    {
        var builder = new StringBuilder();

        builder.Append("<zensavex-run-protocol>\n").Append(protocolText.Trim()).Append("\n</zensavex-run-protocol>\n\n");

        if (!string.IsNullOrWhiteSpace(inlineSkills)) {
            builder.Append(inlineSkills.Trim()).Append("\n\n");
        }

        if (otherWorktrees.Count > 0) {
            builder.Append("<zensavex-run-worktrees>\n").AppendJoin('\n', otherWorktrees).Append("\n</zensavex-run-worktrees>\n\n");
        }

        return builder.Append(turn).ToString();
    }

    /// <summary>
    ///     The environment a run step gets: which run and execution this is, its token, where the outbox is —
    ///     and a null <c>ZENSAVEX_TAB_ID</c>, since a run step belongs to no tab.
    /// </summary>
    public static IReadOnlyDictionary<string, string?> RunEnvironment(StepKey key, string token, string outboxPath) =>
        new Dictionary<string, string?>(StringComparer.Ordinal) {
            [ "ZENSAVEX_RUN_ID" ]     = key.RunId,
            [ "ZENSAVEX_RUN_EXEC" ]   = key.ExecId,
            [ "ZENSAVEX_RUN_TOKEN" ]  = token,
            [ "ZENSAVEX_RUN_OUTBOX" ] = outboxPath,
            [ "ZENSAVEX_TAB_ID" ]     = null,
        };

    public static string? BundleExtractDirectory(AgentStepRequest request, string execFolder)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(execFolder);

        return AgentHarnesses.IsCodex(request.Harness)  &&  request.Permissions == "development"
                   ? Path.Combine(execFolder, BundleFolderName)
                   : null;
    }

    /// <summary>
    /// Wraps the value in double quotes as a TOML basic string and escapes quotes, backslashes and
    /// the named whitespace. For example, a"b becomes "a\"b".
    /// </summary>
    internal static string Toml(string value)
    {
        var builder = new StringBuilder(value.Length + 2).Append('"');

        foreach (var character in value) {
            switch (character) {
                case '"':
                    builder.Append("\\\"");
                    continue;
                case '\\':
                    builder.Append("\\\\");
                    continue;
                case '\n':
                    builder.Append("\\n");
                    continue;
                case '\r':
                    builder.Append("\\r");
                    continue;
                case '\t':
                    builder.Append("\\t");
                    continue;
            }

            if (char.IsControl(character)) {
                builder.Append("\\u").Append(((int) character).ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
            } else {
                builder.Append(character);
            }
        }

        return builder.Append('"').ToString();
    }

    /// <summary>
    /// Trims and lowercases the value, optionally clamps "max", and returns it only if it is in the
    /// known list. For example, " MAX " gives "xhigh" for Codex and "max" for Claude, while "ultra"
    /// gives null.
    /// </summary>
    private static string? Effort(string? effort, string[] known, bool clampMax)
    {
        var value = Clean(effort)?.ToLowerInvariant();

        if (value is null) {
            return null;
        }

        if (clampMax  &&  value == "max") {
            value = "xhigh";
        }

        return known.Contains(value, StringComparer.Ordinal) ? value : null;
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Keeps the first trimmed occurrence of each value in input order, comparing case-sensitively
    /// and skipping blanks.
    /// </summary>
    private static List<string> Distinct(IEnumerable<string> values)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();

        foreach (var value in values) {
            if (Clean(value) is { } clean  &&  seen.Add(clean)) {
                list.Add(clean);
            }
        }

        return list;
    }
}
