using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Services.Accounts;

/// <summary>What <c>jira-cli</c> itself is connected to, read from its own <c>config.yml</c>.</summary>
/// <remarks>
/// <para>
/// Pulling is wired to it from two angles. It is self-configuring
/// (<see cref="LinkedCredentialLocator.Sources.JiraCli"/>) so that a Jira that already lives on the machine is not entered twice, and it
/// links a Jira account that is already known, which is where credential links are wired at all
/// (<c>LinkCredentialTarget</c>): a credential stays behind its locator rather than being copied, so a
/// pull only records a fresh token when jira-cli has handed one over.
/// </para>
/// <para>
/// Mutation is deliberately not wired: <c>jira issue move</c> only transitions an issue to a state that
/// the current transition screen allows, and resolution is a separate command, so a Zensavex status has no
/// faithful mapping onto it and what it writes would not match what it writes for every other provider.
/// </para>
/// <para>
/// The file is plain <c>config-&lt;profile&gt;.yml</c> (the upstream name is
/// <c>$XDG_CONFIG_HOME/.jira/.config.yml</c>) and is not encrypted, so it is read directly. It holds no
/// secret (the token is in the keyring) and the same file is read by the <c>toggl</c> provider, which
/// is why this does not go through the provider registry.
/// </para>
/// </remarks>
public sealed record JiraCliConfig(
    string Server,
    string Login,
    bool IsCloud,
    JiraCliAuth Auth)
{
    /// <summary>
    /// Reads the fields Zensavex acts on.
    /// </summary>
    /// <remarks>
    /// Loose, because the file is written for a human and is not machine input (Jira itself is xml-or-yaml
    /// even where jira-cli writes yaml). A bare YAML scalar is read the way a person writes it, so
    /// <c>login: someone@example.com</c> is the address and <c>server: 42</c> is a server that cannot be reached.
    /// </remarks>
    public static JiraCliConfig? Parse(string yaml)
    {
        // A null result covers any text that is not a mapping at all, so callers cannot tell an
        // unreadable file from one missing a field.
        YamlLooseMapping? node = YamlEventReader.ReadLooseMapping(yaml);
        if (node is null)
        {
            // One the parser cannot classify at all, which is not what an absent or empty file is.
            return null;
        }

        string? server = node.Scalar("server")?.Trim().TrimEnd('/');
        string? login = node.Scalar("login")?.Trim();
        // Both fields are required and the server must be an absolute http or https address;
        // anything else, such as a bare host name without a scheme, makes the whole file unusable.
        if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(login)
            || !Uri.TryCreate(server, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            return null;
        }

        // Only an explicit "local" marks a self-hosted install; a missing or unrecognised value is
        // treated as cloud.
        bool isCloud = !string.Equals(node.Scalar("installation")?.Trim(), "local", StringComparison.OrdinalIgnoreCase);

        // An absent or blank auth type counts as basic, matching a file that never set one; any
        // unknown value falls to Other, which IsUsable never accepts.
        JiraCliAuth auth = node.Scalar("auth_type")?.Trim().ToLowerInvariant() switch
        {
            null or "" or "basic" => JiraCliAuth.Basic,
            "bearer" => JiraCliAuth.Bearer,
            _ => JiraCliAuth.Other,
        };

        // Server and login are stored trimmed, so later comparisons need not trim again.
        return new JiraCliConfig(server, login, isCloud, auth);
    }

    /// <summary>Whether there is enough here, and with a scheme Zensavex supports, to link from.</summary>
    public bool IsUsable => IsCloud ? Auth == JiraCliAuth.Basic : Auth == JiraCliAuth.Bearer;
}
