using System.Reflection;
using System.Text.RegularExpressions;
using Zensavex.Application.Dto.Ipc;
using Zensavex.Application.Services.AgentStatus;
using Zensavex.Domain;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>Vocabulary the scrubber must recognize as protected words and
/// file-path segments. The set is derived from the running assemblies —
/// adding a status value, an IPC method, or a settings key cannot leave
/// the scrubber out of step.</summary>
internal static partial class ScrubVocabulary
{
    /// <summary>Generic upstream / base-branch refs: round-trip tokens, but
    /// they stay readable in the baseline and unfold to real values on
    /// view. Lowercase keys kept for any case variant.</summary>
    public static readonly HashSet<string> GenericRefs = new(StringComparer.OrdinalIgnoreCase)
    {
        "main", "master", "develop", "development", "trunk", "HEAD",
        "origin", "upstream", "origin/main", "origin/master", "origin/HEAD", "origin/develop",
    };

    /// <summary>Generic words that are never treated as scrub literals.</summary>
    public static readonly HashSet<string> StopList = new(StringComparer.OrdinalIgnoreCase)
    {
        "dev", "admin", "administrator", "user", "users", "test", "tests", "zensavex", "git", "root",
        "guest", "default", "owner", "app", "api", "data", "tmp", "temp", "host", "repo", "seg", "id",
        "text", "chars", "line", "lines", "removed", "ref", "issue", "email", "login", "name", "path",
        "cmd", "title", "project", "cloud", "profile", "remote", "branch", "wt", "machine", "domain",
        "pipe", "person", "local", "runner", "build", "ci", "null", "none", "unknown", "me", "src",
        "bin", "obj", "lib", "www", "web", "server", "client", "code", "work", "projects", "documents",
        "desktop", "downloads", "library", "home", "public", "shared", "mac", "macbook", "pc", "secret",
        "object", "response", "body", "output", "message", "error", "sha", "ip", "arg", "workflow",
        "workflows",
    };

