/*
 * Lists the code-host accounts and streams one account's remote repositories, pairing each with
 * the id of a matching local repository. StreamAsync first resolves the account's provider context
 * and picks the catalog registered for that provider kind. It then builds a lookup of active local
 * repositories keyed by host identity and yields catalog entries until the listing ends or 1000
 * have been yielded. Failures while advancing the catalog, other than cancellation, are classified
 * and rethrown as RemoteRepositoryListException with user-facing text. Because StreamAsync is an
 * async iterator, none of this runs until the caller first advances it.
 */
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.CodeHosts;

/// <summary>
/// Lists the code-host accounts and streams one account's remote repositories,
/// marking the ones that already exist locally.
/// </summary>
internal sealed class RemoteRepositoryService(
    IIntegrationAccountService accounts,
    IProviderContextResolver contexts,
    IEnumerable<IProviderRepositoryCatalog> catalogs,
    IProviderFailureClassifier failures,
    IRepoService repos,
    ILogger<RemoteRepositoryService>? logger = null) : IRemoteRepositoryService
{
    private readonly IIntegrationAccountService _accounts = accounts;
    private readonly IProviderContextResolver _contexts = contexts;
    private readonly IEnumerable<IProviderRepositoryCatalog> _catalogs = catalogs;
    private readonly IProviderFailureClassifier _failures = failures;
    private readonly IRepoService _repos = repos;
    /// <summary>
    /// With no logger supplied, a NullLogger stands in, so Translate can log without a null check.
    /// </summary>
    private readonly ILogger<RemoteRepositoryService> _logger =
        logger ?? NullLogger<RemoteRepositoryService>.Instance;

    public async Task<IReadOnlyList<CodeHostAccount>> ListCodeHostAccountsAsync(
        CancellationToken cancellationToken = default)
    {
        var items = await _accounts.ListAsync(cancellationToken).ConfigureAwait(false);
        // Accounts whose provider CodeHostKinds.IsCodeHost rejects are dropped; an empty account
        // list yields an empty result.
        return items
            .Where(a => CodeHostKinds.IsCodeHost(a.Provider))
            .Select(a => new CodeHostAccount(a.Id, a.Provider, a.DisplayName, a.BaseUrl))
            .ToList();
    }

    public async IAsyncEnumerable<RemoteRepositoryItem> StreamAsync(
        Guid accountId,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        ProviderContext context;
        try
        {
            // A KeyNotFoundException is the only failure turned into the "no longer connected"
            // message; any other exception from resolving propagates unchanged.
            context = await _contexts.ResolveByAccountIdAsync(accountId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (KeyNotFoundException ex)
        {
            throw new RemoteRepositoryListException(
                RemoteRepositoryListFailure.Other,
                "This account is no longer connected. Connect it again in Settings › Accounts.",
                innerException: ex);
        }

        var kind = context.Account.Provider;
        var providerName = CodeHostKinds.NameOf(kind);
        // When several catalogs share a kind, the first one registered wins; when none match,
        // listing fails before any local lookup is built.
        var catalog = _catalogs.FirstOrDefault(c => c.Kind == kind)
            ?? throw new RemoteRepositoryListException(
                RemoteRepositoryListFailure.Other,
                $"Zensavex can't list repositories from {providerName}.");

        // Build the existing-repository lookup before listing.
        var existing = await ExistingRepositoriesAsync(cancellationToken).ConfigureAwait(false);

        // A blank base reaches the client as "the default host".
        var baseUrl = string.IsNullOrWhiteSpace(context.Account.BaseUrl)
            ? null
            : context.Account.BaseUrl;

        // The enumerator is driven by hand rather than with await foreach because C# forbids yield
        // return inside a try block that has a catch. This way only MoveNextAsync is wrapped.
        // await using disposes it when the limit stops the loop, when the listing ends and when an
        // exception escapes.
        await using var connection
            = catalog.ListRepositoriesAsync(context.Token, baseUrl, cancellationToken).GetAsyncEnumerator(cancellationToken);

        // A listing stops after 1000 repositories.
        var accepted = 0;
        while (accepted < 1000)
        {
            bool advanced;
            try
            {
                // Cancellation passes through untouched, so callers see a plain
                // OperationCanceledException instead of a listing failure.
                advanced = await connection.MoveNextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw Translate(ex, providerName);
            }

            if (!advanced)
            {
                break;
            }

            var repository = connection.Current;
            yield return new RemoteRepositoryItem(repository, Match(existing, repository));
            // The count rises after each yield, so the 1000th item is still delivered and the loop
            // then ends without asking the catalog for another.
            accepted++;
        }
    }

    private async Task<IReadOnlyDictionary<string, Guid?>> ExistingRepositoriesAsync(
        CancellationToken cancellationToken)
    {
        // Only repositories in a usable state claim a remote.
        var byHostIdentity = new Dictionary<string, Guid?>(StringComparer.Ordinal);
        // Repositories that are not Active, or whose web URL gives no match key, are skipped.
        foreach (var repository in await _repos.ListRepositoriesAsync(cancellationToken)
                     .ConfigureAwait(false))
        {
            if (repository.Status != Domain.Enums.RepositoryStatus.Active)
            {
                continue;
            }

            var key = RemoteMatchKey.ForWebUrl(repository.WebUrl);
            if (key is null)
            {
                continue;
            }

            // Two local repositories sharing one identity cannot both be named to a
            // browse, so neither is claimed.
            byHostIdentity[key] = byHostIdentity.ContainsKey(key)
                ? null
                : repository.Id;
        }

        return byHostIdentity;
    }

    private static Guid? Match(IReadOnlyDictionary<string, Guid?> existing, RemoteRepository repository)
    {
        // A provider with no web repository page still matches by its own remote URL.
        foreach (var remote in new[] { repository.HttpsCloneUrl, repository.SshCloneUrl, repository.WebUrl })
        {
            // Clone URLs are tried before the web URL, and the first key found in the lookup
            // decides. A key stored with a null id therefore returns null at once, without trying
            // the remaining URLs.
            var key = RemoteMatchKey.ForRemote(remote);
            if (key is not null && existing.TryGetValue(key, out var id))
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>
    /// Translates a catalog failure into this service's own typed exception, naming
    /// the session's own provider where the client cannot (it sees a host, not a kind).
    /// </summary>
    private RemoteRepositoryListException Translate(Exception exception, string name)
    {
        // Classify may return null, which falls to the default arm below and is logged as "other".
        var problem = _failures.Classify(exception);
        _logger.LogWarning(
            "Listing {Provider} repositories failed: {Kind} ({ExceptionType})",
            name, problem?.Kind.ToString() ?? "other", exception.GetType().Name);

        // Token refusal, missing access and rate limiting each map to their own failure kind.
        // Anything else becomes Other, with the exception message passed through
        // GitUrlSecurity.RedactText before it reaches the text. A rate limit quotes its wait only
        // when RetryAfter is positive, but retryAfter is passed on as given.
        return problem?.Kind switch
        {
            AccountSyncProblemKind.TokenRefused => new RemoteRepositoryListException(
                RemoteRepositoryListFailure.NotAuthorized,
                $"{name} refused the token: it may have expired or been revoked. Replace it in Settings › Accounts.",
                innerException: exception),
            AccountSyncProblemKind.NoAccess => new RemoteRepositoryListException(
                RemoteRepositoryListFailure.Forbidden,
                $"{name} didn't let this token list repositories. Check its permissions in Settings › Accounts.",
                innerException: exception),
            AccountSyncProblemKind.RateLimited => new RemoteRepositoryListException(
                RemoteRepositoryListFailure.RateLimited,
                (problem.RetryAfter is { } wait) && wait > TimeSpan.Zero
                    ? $"{name} is limiting requests. Try again in {Describe(wait)}."
                    : $"{name} is limiting requests. Try again in a few minutes.",
                retryAfter: problem.RetryAfter,
                innerException: exception),
            _ => new RemoteRepositoryListException(
                RemoteRepositoryListFailure.Other,
                $"Couldn't load repositories from {name}: {GitUrlSecurity.RedactText(exception.Message)}",
                innerException: exception),
        };
    }

    /// <summary>
    /// Waits of a minute or more round up to whole minutes, and shorter ones round up to whole
    /// seconds. For example, 90 s gives 1.5 minutes, which rounds to "2 min", and 45.3 s gives "46
    /// s".
    /// </summary>
    private static string Describe(TimeSpan wait) =>
        wait.TotalMinutes >= 1
            ? $"{Math.Ceiling(wait.TotalMinutes):0} min"
            : $"{Math.Max(1, Math.Ceiling(wait.TotalSeconds)):0} s";
}
