/*
 * Reports and changes how Git signs in: the global credential helper, the SSH key set through
 * core.sshCommand, and per-host HTTPS tokens kept in ICredentialStore. Host lists are built from
 * the remotes JSON of every repository in the database, and the same lowercased host name links
 * list entries to store keys. Git config is read with one regexp listing and resolved with
 * GitConfigLookup.LastValue, and writes go to global config.
 */
namespace Zensavex.Application.Services;

using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;

/// <inheritdoc />
public class GitCredentialService : IGitCredentialService
{
    private const string CredentialHelperKey = "credential.helper";
    private const string SshCommandKey = "core.sshCommand";

    /// <summary>One combined-regexp read covers both keys the Advanced section shows.</summary>
    private const string CredentialKeysRegexp = @"^(credential\.helper|core\.sshcommand)$";

    /// <summary>All entries for the helper key, for the multi-helper warning.</summary>
    private const string CredentialHelperRegexp = @"^credential\.helper$";

    private readonly ZensavexDbContext _db;
    private readonly ICredentialStore _store;
    private readonly IGitConfig _git;

    /// <summary>Creates the service over the database, secret store, and Git config access.</summary>
    public GitCredentialService(ZensavexDbContext db, ICredentialStore store, IGitConfig git)
    {
        _db = db;
        _store = store;
        _git = git;
    }

    public async Task<GitCredentialOverview> GetOverviewAsync(
        CancellationToken cancellationToken = default)
    {
        var entries = await _git.ListConfigAsync(
            repoPath: null!,
            regexp: CredentialKeysRegexp,
            cancellationToken: cancellationToken);

        // Every helper value across scopes is kept in source order next to the effective one, so a
        // caller can see when more than one is configured.
        var helperValues = entries
            .Where(entry => string.Equals(
                entry.Key, CredentialHelperKey, StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Value)
            .ToList();

        var helper = GitConfigLookup.LastValue(entries, CredentialHelperKey);
        var sshCommand = GitConfigLookup.LastValue(entries, SshCommandKey);
        var sshKeyPath = ExtractSshKeyPath(sshCommand);

        var hostsWithTokens = await ListHttpsHostsAsync(cancellationToken);
        return new GitCredentialOverview(helper, helperValues, sshKeyPath, hostsWithTokens);
    }

    public async Task<IReadOnlyList<string>> GetStoredHttpsTokenHostsAsync(CancellationToken cancellationToken = default)
    {
        var stored = new List<string>();
        foreach (var remote in await ListHttpsHostsAsync(cancellationToken))
        {
            // A host counts as stored only when the store returns a non-empty value for its key;
            // null or empty results are left out.
            if (await _store.GetAsync(BuildHttpsRef(remote.Host), cancellationToken) is { Length: > 0 })
                stored.Add(remote.Host);
        }

        return stored;
    }

    public async Task SetCredentialHelperAsync(
        string? helper, CancellationToken cancellationToken = default)
    {
        var entries = await _git.ListConfigAsync(
            repoPath: null!, regexp: CredentialHelperRegexp, cancellationToken: cancellationToken);
        // When the listing holds more than one credential.helper entry, the change is refused and
        // nothing is written. A single entry or none lets the global value be set.
        if (entries.Count > 1)
        {
            throw new InvalidOperationException(
                "Git has more than one password store set (credential.helper). "
                + "Change it in Settings › Git › Advanced.");
        }

        // A blank helper is sent as null, and any other value is trimmed.
        await _git.SetGlobalConfigAsync(
            CredentialHelperKey,
            string.IsNullOrWhiteSpace(helper) ? null : helper.Trim(),
            cancellationToken);
    }

    private async Task<IReadOnlyList<HttpsRemoteHost>> ListHttpsHostsAsync(CancellationToken cancellationToken)
    {
        var remotesJsonList = await _db.Repositories
            .AsNoTracking()
            .Select(r => r.RemotesJson)
            .ToListAsync(cancellationToken);

        // Hosts are grouped with ordinal comparison, which works because TryGetHttpsHost has
        // already lowercased them. For example, three remotes on one host across two repositories
        // give one entry with a count of 3 and the first URL seen as its example.
        var byHost = new Dictionary<string, (string ExampleUrl, int RemoteCount)>(StringComparer.Ordinal);
        foreach (var remotesJson in remotesJsonList)
        {
            foreach (var remote in RemotesJsonHelper.Deserialize(remotesJson))
            {
                if (!TryGetHttpsHost(remote.FetchUrl, out var host))
                    continue;

                if (byHost.TryGetValue(host, out var current))
                    byHost[host] = (current.ExampleUrl, current.RemoteCount + 1);
                else
                    byHost[host] = (remote.FetchUrl, 1);
            }
        }

        return byHost
            .OrderBy(h => h.Key, StringComparer.Ordinal)
            .Select(h => new HttpsRemoteHost(h.Key, h.Value.ExampleUrl, h.Value.RemoteCount))
            .ToList();
    }

    public Task ClearHttpsPatAsync(string host, CancellationToken cancellationToken = default)
    {
        // Trimming and lowercasing produce the same key form the host list uses, so a host typed
        // with capitals or spaces still reaches its stored token.
        var normalized = NormalizeHost(host);
        return _store.DeleteAsync(BuildHttpsRef(normalized), cancellationToken);
    }

    public Task SetSshKeyAsync(string keyPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(keyPath))
        {
            throw new ArgumentException(
                "Choose an SSH key in Settings › Git › Global sign-in defaults.", nameof(keyPath));
        }

        // The path is trimmed and wrapped in double quotes, the form ExtractSshKeyPath reads back,
        // so a path with spaces survives the round trip.
        var command = $"ssh -i \"{keyPath.Trim()}\"";
        return _git.SetGlobalConfigAsync(SshCommandKey, command, cancellationToken);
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

    private static string? ExtractSshKeyPath(string? sshCommand)
    {
        if (string.IsNullOrWhiteSpace(sshCommand))
            return null;

        var trimmed = sshCommand.Trim();
        // Finds the first -i in the command. With no -i, or nothing after it, the whole trimmed
        // command is returned as the key path.
        var keyIndex = trimmed.IndexOf("-i", StringComparison.Ordinal);
        if (keyIndex < 0)
            return trimmed;

        var afterFlag = trimmed[(keyIndex + 2)..].TrimStart();
        if (afterFlag.Length == 0)
            return trimmed;

        // A quoted path runs to the next quote, so ssh -i "/home/me/my key" gives /home/me/my key,
        // and a missing closing quote falls back to the whole command. An unquoted path ends at
        // the next space, so ssh -i ~/.ssh/id -o X gives ~/.ssh/id.
        if (afterFlag[0] == '"')
        {
            var closingQuote = afterFlag.IndexOf('"', 1);
            return closingQuote > 0 ? afterFlag[1..closingQuote] : trimmed;
        }

        var endIndex = afterFlag.IndexOf(' ', StringComparison.Ordinal);
        return endIndex >= 0 ? afterFlag[..endIndex] : afterFlag;
    }
}
