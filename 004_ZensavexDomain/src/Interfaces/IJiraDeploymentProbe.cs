using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Detection runs without credentials, so it can run before any account exists.
/// </summary>
public interface IJiraDeploymentProbe
{
    /// <summary>
    /// Asks <c>GET {subdomain}/rest/api/2/serverInfo</c> without credentials.
    /// No record means the host left no answer: unreachable, timed out, or
    /// something that is not Jira at all — a name that resolves is not a
    /// site. Returns the detected kind on a reachable Jira instance.
    /// </summary>
    Task<JiraDeploymentKind?> DetectAsync(string siteUrl, CancellationToken cancellationToken = default);
}
