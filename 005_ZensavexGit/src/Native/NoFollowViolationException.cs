using System.IO;

namespace Zensavex.Git.Native;

/// <summary>
/// An error reported by the no-follow native layer, carrying the operating system error code.
/// </summary>
internal sealed class NoFollowViolationException : IOException
{
    public NoFollowViolationException(int error, string message, Exception? inner)
        : base(message, inner)
    {
        // Kept so callers can classify the failure by the platform error code after the message
        // has been composed.
        Error = error;
    }

    /// <summary>The operating system error code.</summary>
    public int Error { get; }
}
