namespace Zensavex.Application.Services;

/// <summary>
/// An honest snapshot of the Zensavex CLI binary's install state. A pure-data record
/// so the decision logic reads cleanly against fixtures, with no I/O in the type itself.
/// </summary>
/// <param name="CliBinaryFound">True if the `zensavex` executable exists in an expected install location.</param>
/// <param name="CliBinaryPath">Where the binary lives, or <see langword="null"/> when it is missing.</param>
/// <param name="OnPath">True when the symlink at <c>~/.local/bin/zensavex</c> exists and points at <see cref="CliBinaryPath"/>.</param>
/// <param name="ResolvedPath">Where a <c>zensavex</c> on PATH actually resolves, even when it shadows <see cref="CliBinaryPath"/>.</param>
/// <param name="StaleLinkTarget">Where the symlink points now, when it is stale.</param>
/// <param name="ShadowedByPath">Where a different <c>zensavex</c> on PATH shadows Zensavex's own link.</param>
public sealed record CliInstallStatus(
    bool CliBinaryFound,
    string? CliBinaryPath,
    bool OnPath,
    string? ResolvedPath,
    string? StaleLinkTarget = null,
    string? ShadowedByPath = null);

/// <summary>The outcome of `zensavex cli install`, surfaced to the caller honestly.</summary>
public sealed record CliInstallResult(bool Success, string Message);
