using System.Linq;
using System.Text.Json;

namespace Zensavex.App.Services.Mcp;

/// <summary>
/// <para>
/// Secret-safe projection of MCP configuration (Story 6.1). Everything the inspector may show
/// passes through here: <see cref="CommandName(string?)"/> and <see cref="UrlHost"/> keep only what
/// identifies a server without leaking secrets, and <see cref="KeysOf"/> lists variable NAMES
/// only — values are never read past presence.
/// </para>
/// <para>
/// Redaction is precautionary: real <c>~/.claude.json</c> entries carry env values, header
/// values and bearer-bearing URLs, and an MCP command's args are env substitutions. The
/// rule is that no code path copies a value it did not also reduce to a boolean presence
/// flag.
/// </para>
/// </summary>
internal static class McpRedaction {

    /// <summary>Command-name reach cap — a pathological executable name must not blow the card layout.</summary>
    const int MaxCommandLength = 64;

    /// <summary>Maximum env-key names retained per server — bounds the projection against pathological configs.</summary>
    const int MaxKeys = 50;

    /// <summary>
    /// First whitespace-delimited token of a command string, basename-only (text before the
    /// last <c>/</c> or <c>\</c>) and length-capped; <c>…</c> suffix when the source command
    /// had arguments beyond the executable. <c>null</c> for a blank command.
    /// </summary>
    public static string? CommandName(string? command) {
        if (string.IsNullOrWhiteSpace(command)) return null;
        // Only spaces and tabs split the command, so a path containing a space is cut at that
        // space; the ellipsis then marks the rest as dropped.
        var firstToken = command.Trim();
        var whitespace = firstToken.IndexOfAny(new[] { ' ', '\t' });
        var hasMoreTokens = whitespace >= 0;
        var token = hasMoreTokens ? firstToken[..whitespace] : firstToken;

        // The last separator of either kind wins, so "C:\tools/bin\node.exe" yields "node.exe" on
        // any OS.
        var slash = token.LastIndexOfAny(new[] { '/', '\\' });
        var name = slash >= 0 ? token[(slash + 1)..] : token;
        // A token ending in a separator (e.g. "/usr/bin/") leaves an empty basename, reported like
        // a blank command.
        if (name.Length == 0) return null;
        // The cap applies before the " …" suffix, so the longest result is 64 characters plus two.
        if (name.Length > MaxCommandLength) name = name[..MaxCommandLength];

        return hasMoreTokens ? $"{name} …" : name;
    }

    /// <summary>
    /// Basename-only projection of a pre-tokenized MCP <c>command</c> (the Codex/OpenCode
    /// source shape, where the command is a JSON array rather than one shell string): the
    /// last <c>/</c> or <c>\</c> segment of the FIRST element, length-capped — never the
    /// argument elements. <c>null</c> when there is no first element (absent/empty command).
    /// </summary>
    public static string? CommandName(System.Collections.Generic.IReadOnlyList<string>? command) {
        // Only element zero is inspected; a blank first element hides the whole command even if
        // later elements exist.
        if (command is not { Count: > 0 } || string.IsNullOrWhiteSpace(command[0])) return null;
        var token = command[0].Trim();
        var slash = token.LastIndexOfAny(new[] { '/', '\\' });
        var name = slash >= 0 ? token[(slash + 1)..] : token;
        if (name.Length == 0) return null;
        // No ellipsis here, unlike the string overload: argument elements are dropped silently.
        return name.Length > MaxCommandLength ? name[..MaxCommandLength] : name;
    }

    /// <summary>
    /// The reachable host of an HTTP endpoint — scheme://host[:port], never the path, query
    /// (whose tokens carry secrets) or userinfo. Environment-templated URLs (<c>${VAR}</c> /
    /// <c>{env:VAR}</c>) surface as <c>‹templated›</c> rather than leaking the variable name.
    /// </summary>
    public static string? UrlHost(string? url) {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var trimmed = url.Trim();
        // The template check runs before parsing, so even a well-formed URL with a placeholder in
        // its query is reported only as templated.
        if (trimmed.Contains("${", System.StringComparison.Ordinal) ||
            trimmed.Contains("{env:", System.StringComparison.Ordinal)) {
            return "‹templated›";
        }
        if (!System.Uri.TryCreate(trimmed, System.UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host)) {
            return "‹unparsed›";
        }
        // IPv6 literals: Uri.Host is the bare address without brackets, so restore them
        // (a raw IPv6 host is invalid in an authority and the reader would mis-split it).
        var host = uri.HostNameType == System.UriHostNameType.IPv6
            ? "[" + uri.IdnHost.Trim('[', ']') + "]"
            : uri.IdnHost;
        return uri.IsDefaultPort ? $"{uri.Scheme}://{host}" : $"{uri.Scheme}://{host}:{uri.Port}";
    }

    /// <summary>
    /// Sorted ordinal, de-duplicated, bounded name list of a string-valued JSON object
    /// (e.g. <c>env</c>, <c>environment</c>, <c>headers</c>) — VALUES ARE NEVER READ, so a
    /// maliciously large value object cannot leak through this. Non-object →
    /// <c>Array.Empty&lt;string&gt;()</c>.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> KeysOf(JsonElement element) {
        if (element.ValueKind != JsonValueKind.Object) return System.Array.Empty<string>();
        // Only property names are enumerated; duplicate JSON keys collapse in Cap.
        return Cap(element.EnumerateObject().Select(p => p.Name));
    }

    /// <summary>
    /// Sorted ordinal, de-duplicated, non-empty, bounded (<see cref="MaxKeys"/>) name list from
    /// a projection's key names.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Cap(System.Collections.Generic.IEnumerable<string> keys)
        => keys.Where(k => !string.IsNullOrEmpty(k))
               .Distinct(System.StringComparer.Ordinal)
               .OrderBy(k => k, System.StringComparer.Ordinal)
               .Take(MaxKeys)
               .ToList();
}
