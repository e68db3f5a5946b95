using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Exceptions;

/// <summary>
/// Raised when a caller asks a folder session to move to a
/// lifecycle state that its current state doesn't allow — e.g. creating a second active
/// session for a repository, or planning a materialization from anything but <see cref="FolderSessionState.Intent"/>
/// (the only state <c>FolderSessionState.CanTransition</c> allows that edge from, by design: a session whose
/// snapshot attempt failed is left for its cleanup to remove, never reused).
/// </summary>
public class FolderSessionTransitionException : InvalidOperationException
{
    /// <summary>
    /// This public constructor leaves IsCleanupRequested false. Only CleanupRequested sets it to
    /// true.
    /// </summary>
    public FolderSessionTransitionException(FolderSessionState from, FolderSessionState to)
        : base($"A folder session that is {from} can't become {to}.")
    {
        From = from;
        To = to;
    }

    /// <summary>
    /// This constructor is private so the cleanup flag and its fixed sentence can only be produced
    /// together, through CleanupRequested.
    /// </summary>
    private FolderSessionTransitionException(FolderSessionState from, FolderSessionState to, string message)
        : base(message)
    {
        // Replaced, not prefixed — a caller that catches only the generic transition exception
        // and reports its message shows the cleanup sentence, not a state-machine diagnostic.
        // The structured From/To properties still carry the original pair.
        From = from;
        To = to;
        // Callers branch on this flag instead of matching the message. Setting it anywhere else
        // would make an ordinary refusal be treated as cleanup's own success.
        IsCleanupRequested = true;
    }

    /// <summary>
    /// A transition refused because the session has had its cleanup requested: a folder session
    /// that is being removed isn't invalid to change, it is NOT TO CHANGE ANY MORE — and a
    /// worker that still has work in hand must be able to say that in words rather than as a
    /// state-machine diagnostic.
    /// </summary>
    public static FolderSessionTransitionException CleanupRequested(FolderSessionState from, FolderSessionState to) =>
        new(from, to, "This folder session is being removed, so it can't change any more.");

    /// <summary>
    /// The session's current lifecycle state at the time of the failed transition.
    /// </summary>
    public FolderSessionState From { get; }

    /// <summary>
    /// The state that was requested and refused.
    /// </summary>
    public FolderSessionState To { get; }

    /// <summary>
    /// True when the session is being removed: every transition off such a session is refused
    /// (<c>FolderSessionState.CanTransit</c>), so the cause is recorded rather than being inferrable
    /// only from the endpoints.
    /// </summary>
    /// <remarks>
    /// A caller racing cleanup's own teardown must be able to tell "the session was being
    /// removed underneath you" from every other transition failure and treat it as its own
    /// success — without string-matching the message. (The launch outbox's stale-record
    /// cleanup, for instance, fails with exactly this exception when the user dismisses the
    /// folder session while that cleanup is chasing it.)
    /// </remarks>
    public bool IsCleanupRequested { get; }
}
