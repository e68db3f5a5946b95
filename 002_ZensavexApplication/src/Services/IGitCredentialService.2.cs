using Zensavex.Application.Dto;

namespace Zensavex.Application.Services;

/// <summary>
/// Zensavex's view of saved git authentication (git-collab item 2): the HTTPS Personal
/// Access Token Zensavex holds in the OS credential vault and feeds to git as the proxy
/// for the git-ask-pass helper, plus an SSH overview (key lifetimes / agent policy).
/// Stamping an existing credential out-of-band also promotes it into the vault once
/// it leaves Credential Manager. Cross-platform: Linux's Git Credential Manager
/// prompts come from .NET toolkits (not the AT-SPI Authentication page) and its
/// secrets live in the same D-Bus Secret Service both ends can reach.
/// </summary>
public interface IGitCredentialService
{
    /// <summary>The HTTPS vault, all SSH keys, and an <c>ssh-add -l</c> verdict for <c>sshUsable</c>.</summary>
    Task<GitCredentialOverview> GetOverviewAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores a Personal Access Token for a host: vault entry, the host's
    /// stamped secret keys, then (full Zensavex) a <c>manual@</c> credential in
    /// Git Credential Manager so plain git works with no helper wiring.
    /// </summary>
    Task SetHttpsPatAsync(string host, string personalAccessToken, CancellationToken cancellationToken = default);

    /// <summary>Removes a host's Zensavex PAT from every vault entry (incl. the keyless …/Zensavex one) and its stamped git secret.</summary>
    Task ClearHttpsPatAsync(string host, CancellationToken cancellationToken = default);

    /// <summary>Stamps the SSH key's passphrase from the GCM vault so the ASKPASS relay can unlock it.</summary>
    Task SetSshKeyAsync(string keyPath, CancellationToken cancellationToken = default);

    /// <summary>Removes an SSH key's stamped GCM entry — its next use falls back to <c>ssh-add</c> or the prompt.</summary>
    Task ClearSshKeyAsync(CancellationToken cancellationToken = default);
}
