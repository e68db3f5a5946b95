using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Correlation-key construction and the recognition of issue keys.
/// </summary>
public static partial class RunKeys
{
    public const string DefaultJiraConnection = "jira";

    public static string Jira(string connection, string issueKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(issueKey);
        // A blank connection falls back to the default alias, so jira:jira:ABC-1 is the key for an
        // issue with no connection named.
        var alias = string.IsNullOrWhiteSpace(connection) ? DefaultJiraConnection : connection.Trim();
        // The issue is upper-cased so abc-1 and ABC-1 make the same key; the alias keeps its case.
        return $"jira:{alias}:{issueKey.Trim().ToUpperInvariant()}";
    }

    public static string Workflow(string workflowId, string value) => $"wf:{workflowId}:{value.Trim()}";

    /// <summary>The dedupe key of a Zensavex server delivery: the issuer's id and the delivery id.</summary>
    public static string Server(string issuerId, string deliveryId) => $"server:{issuerId}:{deliveryId}";

    public static bool IsIssueKey(string? text) => text is not null && IssueKeyPattern().IsMatch(text.Trim());

    /// <summary>
    /// The issue a correlation key names — the part after its last colon, upper-cased — or <c>null</c> when it does not
    /// name one.
    /// </summary>
    public static string? IssueKeyOf(string? correlation)
    {
        if (string.IsNullOrWhiteSpace(correlation)) return null;
        var key = correlation.Trim();
        // With no colon, LastIndexOf gives -1, so the whole key is tested; for example wf:x:abc-12
        // yields ABC-12.
        var part = key[(key.LastIndexOf(':') + 1)..];
        return IsIssueKey(part) ? part.ToUpperInvariant() : null;
    }

    /// <summary>
    /// The connection alias a <c>jira:{alias}:{issue}</c> correlation key names, or <c>null</c> when the key is not a
    /// Jira claim with an alias — the alias precedes the issue in the key so it can be recovered by splitting at the
    /// last colon.
    /// </summary>
    public static string? JiraConnectionOf(string? key)
    {
        if (key is null || !key.StartsWith("jira:", StringComparison.OrdinalIgnoreCase)) return null;
        var body = key["jira:".Length..];
        var separator = body.LastIndexOf(':');
        // A separator at index 0 means an empty alias, which is treated as no alias.
        return separator <= 0 ? null : body[..separator];
    }

    // A letter, then letters, digits or underscores, a hyphen and a number, in either case because natural language
    // and branch names omit the capitals.
    [GeneratedRegex(@"\A[A-Za-z][A-Za-z0-9_]*-[0-9]+\z", RegexOptions.CultureInvariant)]
    private static partial Regex IssueKeyPattern();
}
