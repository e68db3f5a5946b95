namespace Zensavex.Domain.Exceptions;

/// <summary>
/// Raised by a write when the checked-out branch has no upstream to integrate with.
/// </summary>
public class GitNoUpstreamException(string branch)
    : InvalidOperationException(
        $"Branch '{branch}' has no upstream. Set one with: " +
        $"git push --set-upstream origin {branch}");

/// <summary>
/// Raised when authentication against a remote failed — no usable credential was presented,
/// or the remote refused the one that was. This process has no terminal prompt, so someone
/// must act — sign in, or change credential preference.
/// </summary>
public class GitAuthException(string remote, string detail)
    : InvalidOperationException($"Authentication failed for remote '{remote}': {detail}");
