namespace Zensavex.Domain.FolderSessions;

/// <summary>
/// The result of checking one rename's loose-tier renewal.
/// </summary>
/// <param name="Operation">The rename operation checked, returned unchanged.</param>
/// <param name="Verdict">The loose-tier verdict for this rename; <see cref="LooseConflictVerdict.Ok"/> is applicable — the executor may renew probes 4-7.</param>
public sealed record LooseRenameVerdict(
    LooseRenameOperation Operation,
    LooseConflictVerdict Verdict);
