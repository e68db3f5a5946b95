using Zensavex.Domain.Enums;

namespace Zensavex.Domain.Exceptions;

/// <summary>
/// Thrown when a folder session is asked to move to a state it may not reach
/// from its current state.
/// </summary>
public class FolderSessionTransitionException : InvalidOperationException
{
    /// <summary>
    /// Initializes a new instance of the <see
    /// cref="FolderSessionTransitionException"/> class.
    /// </summary>
    /// <param name="from">The state the session was in.</param>
    /// <param name="to">The state that was requested.</param>
    public FolderSessionTransitionException(FolderSessionState from, FolderSessionState to)
        : base($"A folder session that is {from} can't become {to}.")
    {
        // The public constructor leaves IsCleanupRequested false, so a refusal built here always
        // reads as an invalid transition rather than a cleanup.
        From = from;
        To = to;
    }

    /// <summary>
    /// Refuses a state move because the session is being removed.
    /// Carries the requested move and marks the refusal as caused by cleanup.
    /// </summary>
    private FolderSessionTransitionException(FolderSessionState from, FolderSessionState to, string message)
        : base(message)
    {
        // From and To still carry the requested move, so callers can report it even though the
        // refusal has nothing to do with the transition table.
        From = from;
        To = to;
        // This is the only place the flag is set, so only instances made through CleanupRequested
        // report a cleanup refusal.
        IsCleanupRequested = true;
    }

    /// <summary>
    /// Creates the exception for a state move requested while the session is being removed.
    /// </summary>
    public static FolderSessionTransitionException CleanupRequested(
        FolderSessionState from,
        FolderSessionState to)
    {
        // A factory is used because the private constructor takes the same two states as the
        // public one plus a message, and only it sets the cleanup flag.
        return new FolderSessionTransitionException(
            from,
            to,
            "This folder session is being removed, so it can't change any more.");
    }

    /// <summary>
    /// Gets the state the session was in when the change was refused.
    /// </summary>
    public FolderSessionState From { get; }

    /// <summary>
    /// Gets the state that was requested.
    /// </summary>
    public FolderSessionState To { get; }

    /// <summary>
    /// Gets a value indicating whether the transition was refused because the session is
    /// being removed, rather than because the transition itself is invalid.
    /// </summary>
    public bool IsCleanupRequested { get; }
}
