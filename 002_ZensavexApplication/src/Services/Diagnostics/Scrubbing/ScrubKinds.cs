namespace Zensavex.Application.Services.Diagnostics.Scrubbing;

/// <summary>
/// What a scrub literal names. The order is the merge order: where two literals normalise to the
/// same token the lower kind wins (<see cref="ScrubContext"/>), and the matcher tries kinds in this
/// order. Each kind's placeholder word is <see cref="PlaceholderMap.WordOf"/>.
/// </summary>
public enum LiteralKind
{
    User,
    Machine,
    Domain,
    Pipe,
    Home,
    Data,
    Temp,
    Login,
    Email,
    Owner,
    Person,
    RepoName,
    Repo,
    Worktree,
    Remote,
    Host,
    Branch,
    Issue,
    Title,
    Project,
    Cloud,
    Command,
    Profile,
    Path,
    Ref,
    Text,
}

/// <summary>
/// Where a literal was read from, weakest first: the running environment, the literal cache the
/// app writes, the database. A context reports the strongest source any literal came from.
/// </summary>
public enum LiteralSource
{
    Env,
    Cache,
    Db,
}

/// <summary>How much of unknown text a scrub keeps.</summary>
public enum ScrubProfile
{
    /// <summary>The report's own scrub: values masked, prose kept.</summary>
    Standard,
    /// <summary>Unknown message text is removed, only its classification survives.</summary>
    Strict,
    /// <summary>Text shown back to the person who owns it (a startup error to copy).</summary>
    Reader,
}

/// <summary>The flavour of an exception-message tail (the <c>exception-tails.txt</c> table).</summary>
public enum ExceptionTailKind
{
    /// <summary>A tool's own output (git, gh, …) follows the prefix.</summary>
    ToolOutput,
    /// <summary>An HTTP response body follows the prefix.</summary>
    HttpBody,
}
