namespace Zensavex.App.Services;

using System;
using Zensavex.Application.Services;

/// <summary>
/// Builds and parses the <c>zensavex://</c> activation links carried by OS
/// notifications: <c>zensavex://waiting?worktree=&lt;path&gt;</c> focuses a worktree,
/// and <c>zensavex://inbox?tab=pr</c> (or <c>?tab=tasks</c>) opens the Inbox on that tab.
/// Pure and stateless so every process that builds or reads a link agrees on
/// the exact string.
/// </summary>
internal static class NotificationActivation
{
    /// <summary>URI scheme Zensavex registers for notification activation.</summary>
    internal const string Scheme = "zensavex";

    /// <summary>
    /// The worktree link is the only one built from a fixed prefix; its host and query key are
    /// matched only by TryParseWorktreePath's positional search, not by TryReadQueryValue.
    /// </summary>
    private const string WaitingPrefix = "zensavex://waiting?worktree=";

    /// <summary>URI host that targets the Inbox.</summary>
    internal const string InboxHost = "inbox";

    /// <summary>Tab token for the Pull Requests tab.</summary>
    internal const string InboxTabPr = "pr";

    /// <summary>Tab token for the Tasks tab.</summary>
    internal const string InboxTabTasks = "tasks";

    private const string InboxTabQueryKey = "tab";
    private const string InboxIdQueryKey = "id";

    /// <summary>Builds the activation URI that focuses the worktree at <paramref name="worktreePath"/>.</summary>
    internal static string BuildWorktreeActivationUri(string worktreePath)
        => WaitingPrefix + Uri.EscapeDataString(worktreePath ?? string.Empty);

