using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services;

/// <summary>
/// Pure host-based guess at a Jira deployment kind, for the connect dialog's
/// PAT-type pre-select. No I/O: a hint only, and the user can always override
/// it, since a custom domain can front either product.
/// </summary>
public static class JiraDeploymentHint
{
    private const string CloudHostSuffix = ".atlassian.net";

    /// <summary>
    /// Classifies <paramref name="siteUrl"/> by host. A blank or unparsable
    /// value returns <see langword="null"/> so the dialog keeps its current
    /// selection; hosts whose shape is unknown default to
    /// <see cref="JiraDeploymentKind.SelfHosted"/>.
    /// </summary>
    public static JiraDeploymentKind? FromHost(string? siteUrl)
    {
        if (string.IsNullOrWhiteSpace(siteUrl))
        {
            return null;
        }

        var text = siteUrl.Trim();
        // A bare host such as "example.atlassian.net" would not parse as an absolute URI, so a
        // scheme is supplied first.
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text;
        }

        // Non-web schemes and empty hosts are treated as unparsable, leaving the dialog's
        // selection unchanged.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
            uri.Host.Length == 0)
        {
            return null;
        }

        // Contains rather than EndsWith, so any host with the suffix anywhere in it counts as
        // Cloud.
        return uri.Host.Contains(CloudHostSuffix, StringComparison.OrdinalIgnoreCase)
            ? JiraDeploymentKind.Cloud
            : JiraDeploymentKind.SelfHosted;
    }
}
