using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

/// <summary>
/// Git HTTPS PAT (per host) and SSH key (global config), backed by the credential store and
/// <see cref="IGitConfig"/>.
/// </summary>
public class GitCredentialService : IGitCredentialService
{
    private const string CredentialHelperKey = "credential.helper";
    private const string SshCommandKey = "core.sshCommand";
    /// <summary>
    /// This anchored pattern matches exactly the two keys that GetOverviewAsync reads. LastValue
    /// compares keys case-insensitively, so core.sshCommand still matches the lowercase spelling
    /// here.
    /// </summary>
    private const string CredentialKeysRegexp = @"^(credential\.helper|core\.sshcommand)$";

    private readonly ZensavexDbContext _db;
    private readonly ICredentialStore _store;
    private readonly IGitConfig _git;

    public GitCredentialService(ZensavexDbContext db, ICredentialStore store, IGitConfig git)
    {
        _db = db;
        _store = store;
        _git = git;
    }

    public async Task<GitCredentialOverview> GetOverviewAsync(CancellationToken cancellationToken = default)
    {
        var config = await _git.ListConfigAsync(null, CredentialKeysRegexp, cancellationToken);
        var helper = GitConfigLookup.LastValue(config, CredentialHelperKey);
        var sshCommand = GitConfigLookup.LastValue(config, SshCommandKey);
        var sshKeyPath = ExtractSshKeyPath(sshCommand);

        var repoJsons = await _db.Repositories
            .AsNoTracking()
            .Select(r => r.RemotesJson)
            .ToListAsync(cancellationToken);

        var byHost = new Dictionary<string, (string Sample, int Count)>(StringComparer.Ordinal);
        foreach (var json in repoJsons)
        {
            foreach (var remote in RemotesJsonHelper.Deserialize(json))
            {
                if (!TryGetHttpsHost(remote.FetchUrl, out var host))
                    continue;
                if (byHost.TryGetValue(host, out var existing))
                    byHost[host] = (existing.Sample, existing.Count + 1);
                else
                    byHost[host] = (remote.FetchUrl, 1);
            }
        }

        var httpsRemotes = new List<HttpsRemoteCredential>();
        // Hosts are sorted ordinally so the list order is stable. One store lookup per host only
        // decides whether a non-empty token exists; the token itself is not returned.
        foreach (var host in byHost.Keys.OrderBy(h => h, StringComparer.Ordinal))
        {
            var (sampleUrl, count) = byHost[host];
            var pat = await _store.GetAsync(BuildHttpsRef(host), cancellationToken);
            httpsRemotes.Add(new HttpsRemoteCredential(host, sampleUrl, count, !string.IsNullOrEmpty(pat)));
        }

        return new GitCredentialOverview(helper, sshKeyPath, httpsRemotes);
    }

    public Task SetHttpsPatAsync(string host, string personalAccessToken, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeHost(host);
        if (string.IsNullOrWhiteSpace(personalAccessToken))
            throw new ArgumentException("Enter a personal access token in Settings > Git > Authentication.", nameof(personalAccessToken));
        return _store.SetAsync(BuildHttpsRef(normalized), personalAccessToken.Trim(), cancellationToken);
    }

    public Task ClearHttpsPatAsync(string host, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeHost(host);
        return _store.DeleteAsync(BuildHttpsRef(normalized), cancellationToken);
    }

    public Task SetSshKeyAsync(string keyPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(keyPath))
            throw new ArgumentException("Choose an SSH key in Settings > Git > Authentication.", nameof(keyPath));
        // Rejecting double quotes, backticks and dollar signs keeps the path from ending the
        // double quotes it is wrapped in below, or from being expanded inside them by a shell.
        if (keyPath.IndexOfAny(['"', '`', '$']) >= 0)
            throw new ArgumentException("The SSH key path contains characters that are not allowed.", nameof(keyPath));

        var sshCommand = $"ssh -i \"{keyPath.Trim()}\"";
        return _git.SetGlobalConfigAsync(SshCommandKey, sshCommand, cancellationToken);
    }

    public Task ClearSshKeyAsync(CancellationToken cancellationToken = default)
    {
        return _git.SetGlobalConfigAsync(SshCommandKey, null, cancellationToken);
    }

    private static string NormalizeHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new ArgumentException("Host must not be empty.", nameof(host));
        return host.Trim().ToLowerInvariant();
    }

    private static string BuildHttpsRef(string host) => $"zensavex/https/{host}";

    private static bool TryGetHttpsHost(string fetchUrl, out string host)
    {
        host = string.Empty;
        if (string.IsNullOrWhiteSpace(fetchUrl))
            return false;
        if (!Uri.TryCreate(fetchUrl, UriKind.Absolute, out var uri))
            return false;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return false;
        if (string.IsNullOrEmpty(uri.Host))
            return false;
        host = uri.Host.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// This reverses the format SetSshKeyAsync writes. For ssh -i "C:\keys\id" it returns
    /// C:\keys\id, and for ssh -i ~/.ssh/id -o X it returns ~/.ssh/id. When no -i is found, no path
    /// follows it, or the closing quote is missing, it returns the whole trimmed command instead.
    /// </summary>
    private static string? ExtractSshKeyPath(string? sshCommand)
    {
        if (string.IsNullOrWhiteSpace(sshCommand))
            return null;

        var trimmed = sshCommand.Trim();
        var iIndex = trimmed.IndexOf("-i", StringComparison.Ordinal);
        if (iIndex < 0)
            return trimmed;

        var after = trimmed[(iIndex + 2)..].TrimStart();
        if (after.Length == 0)
            return trimmed;

        if (after[0] == '"')
        {
            var end = after.IndexOf('"', 1);
            if (end <= 0)
                return trimmed;
            return after[1..end];
        }

        // Unquoted path up to next whitespace
        var space = after.IndexOf(' ', StringComparison.Ordinal);
        return space < 0 ? after : after[..space];
    }
}