    /// <summary>Path components the app or its telemetry host creates under
    /// the data directory. A host component on a canonical path never
    /// scrubs.</summary>
    private static readonly HashSet<string> PathSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "Library", "Application Support", "Caches", "Logs", "Preferences", "Containers", "Group Containers",
        "zensavex", "repositories", "terminals", "worktrees", "logs", "diagnostics", "events", "sessions",
        "crashes", "reports", "artifacts", "telemetry", "agent-plugins", "claude-profiles", "claimed",
        ".git", ".claude", ".codex", ".config", ".local", ".ssh", ".cache",
        "share", "bin", "obj", "src", "tests", "Debug", "Release",
        // Roaming-location ancestors of the Library/… canonical path, and
        // platform temp roots: revealed paths and the user's home-dir name
        // must not scrub as a person or host.
        "AppData", "Roaming", "Local", "LocalLow", "Temp",
        "T", "tmp", "var", "folders", "private", "Users", "USER", "Shared", "home", "Volumes",
        "opt", "usr", "homebrew", "Applications", "Zensavex.app", "Contents", "MacOS", "Helpers",
        "Resources", "Frameworks", "scratchpad",
        "projects", "plugins", "cache", "hooks", "refs", "heads", "remotes", "tags", "objects",
        "info", "index.lock", "HEAD", "ORIG_HEAD", "FETCH_HEAD", "MERGE_HEAD", "packed-refs", "config",
        "state.db", "state.db-wal", "state.db-shm",
        "scrub-literals.json", "sent.jsonl", "port", "launches", "DiagnosticReports",
        "Retired", "Program Files", "Windows", "System32", "dotnet", "shared",
        "Microsoft.NETCore.App", "_", "CloudStorage", "Mobile Documents", "Logs",
        "Documents", "Desktop", "Downloads",
        "folder-sessions", "root-git", "loose-baseline.jsonl", "lease-owner.json",
    };

    /// <summary>Folder-session control namespace segments. A path containing
    /// <c>folder-sessions/&lt;8-lowercase-hex-key&gt;/{workspace|metadata}</c>
    /// is safe-classified; files under user workspaces stay scrubbed.</summary>
    public const string FolderSessionsSegment = "folder-sessions";

    /// <summary>
    /// Exactly eight hex digits, for example "0a1b2c3d"; the check accepts upper case as well.
    /// </summary>
    public static bool IsFolderSessionKey(string segment) =>
        segment.Length == 8 && segment.All(char.IsAsciiHexDigit);

    public static bool IsFolderSessionArea(string segment) =>
        FolderSessionAreas.Contains(segment);

    public static bool IsFolderSessionMetadataFile(string segment) =>
        FolderSessionMetadataFiles.Contains(segment);

    /// <summary>
    /// Surrounding whitespace is ignored; the match itself is case-insensitive.
    /// </summary>
    public static bool IsKnownWord(string value) =>
        Words.Contains(value.Trim());

    private static readonly HashSet<string> FolderSessionAreas = new(StringComparer.OrdinalIgnoreCase)
    {
        "workspace", "metadata",
    };

    private static readonly HashSet<string> FolderSessionMetadataFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "manifest.json", "journal.jsonl", "lease.lock",
    };

    /// <summary>URL path components that are product API surface, not
    /// instance data (<c>.../rest/api/3/...</c>): kept literally, like the
    /// generic refs.</summary>
    private static readonly HashSet<string> UrlPathSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "api", "v1", "v2", "v3", "v4", "repos", "pulls", "issues", "graphql", "rest", "search",
        "user", "users", "orgs", "projects", "merge_requests", "_apis", "wit", "workitems", "git",
        "commits", "check-runs", "check-suites", "comments", "reviews", "statuses", "status",
        "logs", "pullrequests", "pullRequests", "me", "oauth", "browse", "agile", "issue",
        "transitions", "attachments", "uploads", "health", "reports", "pull", "commit", "tree",
        "blob", "compare", "actions", "runs", "jobs", "releases", "tags", "branches",
        "-", "_git", "_workitems", "_build", "pipelines", "merge-requests", "notes", "discussions",
        "webhooks",
    };

    /// <summary>Namespace and tool prefixes whose dotted identifiers are
    /// public noise.</summary>
    public static readonly string[] NamespaceRoots =
    {
        "System.", "Microsoft.", "Zensavex.", "Avalonia.", "Octokit.", "SQLitePCL.",
        "Serilog.", "Velopack.", "NGitLab.", "CommunityToolkit.", "Lucide.",
        "LiveMarkdown.", "Windows.", "Newtonsoft.", "Polly.", "Xunit.", "Internal.",
        "Interop.", "Mono.", "Foundation.", "AppKit.", "ObjCRuntime.",
    };

    /// <summary>File-path components that round-trip by pattern rather than
    /// by list: log-file and runtime-framework shapes from CLI output.</summary>
    [GeneratedRegex(@"^(?:claude-\d+|zensavex-(?:cli-)?\d{8}(?:_\d{3})?\.log|(?:app|cli)-\d{8}(?:_\d{3})?\.jsonl|net\d+\.\d+|v\d+|\d+(?:\.\d+)*)$", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex SegmentPattern();

    /// <summary>
    /// Checks the list first, then the shape pattern, which matches names such as "net10.0", "v2",
    /// "1.2.3" or a dated log file name.
    /// </summary>
    public static bool IsPathSegment(string segment) =>
        PathSegments.Contains(segment) || SegmentPattern().IsMatch(segment);

    /// <summary>
    /// Segments made only of digits, such as issue numbers or API versions, also count. An empty
    /// segment passes, because All is true on an empty sequence.
    /// </summary>
    public static bool IsUrlPathSegment(string segment) =>
        UrlPathSegments.Contains(segment) || segment.All(char.IsAsciiDigit);

    /// <summary>Single words that always round-trip because they are
    /// protocol or Git vocabulary even outside a command line. Full Git
    /// command names and a curated slice of stock CLI vocabulary:
    /// every whitelisted single word is a hole in the guarantee, so the
    /// list stays deliberate rather than exhaustive.</summary>
    private static readonly HashSet<string> GitWords = new(StringComparer.Ordinal)
    {
        "add", "am", "apply", "archive",
        "bisect", "blame", "branch", "bundle",
        "cat-file", "check-attr", "check-ignore", "check-ref-format", "checkout", "cherry",
        "cherry-pick", "clean", "clone", "commit", "commit-tree", "config", "count-objects",
        "credential", "describe", "diff", "diff-files", "diff-index", "diff-tree",
        "fetch", "for-each-ref", "format-patch", "fsck",
        "gc", "grep",
        "hash-object",
        "init",
        "log", "ls-files", "ls-remote", "ls-tree",
        "maintenance", "merge", "merge-base", "merge-file", "merge-tree", "mv",
        "name-rev", "notes",
        "prune", "pull", "push",
        "range-diff", "read-tree", "rebase", "reflog", "remote", "repack", "replace", "reset",
        "restore", "rev-list", "rev-parse", "revert", "rm",
        "shortlog", "show", "show-ref", "sparse-checkout", "stash", "status", "submodule", "switch", "symbolic-ref",
        "tag",
        "update-index", "update-ref",
        "var", "verify-commit", "version",
        "worktree", "write-tree",
        "lfs", "blob", "tree", "lock", "unlock", "move", "repair", "list", "get", "set", "unset",
        "get-url", "set-url", "set-head", "rename", "drop", "pop", "apply", "abort", "continue",
        "skip", "quit",
        "git",
    };

    /// <summary>git config section prefixes. A dotted key is only safe
    /// when the prefix is real: section keys round-trip (the key names
    /// commands, not people), parse noise like licensing.lfs-email.preferAbc
    /// does not.</summary>
    private static readonly HashSet<string> GitConfigSections = new(StringComparer.Ordinal)
    {
        "user", "core", "pull", "push", "init", "credential", "commit", "gpg", "merge",
        "rebase", "fetch", "diff", "color", "safe", "http", "lfs", "submodule", "tag",
        "log", "status", "advice", "protocol", "transfer", "receive", "gc", "pack",
        "index", "feature", "maintenance", "rerere", "help", "column", "branch", "remote",
    };

    /// <summary>
    /// Accepts exactly one dot with text on both sides, a known section before it and only ASCII
    /// letters after it. "core.editor" passes, while "core.a.b" and "core.auto-crlf" do not.
    /// </summary>
    public static bool IsGitConfigKey(string token)
    {
        var dot = token.IndexOf('.');
        return dot > 0 && dot == token.LastIndexOf('.') && dot < token.Length - 1
            && GitConfigSections.Contains(token[..dot])
            && token[(dot + 1)..].All(char.IsAsciiLetter);
    }

    /// <summary>
    /// The comparison is case-sensitive, so "Push" is not a git word even though "push" is.
    /// </summary>
    public static bool IsGitWord(string word) =>
        GitWords.Contains(word) || IsGitConfigKey(word);

    public static bool IsNamespaceToken(string token)
    {
        foreach (var prefix in NamespaceRoots)
        {
            // Ordinal prefix match including the trailing dot, so "Systemd" does not match
            // "System.".
            if (token.StartsWith(prefix, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>Database library error phrases that round-trip as known
    /// words.</summary>
    private static readonly string[] LibraryPhrases =
    {
        "database is locked", "database table is locked", "file is not a database",
        "disk I/O error", "unable to open database file", "attempt to write a readonly database",
        "database disk image is malformed", "out of memory", "database or disk is full",
        "no such table", "constraint failed", "not an error", "interrupted",
        "access permission denied", "authorization denied", "locking protocol",
        "database schema has changed", "string or blob too big", "datatype mismatch",
        "bad parameter or other API misuse", "large file support is disabled",
        "column index out of range", "not authorized", "unknown error", "SQL logic error",
        "callback requested query abort", "another row available", "no more rows available",
    };

    /// <summary>Model identifiers and CLI flag strings embedded literally
    /// rather than trusted to shape classification.</summary>
    private static readonly string[] EmbeddedTokens =
    {
        // Provider and bundled-skill names.
        "claude", "codex", "opencode", "gemini", "Claude Code", "OpenCode", "Codex", "Claude",
        // Remote providers.
        "GitHub", "GitLab", "AzureDevOps", "Azure DevOps", "Jira", "Linear", "YouTrack", "Teams", "Bitbucket",
        // Agent status values.
        "Working", "Waiting", "Done", "Ready", "Started", "Ended", "Stopped", "Idle", "Error",
        "Interrupted", "Blocked", "Running", "Unknown",
        // CI and remote-request vocabulary.
        "Active", "Inactive", "Pending", "Success", "Succeeded", "Failure", "Failed", "Cancelled",
        "Canceled", "TimedOut", "Skipped", "Completed", "Merged", "Closed", "Open", "Opened", "Draft",
        "Approved", "ChangesRequested", "Commented", "Dismissed", "Queued", "InProgress",
        // Lock outcomes.
        "Ours", "OtherLive", "OtherDisplaceable", "Dead",
        // Wire tokens the exporter builds by string concat.
        "statusline", "hook", "hooks", "pty", "webview", "stdin", "stdout", "stderr", "ipc", "otlp",
        "macOS", "Windows", "Linux", "arm64", "x64", "osx-arm64", "osx-x64", "win-x64", "win-arm64",
        "stable", "beta", "debug", "release",
        // Value literals and git verbs.
        "true", "false", "null", "none", "default", "custom",
        "fetch", "pull", "push", "merge", "rebase", "commit", "checkout", "clone", "worktree", "stash",
        // Provider-CLI tokens.
        "terminal", "agent-event", "open", "status", "report", "pr",
        // Shell names the launch command names.
        "zsh", "bash", "fish", "pwsh", "powershell", "cmd", "sh",
        // Provider model aliases and effort labels.
        "opus", "sonnet", "haiku", "fable", "low", "medium", "high", "xhigh", "max", "ultracode",
        // Permission / sandbox mode values and verb pairs.
        "plan", "acceptEdits", "bypassPermissions", "get", "set", "delete", "read", "write", "list",
    };

    /// <summary>Words that must not act as literals.</summary>
    private static readonly HashSet<string> Words = BuildWords();

    /// <summary>
    /// Built once per process. Constants and enum names are read by reflection, so new settings
    /// keys, IPC methods or enum members join the set with no list to edit.
    /// </summary>
    private static HashSet<string> BuildWords()
    {
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        words.UnionWith(EmbeddedTokens);
        words.UnionWith(LibraryPhrases);
        words.UnionWith(GenericRefs);
        AddConstants(words, typeof(SettingsKeys));
        AddConstants(words, typeof(IpcMethods));
        AddConstants(words, typeof(AgentNotificationTypes));
        AddEnumNames(words, typeof(AuthType).Assembly);
        return words;
    }

    /// <summary>Every enum member name in the Domain assembly: status
    /// values, connection state, identity mode, provider kinds.</summary>
    private static void AddEnumNames(HashSet<string> words, Assembly assembly)
    {
        try
        {
            // Only public enums are added, because GetExportedTypes skips internal types.
            foreach (var type in assembly.GetExportedTypes())
            {
                if (type.IsEnum) words.UnionWith(Enum.GetNames(type));
            }
        }
        catch
        {
            // A partially-reflectable assembly widens nothing: the
            // explicit lists above still hold.
        }
    }

    private static void AddConstants(HashSet<string> words, Type type)
    {
        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            // Keeps only true const fields; static readonly fields are not literals and are
            // skipped.
            if (field is not { IsLiteral: true, IsInitOnly: false }) continue;
            if (field.FieldType != typeof(string)) continue;
            // Empty constants are left out so an empty string never becomes a known word.
            if (field.GetRawConstantValue() is string { Length: > 0 } value)
                words.Add(value);
        }
    }
}
