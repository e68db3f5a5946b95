using System;
using System.Linq;
using Zensavex.Application.Dto;

namespace Zensavex.Application.Services.CodeHosts;

/// <summary>
/// Which URL a one-off sheet clone defaults to, given what the descriptor already knows about
/// each transport and what the machine has set up. HTTPS and SSH reach separately; whichever one
/// works wins even against a stored SSH key, so a machine with no key still clones a public
/// HTTPS remote, and one whose only key is known gets SSH. With both or neither known, the
/// machine decides: an HTTPS host whose lineage already has a saved PAT, then the presence of
/// a credential helper or an SSH key. With nothing to decide from, HTTPS: it works as soon as
/// the account's credentials are connected.
/// </summary>
public static class CloneTransportDefaults
{
    /// <summary>
    /// <paramref name="overview"/> nullable means no host is being credential-probed, as for
    /// custom Git URLs such as plain <c>git@host:owner/repo.git</c>;
    /// <paramref name="hasHttps"/>/<paramref name="hasSsh"/> are a reachability-style probe of
    /// each transport (e.g. OptionalString / ssh BatchMode), when available.
    /// </summary>
    public static CloneTransport Choose(
        GitCredentialOverview? overview,
        string? host,
        bool hasHttps,
        bool hasSsh)
    {
        // When exactly one transport probed reachable, it wins before any stored setup is
        // consulted.
        if (hasHttps != hasSsh)
        {
            return hasHttps ? CloneTransport.Https : CloneTransport.Ssh;
        }

        // Without an overview there is no machine setup to weigh, so HTTPS is the default.
        if (overview is null)
        {
            return CloneTransport.Https;
        }

        // Host matching ignores case, so "GitLab.example" and "gitlab.example" are the same saved
        // host.
        if (!string.IsNullOrWhiteSpace(host) &&
            overview.HttpsHosts.Any(h =>
                string.Equals(h.Host, host, StringComparison.OrdinalIgnoreCase)))
        {
            return CloneTransport.Https;
        }

        // A credential helper is checked before an SSH key, so a machine with both defaults to
        // HTTPS.
        if (!string.IsNullOrWhiteSpace(overview.CredentialHelper))
        {
            return CloneTransport.Https;
        }

        if (!string.IsNullOrWhiteSpace(overview.SshKeyPath))
        {
            return CloneTransport.Ssh;
        }

        return CloneTransport.Https;
    }
}
