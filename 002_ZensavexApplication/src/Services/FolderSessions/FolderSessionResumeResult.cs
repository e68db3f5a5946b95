namespace Zensavex.Application.Services.FolderSessions;

using System.Collections.Generic;

/// <summary>
/// The outcome of one resume attempt for one session id, keyed by session id throughout: id in,
/// outcome out, so the relay handler acts on a precise per-session result and can compress aggregates
/// into counts and ids only. Surfacing per-session outcomes here keeps the resume call on the storage
/// path alone — no graph calls, no git probes.
/// </summary>
/// <param name="Removed">Cleanup attempts that removed a session's physical space.</param>
/// <param name="Deferred">Sessions whose physical cleanup must wait for a later pass, with the worker
/// finding explaining why. Resume reserves on the terminal flip, so a session that is resumed during
/// teardown naps; the reconcile worker finishes the removal on its own schedule.</param>
/// <param name="Leftovers">The sweep's own survivor report, passed through untouched — names (word
/// pairs) only, never a session id or a path.</param>
internal sealed record FolderSessionResumeResult(
    int Removed,
    IReadOnlyList<FolderSessionReconcileItem> Deferred,
    IReadOnlyList<string> Leftovers);
