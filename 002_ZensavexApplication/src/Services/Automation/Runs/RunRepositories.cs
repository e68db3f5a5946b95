using System.IO;
using Zensavex.Application.Dto;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Turns what a workflow names — a repository id, a <c>web_url</c>/<c>remote_url</c>, an owner/name
/// path, or a plain name — into the repository record Zensavex already knows.
/// </summary>
/// <remarks>
/// The matching is deliberately exact-first: a remote URL resolves by its canonical identity
/// (<see cref="RepoIdentity"/>), so one written over ssh and the same one written over https are the
/// same repository, and an owner/name path resolves on that path whether it was written with its host
/// or without. A bare name — the display name, or the folder name a local repository has no remote to
/// supply — is tried after that: names are not unique, so a name that several repositories answer is
/// rejected rather than guessed.
/// </remarks>
internal static class RunRepositories
{
    /// <summary>Resolves what a workflow names against the repositories Zensavex knows.</summary>
    /// <exception cref="InvalidOperationException">
    /// Nothing was named, Zensavex knows no such repository, the name is ambiguous, or the repository is
    /// not ready — each is a stated refusal rather than a repository chosen at random.
    /// </exception>
    public static RepositoryListItem Resolve(IReadOnlyList<RepositoryListItem> repositories, string value)
    {
        ArgumentNullException.ThrowIfNull(repositories);

        // A null name is treated as empty and refused the same way.
        var wanted = (value ?? "").Trim();
        if (wanted.Length is 0)
        {
            throw new InvalidOperationException("The workflow names no repository.");
        }

        // An id is Zensavex's own address for a repository.
        if (Guid.TryParse(wanted, out var id))
        {
            // A value that parses as a Guid is only ever looked up by id; it never falls through
            // to the name routes, even when it is not found.
            return repositories.FirstOrDefault(r => r.Id == id)
                ?? throw new InvalidOperationException($"Zensavex has no repository with the id {id}.");
        }

        var identity = IdentityOf(wanted);
        var path = PathOf(wanted);
        // Only a path holding a slash has a last segment, so "owner/name" can also match a
        // repository whose folder or display name is "name".
        var lastSegment = path.Contains('/', StringComparison.Ordinal) ? path[(path.LastIndexOf('/') + 1)..] : null;

        // Most specific first: one repository answers a given way, and only a bare name can answer
        // several.
        Func<RepositoryListItem, bool>[] routes =
        [
            // A remote, by its identity: the same repository written over ssh or https.
            r => HostIdentity(r) is { } host && (string.Equals(host, identity, StringComparison.OrdinalIgnoreCase)
                || string.Equals(OwnerPath(host), path, StringComparison.OrdinalIgnoreCase)),
            // Its display name is its own name, remote or not.
            r => string.Equals(r.DisplayName, wanted, StringComparison.OrdinalIgnoreCase),
            // The folder name a local repository has no remote to supply, plain or .git.
            r => string.Equals(FolderName(r), wanted, StringComparison.OrdinalIgnoreCase)
                || (lastSegment is not null && (string.Equals(FolderName(r), lastSegment, StringComparison.OrdinalIgnoreCase)
                || string.Equals(r.DisplayName, lastSegment, StringComparison.OrdinalIgnoreCase))),
        ];

        foreach (var route in routes)
        {
            // A route that matches nothing moves to the next, less specific one; the first route
            // with any hit decides, and later routes are never tried.
            var hits = repositories.Where(route).ToList();
            if (hits.Count is 0)
            {
                continue;
            }

            // Ready repositories answer before ones that are not; only when none is ready does the
            // match stand on the others, and then it is refused by its status.
            var ready = hits.Where(static r => r.Status == RepositoryStatus.Active).ToList();
            // Example: two hits, one ready, pick the ready one. Two hits both not ready: refused
            // as ambiguous before their status is reported.
            var chosen = ready.Count > 0 ? ready : hits;
            if (chosen.Count > 1)
            {
                throw new InvalidOperationException(
                    $"Several repositories in Zensavex match “{wanted}”; name it by its owner/name.");
            }

            var match = chosen[0];
            if (match.Status != RepositoryStatus.Active)
            {
                throw new InvalidOperationException(
                    $"The repository “{wanted}” is {match.Status.ToString().ToLowerInvariant()} in Zensavex.");
            }

            return match;
        }

        throw new InvalidOperationException(
            $"Zensavex has no repository “{wanted}”. Add it to Zensavex first.");
    }

    /// <summary>The canonical remote identity of what the workflow wrote, or null when it is no remote.</summary>
    private static string? IdentityOf(string value)
    {
        // A value with "://", or with both "@" and ":" as in git@host:owner/name, is read as a
        // remote; anything else is a bare name or path.
        return value.Contains("://", StringComparison.Ordinal) || (value.Contains('@') && value.Contains(':'))
            ? RepoIdentity.Canonicalize(value)
            : null;
    }

    /// <summary>
    /// The owner/name path of whatever the workflow wrote: the URL's own path, an scp remote's right
    /// half, or the name as written (separators normalised) for a bare name.
    /// </summary>
    private static string PathOf(string value)
    {
        // A remote that canonicalizes to no path gives the empty path, which a real owner path
        // never equals. For a bare value, backslashes become slashes and outer slashes go, so
        // "\owner\name\" reads as "owner/name".
        var path = IdentityOf(value) is { } identity ? OwnerPath(identity) ?? "" : value.Replace('\\', '/').Trim('/');
        // A trailing ".git" is dropped so "owner/name.git" matches the owner path "owner/name".
        return path.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? path[..^4] : path;
    }

    /// <summary>
    /// Canonical identity of the repository's remote, or null. Canonicalized at read so that a URL
    /// stored in its raw form compares equal to the canonical identity in <see cref="IdentityOf"/> — the
    /// same repository named as ssh and as https matches.
    /// </summary>
    private static string? HostIdentity(RepositoryListItem repository) => RepoIdentity.Canonicalize(repository.WebUrl);

    /// <summary>A canonical identity's path without its host — what an owner/name path matches.</summary>
    private static string? OwnerPath(string? identity)
    {
        // A canonical identity is host/path, so its path is everything after the host.
        return identity is not null && identity.IndexOf('/') is var slash and >= 0
            ? identity[(slash + 1)..]
            : null;
    }

    /// <summary>The name a local repository is cloned under — from its path, since it has no remote.</summary>
    /// <remarks>
    /// A <c>.git</c> or <c>.bare</c> folder is not how anyone refers to a repository; its name is held
    /// one level up, in the folder holding it. A trailing <c>.git</c> is dropped.
    /// </remarks>
    private static string FolderName(RepositoryListItem repository)
    {
        // The trailing separator is trimmed first, or GetFileName would return an empty name for a
        // path ending in a slash.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(repository.CanonicalPath));
        if (name.Equals(".bare", StringComparison.OrdinalIgnoreCase) || name.Equals(".git", StringComparison.OrdinalIgnoreCase))
        {
            // A path with no parent gives an empty name, which never equals the non-empty wanted
            // value.
            name = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(repository.CanonicalPath)) ?? "");
        }

        return name.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}
