using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// The words, tokens, stopwords and path shapes the scrubber's detectors recognize, each in
/// one place so the word detector and the removal rule consume the same set rather than
/// keeping private copies.
/// </summary>
internal static partial class ScrubVocabulary
{
    /// <summary>The path segment under which prepared folder sessions live.</summary>
    public const string FolderSessionsSegment = "folder-sessions";

    /// <summary>Branch and ref names that never name a person, host, or repository.</summary>
    public static readonly System.Collections.Generic.HashSet<string> GenericRefs =
        new(["main", "master", "develop", "development", "trunk", "HEAD", "origin",
            "upstream", "origin/main", "origin/master", "origin/HEAD", "origin/develop"],
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Words too common to scrub on their own: a personal detection dictionary almost certainly
    /// contains one of these (a person made of common names, or a system account), and
    /// scrubbing them would stop the output from reading anything but placeholders.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> StopList =
        new(["dev", "admin", "administrator", "user", "users", "test", "tests", "zensavex", "git",
            "root", "guest", "default", "owner", "app", "api", "data", "tmp", "temp", "host",
            "repo", "seg", "id", "text", "chars", "line", "lines", "removed", "ref", "issue",
            "email", "login", "name", "path", "cmd", "title", "project", "cloud", "profile",
            "remote", "branch", "wt", "machine", "domain", "pipe", "person", "local", "runner",
            "build", "ci", "null", "none", "unknown", "me", "src", "bin", "obj", "lib", "www",
            "web", "server", "client", "code", "work", "projects", "documents", "desktop",
            "downloads", "library", "home", "public", "shared", "mac", "macbook", "pc", "secret",
            "object", "response", "body", "output", "message", "error", "sha", "ip", "arg",
            "workflow", "workflows"],
            StringComparer.OrdinalIgnoreCase);

    /// <summary>String constants whose values name state: setting keys, IPC methods, notification types.</summary>
    private static readonly string[] EmbeddedTokens =
    [
        // Agents.
        "claude", "codex", "opencode", "gemini", "Claude Code", "OpenCode", "Codex", "Claude",

        // Services and telemetry vocabulary.
        "GitHub", "GitLab", "AzureDevOps", "Azure DevOps", "Jira", "Linear", "YouTrack", "Teams", "Bitbucket",

        // State wire strings.
        "Working", "Waiting", "Done", "Ready", "Started", "Ended", "Stopped", "Idle", "Error",
        "Interrupted", "Blocked", "Running", "Unknown", "Active", "Inactive", "Pending", "Success", "Succeeded",
        "Failure", "Failed", "Cancelled", "Canceled", "TimedOut", "Skipped", "Completed",
        "Merged", "Closed", "Open", "Opened", "Draft", "Approved", "ChangesRequested", "Commented",
        "Dismissed", "Queued", "InProgress",

        // Vocabulary this codebase writes inside log lines. Every name added here is a
        // sample line it keeps whole rather than replacing and from then on a removed
        // line its place.
        "Ours", "OtherLive", "OtherDisplaceable", "Dead", "statusline", "hook", "hooks", "pty", "webview", "stdin", "stdout", "stderr",
        "ipc", "otlp", "macOS", "Windows", "Linux", "arm64", "x64", "osx-arm64", "osx-x64",
        "win-x64", "win-arm64", "stable", "beta", "debug", "release", "true", "false", "null",
        "none", "default", "custom",

        // How the app's own lines describe a remote operation; a sample made largely of
        // these lost every value in it with no report that it had.
        "fetch", "pull", "push", "merge", "rebase", "commit", "checkout", "clone",
        "worktree", "stash", "terminal", "agent-event", "open",

        // Tokens a sample's value shapes contain. Separators close a word, so a token
        // split apart by dots or dashes lost the same segments every sample containing
        // it. Lowercase tokens are words that cannot also be a person's name; capitalized
        // ones are exactly the names a person might choose, so they reach the removal rule
        // only as the whole token.
        "status", "report", "pr", "zsh", "bash", "fish", "pwsh", "powershell", "cmd", "sh",
        "opus", "sonnet", "haiku", "fable", "low", "medium", "high", "xhigh", "max", "ultracode",
        "plan", "acceptEdits", "bypassPermissions",
        "get", "set", "delete", "read", "write", "list",
    ];

    /// <summary>
    /// Git words that form command lines and config keys. The word detector consumes banner segments and
    /// hosts inside "fetch origin" and "clone github.com:…%n", so the command loses
    /// "origin", host, and the percent placeholder the word detector produced over "%n".
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> GitWords =
        new(["add", "am", "apply", "archive", "bisect", "blame", "branch", "bundle",
            "cat-file", "check-attr", "check-ignore", "check-ref-format", "checkout", "cherry",
            "cherry-pick", "clean", "clone", "commit", "commit-tree", "config", "count-objects",
            "credential", "describe", "diff", "diff-files", "diff-index", "diff-tree", "fetch",
            "for-each-ref", "format-patch", "fsck", "gc", "grep", "hash-object", "init", "log",
            "ls-files", "ls-remote", "ls-tree", "maintenance", "merge", "merge-base", "merge-file",
            "merge-tree", "mv", "name-rev", "notes", "prune", "pull", "push", "range-diff",
            "read-tree", "rebase", "reflog", "remote", "repack", "replace", "reset", "restore",
            "rev-list", "rev-parse", "revert", "rm", "shortlog", "show", "show-ref", "sparse-checkout",
            "stash", "status", "submodule", "switch", "symbolic-ref", "tag", "update-index",
            "update-ref", "var", "verify-commit", "version", "worktree", "write-tree",
            "lfs", "blob", "tree", "lock", "unlock", "move", "repair", "list",
            "get", "set", "unset", "get-url", "set-url", "set-head", "rename", "drop", "pop",
            "apply", "abort", "continue", "skip", "quit", "git"],
            StringComparer.Ordinal);

    /// <summary>git config section names; "remote.origin.url" is a section, subsection, key.</summary>
    private static readonly System.Collections.Generic.HashSet<string> GitConfigSections =
        new(["user", "core", "pull", "push", "init", "credential", "commit", "gpg", "merge",
            "rebase", "fetch", "diff", "color", "safe", "http", "lfs", "submodule", "tag",
            "log", "status", "advice", "protocol", "transfer", "receive", "gc", "pack", "index",
            "feature", "maintenance", "rerere", "help", "column", "branch", "remote"],
            StringComparer.Ordinal);

    /// <summary>
    /// Fixed error text code libraries emit around a sample's variable parts. The full
    /// scrub replaces what is variable inside these sentences (a path, a URL, a PID)
    /// but keeps the diagnostic wording itself, so a sample that logs one error still reads as
    /// that error. Each phrase is plain: no punctuation between words that could vary.
    /// </summary>
    private static readonly string[] LibraryPhrases =
    [
        // SQLite extended result codes, and the base codes whose sample is the wording.
        "database is locked", "database table is locked", "file is not a database",
        "disk I/O error", "unable to open database file", "attempt to write a readonly database", "database disk image is malformed",
        "out of memory", "database or disk is full", "no such table", "constraint failed", "not an error", "interrupted",
        "access permission denied", "authorization denied", "locking protocol", "database schema has changed",
        "string or blob too big", "datatype mismatch", "bad parameter or other API misuse",
        "large file support is disabled", "column index out of range", "not authorized",
        "unknown error", "SQL logic error", "callback requested query abort", "another row available",
        "no more rows available",
    ];

    /// <summary>
    /// Path shapes that are locations rather than identities: a segment made of any of these
    /// names infrastructure, not a person, host, or repository. A single segment cannot carry
    /// the shape test, since ".git" and "bin" are path components while "dev" is a word that
    /// belongs on the stop list.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> PathSegments =
        new(["Library", "Application Support", "Caches", "Logs", "Preferences", "Containers", "Group Containers",
            "zensavex", "repositories", "terminals", "worktrees", "logs", "diagnostics", "events", "sessions", "crashes",
            "reports", "artifacts", "telemetry", "agent-plugins", "claude-profiles", "claimed",
            ".git", ".claude", ".codex", ".config", ".local", ".ssh", ".cache", "share", "bin", "obj",
            "src", "tests", "Debug", "Release", "AppData", "Roaming", "Local", "LocalLow", "Temp",
            "T", "tmp", "var", "folders", "private", "Users", "USER", "Shared", "home", "Volumes",
            "opt", "usr", "homebrew", "Applications", "Zensavex.app", "Contents", "MacOS", "Helpers",
            "Resources", "Frameworks", "scratchpad", "projects", "plugins", "cache", "hooks", "refs",
            "heads", "remotes", "tags", "objects", "info", "index.lock", "HEAD", "ORIG_HEAD",
            "FETCH_HEAD", "MERGE_HEAD", "packed-refs", "config", "state.db", "state.db-wal",
            "state.db-shm", "scrub-literals.json", "sent.jsonl", "port",
            "launches", "DiagnosticReports", "Retired", "Program Files", "Windows", "System32",
            "dotnet", "shared", "Microsoft.NETCore.App", "_",
            "CloudStorage", "Mobile Documents", "Logs", "Documents", "Desktop", "Downloads",
            "folder-sessions", "root-git", "loose-baseline.jsonl", "lease-owner.json"],
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Areas inside a prepared Copilot root whose names label infrastructure rather than
    /// user content: the bridge's own workspace and metadata areas.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> FolderSessionAreas =
        new(["workspace", "metadata"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// File names the Copilot metadata area contains by construction.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> FolderSessionMetadataFiles =
        new(["manifest.json", "journal.jsonl", "lease.lock"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Segments a repository URL is made of beyond its host, owner, and repository: API
    /// routes, record kinds, operation names. An all-digit segment (an issue, run, or job id)
    /// qualifies on shape instead (see <see cref="IsUrlPathSegment"/>).
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> UrlPathSegments =
        new(["api", "v1", "v2", "v3", "v4", "repos", "pulls", "issues", "graphql", "rest",
            "search", "user", "users", "orgs", "projects", "merge_requests", "_apis", "wit",
            "workitems", "git", "commits", "check-runs", "check-suites", "comments", "reviews",
            "statuses", "status", "logs", "pullrequests", "pullRequests", "me", "oauth",
            "browse", "agile", "issue", "transitions", "attachments", "uploads", "health",
            "reports", "pull", "commit", "tree", "blob", "compare", "actions", "runs", "jobs",
            "releases", "tags", "branches", "-", "_git", "_workitems", "_build", "pipelines",
            "merge-requests", "notes", "discussions", "webhooks"],
            StringComparer.OrdinalIgnoreCase);

    /// <summary>Fully qualified namespaces matched as prefixes of the namespace rule.</summary>
    public static readonly string[] NamespaceRoots =
        ["System.", "Microsoft.", "Zensavex.", "Avalonia.", "Octokit.", "SQLitePCL.", "Serilog.",
            "Velopack.", "NGitLab.", "CommunityToolkit.", "Lucide.", "LiveMarkdown.",
            "Windows.", "Newtonsoft.", "Polly.", "Xunit.", "Internal.", "Interop.", "Mono.", "Foundation.",
            "AppKit.", "ObjCRuntime."];

    /// <summary>
    /// True when the segment is a Copilot folder key: the eight-character hexadecimal key
    /// the bridge names a prepared session's work directory with.
    /// </summary>
    public static bool IsFolderSessionKey(string segment) =>
        segment.Length == 8 && segment.All(char.IsAsciiHexDigit);

    /// <summary>
    /// True when the path segment labels a Copilot area the bridge manages.
    /// </summary>
    public static bool IsFolderSessionArea(string segment) =>
        FolderSessionAreas.Contains(segment);

    /// <summary>
    /// True when the path segment is a file name the Copilot metadata area contains.
    /// </summary>
    public static bool IsFolderSessionMetadataFile(string segment) =>
        FolderSessionMetadataFiles.Contains(segment);

    /// <summary>
    /// True when the trimmed value is a tool name, command, or other operative word a freshly
    /// loaded vocabulary would otherwise capture: an agent name, a ref, an exception edge, a
    /// git command and its config sections, a file name, a command line the app embedded in a
    /// warning. The word tokenizer holds each word back when this is true.
    /// </summary>
    public static bool IsKnownWord(string value) => Words.Contains(value.Trim());

    /// <summary>True when the segment is a known vocabulary path shape, for the removal rule.</summary>
    public static bool IsPathSegment(string segment) =>
        PathSegments.Contains(segment) || SegmentPattern().IsMatch(segment);

    /// <summary>
    /// True when the segment is a URL path shape the removal rule recognizes: the known
    /// infrastructure vocabulary, or any all-digit id (issue, run, job).
    /// </summary>
    public static bool IsUrlPathSegment(string segment) =>
        UrlPathSegments.Contains(segment) ||
        segment.All(char.IsAsciiDigit);

    /// <summary>
    /// True when the word is a git command or a word a command takes on its own line:
    /// a stash entry subject, an abort control line, or a config key.
    /// </summary>
    public static bool IsGitWord(string word) => GitWords.Contains(word) || IsGitConfigKey(word);

    /// <summary>
    /// True when the token is a git config key: a known section, a dot, a known key.
    /// IndexOf and LastIndexOf agree only when the token holds a single dot.
    /// </summary>
    public static bool IsGitConfigKey(string token)
    {
        // The single-dot rule keeps "remote.origin.url" out: its section and key are three parts,
        // not two.
        var dot = token.IndexOf('.');
        // The key part must be all ASCII letters, so "user.name" matches but "core.x1" does not.
        return dot > 0 && dot == token.LastIndexOf('.') && dot < token.Length - 1 &&
               GitConfigSections.Contains(token[..dot]) &&
               token[(dot + 1)..].All(char.IsAsciiLetter);
    }

    /// <summary>True when the token starts with a fully qualified namespace.</summary>
    public static bool IsNamespaceToken(string token)
    {
        // Roots end in '.', so "System." matches "System.IO" but not a word like "Systematic".
        foreach (var root in NamespaceRoots)
        {
            if (token.StartsWith(root, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Vocabulary the word detector shares with the removal rule: each word must not be drawn
    /// from generated text (embedded constants, library and GitLab error strings),
    /// and every name this codebase writes in a log line is in the set, so the two cannot
    /// drift apart.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Words = BuildWords();

    private static System.Collections.Generic.HashSet<string> BuildWords()
    {
        // Case-insensitive, so "Claude" and "claude" in the lists are one entry and lookups ignore
        // case.
        var words = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        words.UnionWith(EmbeddedTokens);
        words.UnionWith(LibraryPhrases);
        words.UnionWith(GenericRefs);

        // Setting keys, IPC methods and notification types are pulled from their constants, so
        // adding one there extends the vocabulary without editing this file.
        AddConstants(words, typeof(SettingsKeys));
        AddConstants(words, typeof(Zensavex.Application.Dto.Ipc.IpcMethods));
        AddConstants(words, typeof(Services.AgentStatus.AgentNotificationTypes));
        // Every public enum in the domain assembly contributes its member names, not just
        // AuthType.
        AddEnumNames(words, typeof(Zensavex.Domain.Enums.AuthType).Assembly);
        return words;
    }

    private static void AddEnumNames(System.Collections.Generic.HashSet<string> words,
        System.Reflection.Assembly assembly)
    {
        // The catch keeps a reflection failure from failing the static initializer, which would
        // make the whole class unusable.
        try
        {
            foreach (var type in assembly.GetExportedTypes())
            {
                if (!type.IsEnum)
                {
                    continue;
                }

                words.UnionWith(System.Enum.GetNames(type));
            }
        }
        catch
        {
            // A reflection failure means the word list is short by one assembly; the scrub's
            // floors still hold, only edge precision degrades.
        }
    }

    private static void AddConstants(System.Collections.Generic.HashSet<string> words,
        System.Type type)
    {
        foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
        {
            // Only compile-time constants are read; static readonly fields have no raw constant
            // value.
            if (field is null || !field.IsLiteral)
            {
                continue;
            }

            var fieldType = field.FieldType;
            if (fieldType == typeof(string))
            {
                var value = field.GetRawConstantValue() as string;
                // Empty constants are skipped so an empty string never becomes a known word.
                if (value is { Length: > 0 })
                {
                    words.Add(value);
                }
            }
        }
    }

    /// <summary>The file-name and path-part shape the word tokenizer breaks at.</summary>
    [GeneratedRegex(
        @"^(?:claude-\d+|zensavex-(?:cli-)?\d{8}(?:_\d{3})?\.log|(?:app|cli)-\d{8}(?:_\d{3})?\.jsonl|net\d+\.\d+|v\d+|\d+(?:\.\d+)*)$",
        RegexOptions.CultureInvariant, 1000)]
    private static partial Regex SegmentPattern();
}
