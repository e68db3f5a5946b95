namespace Zensavex.Domain.Exceptions;

public enum LinkedCredentialFailure
{
    /// <summary>
    /// The source account or its secret is gone. A settings refresh that
    /// keeps the last-known sync time is the usual reaction.
    /// </summary>
    SourceMissing = 0,

    /// <summary>The source is not authenticated right now.</summary>
    SignedOut = 1,

    /// <summary>Any other failure.</summary>
    Failed = 2
}
