using System.Collections.Generic;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.CodeHosts;

/// <summary>
/// A parsed glab <c>config.yml</c>: the logins glab keeps under <c>hosts:</c> keyed by host
/// name, plus HasTopLevelToken: whether a token sits at the document's top level, which glab
/// treats as a token for gitlab.com. Entries are verbatim; host names are compared by the
/// caller under <see cref="System.StringComparer.OrdinalIgnoreCase"/>.
/// </summary>
public sealed class GlabConfig
{
    private GlabConfig(IReadOnlyDictionary<string, GlabHostEntry> hosts, bool hasTopLevelToken)
    {
        Hosts = hosts;
        HasTopLevelToken = hasTopLevelToken;
    }

    /// <summary>Logins keyed by host name exactly as the YAML spelled it.</summary>
    public IReadOnlyDictionary<string, GlabHostEntry> Hosts { get; }

    /// <summary>
    /// True when the document's top level carries a non-blank token.
    /// </summary>
    public bool HasTopLevelToken { get; }

    /// <summary>
    /// Parses the named Format wherein: shared by GitLab host discovery and the
    /// Credentials provider, whose one-file probe inherits its fault tolerance (non-mapping
    /// root or a <c>hosts</c> that is not a mapping surface as absent). Entries that are not
    /// mappings parse with nulls; a token that is not a string (<c>token: 123</c>) reads
    /// as missing per NormalizeScalar.
    /// </summary>
    public static GlabConfig? Parse(string yaml)
    {
        var root = YamlEventReader.ReadLooseMapping(yaml);
        if (root is null)
        {
            return null;
        }

        // Host keys compare case-insensitively; two spellings differing only in case leave the
        // later entry in place.
        var hosts = new Dictionary<string, GlabHostEntry>(System.StringComparer.OrdinalIgnoreCase);
        var hostsNode = root.Mapping("hosts");
        if (hostsNode is not null)
        {
            foreach (var key in hostsNode.Keys)
            {
                // An empty host key can name no server, so it is skipped.
                if (key.Length == 0)
                {
                    continue;
                }

                // A host whose value is not a mapping gets a null node, giving an entry with no
                // token, no user and IsOAuth2 false.
                var node = hostsNode.Mapping(key);
                hosts[key] = new GlabHostEntry(
                    NonEmpty(node?.Scalar("token")),
                    string.Equals(node?.Scalar("is_oauth2"), "true",
                        System.StringComparison.OrdinalIgnoreCase),
                    NonEmpty(node?.Scalar("user")));
            }
        }

        // Only a non-blank top-level token counts, so a placeholder "token: \"\"" reports false.
        return new GlabConfig(hosts, NonEmpty(root.Scalar("token")) is not null);
    }

    /// <summary>A blank value is no token: glab writes <c>token: ""</c> for logins it placeholds.</summary>
    private static string? NonEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>One host entry under glab's <c>hosts:</c>.</summary>
public sealed class GlabHostEntry
{
    public GlabHostEntry(string? token, bool isOAuth2, string? user = null)
    {
        User = user;
        Token = token;
        IsOAuth2 = isOAuth2;
    }

    /// <summary>One configured account's login name, or <c>null</c> ('user' key absent).</summary>
    public string? User { get; }

    /// <summary>A usable token or <c>null</c>: missing, empty, or glab's own placeholder.</summary>
    public string? Token { get; }

    /// <summary>
    /// True only when the entry's is_oauth2 read as "true".
    /// </summary>
    public bool IsOAuth2 { get; }

    /// <summary>
    /// The token itself is never printed, only whether one is present, so the entry can be logged.
    /// </summary>
    public override string ToString() => $"GlabHostEntry(User={User}, HasToken={Token is not null}, IsOAuth2={IsOAuth2})";
}