    /// <summary>
    /// Extracts the worktree path from an activation URI, or returns <c>false</c>
    /// when the URI isn't a worktree-focus activation (wrong scheme or missing path).
    /// </summary>
    internal static bool TryParseWorktreePath(string? activationUri, out string worktreePath)
    {
        worktreePath = string.Empty;
        if (string.IsNullOrWhiteSpace(activationUri)) return false;
        if (!Uri.TryCreate(activationUri, UriKind.Absolute, out var uri)) return false;
        if (!string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return false;

        // zensavex://waiting?worktree=<encoded> — pull the value out positionally
        // and unescape it ourselves.
        var query = uri.Query;
        var key = query.IndexOf("worktree=", StringComparison.Ordinal);
        if (key < 0) return false;
        var raw = query[(key + "worktree=".Length)..];
        // Only the first '&' ends the value, which is why the builder escapes the path: a literal
        // '&' in a path arrives as %26 and survives until the unescape below.
        var amp = raw.IndexOf('&');
        if (amp >= 0) raw = raw[..amp];

        worktreePath = Uri.UnescapeDataString(raw);
        return worktreePath.Length > 0;
    }

    /// <summary>Tab token for the given Inbox tab kind.</summary>
    internal static string InboxTabToken(InboxItemKind kind)
        => kind == InboxItemKind.Task ? InboxTabTasks : InboxTabPr;

    /// <summary>
    /// Maps a <c>?tab=</c> token to an <see cref="InboxItemKind"/>, or returns
    /// <c>false</c> for an unrecognized token.
    /// </summary>
    internal static bool TryParseInboxTabToken(string? token, out InboxItemKind kind)
    {
        switch (token)
        {
            case InboxTabTasks:
                kind = InboxItemKind.Task;
                return true;
            case InboxTabPr:
                kind = InboxItemKind.PullRequest;
                return true;
            default:
                // Task is only a placeholder for the out value; callers must check the return
                // before using kind.
                kind = InboxItemKind.Task;
                return false;
        }
    }

    /// <summary>
    /// A row id in the <c>?id=</c> token: the <c>"N"</c> format —
    /// 32 hex digits, no braces or hyphens. The exact inverse of
    /// <see cref="TryParseInboxEntityIdToken"/>.
    /// </summary>
    internal static string InboxEntityIdToken(Guid entityId)
        => entityId.ToString("N");

    /// <summary>
    /// Maps a <c>?id=</c> token to its Guid, or returns <c>false</c> for a
    /// malformed token (anything other than 32 hex digits) or an empty <see cref="Guid"/>.
    /// </summary>
    internal static bool TryParseInboxEntityIdToken(string? token, out Guid entityId)
        => Guid.TryParseExact(token, "N", out entityId) && entityId != Guid.Empty;

    /// <summary>
    /// Builds the activation URI that opens the Inbox on the given tab,
    /// optionally scrolled to a specific row: <c>zensavex://inbox?tab=pr</c>,
    /// <c>zensavex://inbox?tab=tasks</c>, or
    /// <c>zensavex://inbox?tab=pr&amp;id=&lt;guid&gt;</c> when
    /// <paramref name="entityId"/> is non-null. The <c>?id=</c> token is
    /// omitted entirely when <paramref name="entityId"/> is null.
    /// </summary>
    internal static string BuildInboxActivationUri(InboxItemKind kind, Guid? entityId = null)
        => entityId is { } id
            ? $"{Scheme}://{InboxHost}?{InboxTabQueryKey}={InboxTabToken(kind)}&{InboxIdQueryKey}={InboxEntityIdToken(id)}"
            : $"{Scheme}://{InboxHost}?{InboxTabQueryKey}={InboxTabToken(kind)}";

    /// <summary>
    /// Extracts the requested Inbox tab from an activation URI, or returns
    /// <c>false</c> when the URI isn't an Inbox activation (wrong scheme,
    /// wrong host, or a missing or unrecognized <c>tab</c> token).
    /// </summary>
    internal static bool TryParseInboxTab(string? activationUri, out InboxItemKind kind)
        => TryParseInboxTab(activationUri, out kind, out _);

    /// <summary>
    /// Same as <see cref="TryParseInboxTab(string?, out InboxItemKind)"/>, but
    /// also surfaces the optional <c>?id=</c> row-scroll token when present
    /// and well-formed; <paramref name="entityId"/> is null otherwise.
    /// </summary>
    internal static bool TryParseInboxTab(string? activationUri, out InboxItemKind kind, out Guid? entityId)
    {
        // Defaults are set before any early return so the out values are defined on every failure
        // path.
        kind = InboxItemKind.Task;
        entityId = null;
        if (string.IsNullOrWhiteSpace(activationUri)) return false;
        if (!Uri.TryCreate(activationUri, UriKind.Absolute, out var uri)) return false;
        if (!string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(uri.Host, InboxHost, StringComparison.OrdinalIgnoreCase)) return false;

        // Only the tab decides success; a bad or missing id never fails the parse, it just leaves
        // entityId null.
        if (!TryReadQueryValue(uri.Query, InboxTabQueryKey, out var tabToken)
            || !TryParseInboxTabToken(tabToken, out kind)) return false;

        // Optional row-scroll token, ignored unless it parses cleanly.
        if (TryReadQueryValue(uri.Query, InboxIdQueryKey, out var idToken)
            && TryParseInboxEntityIdToken(idToken, out var parsedId))
        {
            entityId = parsedId;
        }
        return true;
    }

    private static bool TryReadQueryValue(string query, string key, out string value)
    {
        // Plain & and = parsing; the matched value is percent-decoded.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // Keys are matched case-sensitively and the first match wins, so "tab=pr&tab=tasks"
            // reads as pr.
            if (eq >= 0 && string.Equals(pair[..eq], key, StringComparison.Ordinal))
            {
                // Only the value is unescaped, so an escaped key such as "t%61b" never matches.
                value = Uri.UnescapeDataString(pair[(eq + 1)..]);
                return true;
            }
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Whether <paramref name="baseDir"/> (the process base directory) is inside
    /// a macOS <c>.app</c> bundle.
    /// </summary>
    internal static bool IsMacAppBundlePath(string baseDir)
    {
        if (string.IsNullOrEmpty(baseDir)) return false;
        // Normalize the trailing slash so a base directory ending in
        // "Contents/MacOS/" still matches.
        return baseDir.TrimEnd('/', '\\').EndsWith(".app/Contents/MacOS", StringComparison.Ordinal);
    }
}
