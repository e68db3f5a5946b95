/*
 * Builds and parses the custom-scheme URIs that bring the app forward from a notification: a
 * waiting form that carries an escaped worktree path, and an inbox form that carries a tab token
 * and an optional GUID id. Each Build method pairs with a TryParse method, and both sides read the
 * same scheme, host, key and token constants, so changing one constant changes both the URIs that
 * are emitted and the URIs that are accepted. The parsers reject bad input by returning false with
 * empty or default outputs. IsMacAppBundlePath is a separate check on a folder string.
 */
using System;
using Zensavex.Application.Services;

namespace Zensavex.App.Services;

/// <summary>
/// Desktop handoff from an agent run-end notification back to Zensavex.
/// </summary>
internal static class NotificationActivation
{
    internal const string Scheme = "zensavex";
    private const string WaitingPrefix = Scheme + "://waiting?worktree=";
    private const string WaitingQueryKey = "worktree=";

    /// <summary>Host of the inbox wake-up URL.</summary>
    internal const string InboxHost = "inbox";

    /// <summary>Selects the PR tab on <c>zensavex://inbox?tab=pr</c>.</summary>
    internal const string InboxTabPr = "pr";

    /// <summary>Selects the Tasks tab on <c>zensavex://inbox?tab=tasks</c>.</summary>
    internal const string InboxTabTasks = "tasks";

    private const string InboxTabQueryKey = "tab";

    /// <summary>
    /// Optional entity id on <c>zensavex://inbox</c>.
    /// </summary>
    private const string InboxIdQueryKey = "id";

    internal static string BuildWorktreeActivationUri(string worktreePath) =>
        WaitingPrefix + Uri.EscapeDataString(worktreePath ?? string.Empty);

    internal static bool TryParseWorktreePath(string? activationUri, out string worktreePath)
    {
        worktreePath = string.Empty;
        if (string.IsNullOrWhiteSpace(activationUri))
        {
            return false;
        }

        if (!Uri.TryCreate(activationUri, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The worktree path is read from the query, never from Host, which loses case.
        var query = uri.Query;
        // Ordinal search for the first "worktree=" anywhere in the query string. The host part of
        // the URI is not examined.
        var queryStart = query.IndexOf(WaitingQueryKey, StringComparison.Ordinal);
        if (queryStart < 0)
        {
            return false;
        }

        // The value runs from just after the key up to the next '&', or to the end of the query.
        var remainder = query[(queryStart + WaitingQueryKey.Length)..];
        var nextAmp = remainder.IndexOf('&');
        if (nextAmp >= 0)
        {
            remainder = remainder[..nextAmp];
        }

        worktreePath = Uri.UnescapeDataString(remainder);
        // An empty value still returns false, even though the scheme and key matched.
        return worktreePath.Length > 0;
    }

    /// <summary>
    /// Token carried by an inbox wake-up URL for the given item kind.
    /// </summary>
    internal static string InboxTabToken(InboxItemKind kind) => kind switch
    {
        InboxItemKind.Task => InboxTabTasks,
        _ => InboxTabPr,
    };

    internal static bool TryParseInboxTabToken(string token, out InboxItemKind kind)
    {
        // The match is exact and case-sensitive, so "Tasks" or "PR" is rejected.
        switch (token)
        {
            case InboxTabTasks:
                kind = InboxItemKind.Task;
                return true;
            case InboxTabPr:
                kind = InboxItemKind.PullRequest;
                return true;
            default:
                kind = default;
                return false;
        }
    }

    /// <summary>
    /// Entity ids travel as bare <c>N</c>-format GUID text.
    /// </summary>
    internal static string InboxEntityIdToken(Guid entityId) => entityId.ToString("N");

    /// <summary>
    /// Accepts only 32 hex digits with no hyphens or braces. The empty GUID is also rejected.
    /// </summary>
    internal static bool TryParseInboxEntityIdToken(string token, out Guid entityId) =>
        Guid.TryParseExact(token, "N", out entityId) && entityId != Guid.Empty;

    internal static string BuildInboxActivationUri(InboxItemKind kind, Guid? entityId = null) =>
        entityId is { } id
            ? Scheme + "://" + InboxHost + "?" + InboxTabQueryKey + "=" + InboxTabToken(kind) + "&" + InboxIdQueryKey + "=" + InboxEntityIdToken(id)
            : Scheme + "://" + InboxHost + "?" + InboxTabQueryKey + "=" + InboxTabToken(kind);

    internal static bool TryParseInboxTab(string? activationUri, out InboxItemKind kind) =>
        TryParseInboxTab(activationUri, out kind, out _);

    /// <summary>
    /// Parses a <c>zensavex://inbox?tab=&amp;id=</c> wake-up URL. <paramref name="entityId"/> is
    /// null for the plain tab-only form.
    /// </summary>
    internal static bool TryParseInboxTab(string? activationUri, out InboxItemKind kind, out Guid? entityId)
    {
        kind = default;
        entityId = null;
        if (string.IsNullOrWhiteSpace(activationUri))
        {
            return false;
        }

        if (!Uri.TryCreate(activationUri, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The host comparison ignores case, but the tab and id tokens are still matched
        // case-sensitively further down.
        if (!string.Equals(uri.Host, InboxHost, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var query = uri.Query;
        // The tab is required. A missing or unknown tab returns false, and kind is left at its
        // default.
        if (!TryReadQueryValue(query, InboxTabQueryKey, out var token)
            || !TryParseInboxTabToken(token, out kind))
        {
            return false;
        }

        // The id is optional. A malformed id leaves entityId null and the method still returns
        // true.
        if (TryReadQueryValue(query, InboxIdQueryKey, out var idToken)
            && TryParseInboxEntityIdToken(idToken, out var parsedId))
        {
            entityId = parsedId;
        }

        return true;
    }

    private static bool TryReadQueryValue(string query, string key, out string value)
    {
        var targetPrefix = key + "=";
        // The first segment whose name matches wins. Because the key is matched with its "=",
        // "table=" is never taken for "tab".
        foreach (var segment in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment.StartsWith(targetPrefix, StringComparison.Ordinal))
            {
                value = Uri.UnescapeDataString(segment[targetPrefix.Length..]);
                return true;
            }
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Whether <paramref name="baseDir"/> is the executable folder inside a macOS
    /// <c>.app</c> bundle.
    /// </summary>
    internal static bool IsMacAppBundlePath(string? baseDir)
    {
        if (string.IsNullOrEmpty(baseDir))
        {
            return false;
        }

        // Trailing slashes or backslashes are trimmed first, so
        // "/Applications/X.app/Contents/MacOS/" matches. The comparison is ordinal, so case must
        // match exactly.
        var normalized = baseDir.TrimEnd('/', '\\');
        return normalized.EndsWith(".app/Contents/MacOS", StringComparison.Ordinal);
    }
}
