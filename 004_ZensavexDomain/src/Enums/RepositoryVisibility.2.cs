namespace Zensavex.Domain.Enums;

/// <summary>
/// Whether a repository's remote is reachable without credentials (ADR-0132).
///
/// Lives in the domain, beside the fork finding that reads it — so the fork logic is provider-free and the
/// per-provider read that fills it (ADR-0100) can answer it without naming the type. Stored as a small
/// integer, like every other enum on a row we own; the database refuses anything outside these three values
/// (table_repositories.trigger.sql), which is also what makes an upgraded database's NULLs safe to read.
/// </summary>
public enum RepositoryVisibility
{
    /// <summary>
    /// The provider has not said, or could not say — no data path, no token that verifies, a host that will
    /// not answer. Deliberately a third value rather than a guess: fork inference then declines, so it
    /// cannot conclude a public repository is a fork of its own upstream on the strength of an unknown.
    /// </summary>
    Unknown = 0,

    /// <summary>Readable without a token. A '.git' suffix or 'https' scheme proves nothing about this; GitHub's unauthenticated endpoint does.</summary>
    Public = 1,

    /// <summary>The provider answered and requires credentials.</summary>
    Private = 2,

    /// <summary>
    /// Visible only inside some organisation — real on GitLab, which reports it as its own value. Treated as
    /// non-public: it is never anyone else's fork.
    /// </summary>
    Internal = 3,
}
