namespace Zensavex.Git.Native;

using System.IO;

/// <summary>
/// Raised by the native file layer; carries the platform error code of the failed call.
/// </summary>
internal sealed class NoFollowViolationException : IOException
{
	/// <summary>
	/// Platform error code of the failed native call; zero means no code was captured, and the
	/// exception's HResult is then used instead.
	/// </summary>
	public int Error { get; }
}
