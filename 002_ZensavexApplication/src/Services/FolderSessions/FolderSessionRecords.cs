using System;
using System.Collections.Generic;
using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// The confirmed inputs of opening a folder session — the session id and
/// folder id (minted by the caller), the planned repositories, the
/// exclusions, both sides of the case answer (source case-attestation and
/// session-case confirmation) and the seeded harness identity.
/// </summary>
internal sealed record FolderSessionBeginRequest(
    Guid SessionId,
    Guid FolderId,
    string DisplayName,
    IReadOnlyList<ManifestRepository> PlannedRepositories,
    IReadOnlyList<ManifestExclusion> Exclusions,
    bool SourceCaseSensitive,
    bool SessionCaseSensitive,
    string HarnessKind,
    string HarnessCommand,
    Guid? ClaudeProfileId,
    string InitialPrompt);

/// <summary>
/// The read-only answer the overlay opens on: the session row, its paths,
/// the manifest read result, and the op lease whose holder may be another
/// window's live apply.
/// </summary>
internal sealed record FolderSessionSnapshot(
    FolderSession Row,
    FolderSessionPaths Paths,
    ManifestReadResult Manifest,
    bool LeaseFree,
    bool HeldHere,
    FolderSessionLeaseOwner Holder);

/// <summary>
/// The folder-scope deletion verdict: why it was refused, or the paths the
/// deletion left behind.
/// </summary>
internal sealed record FolderSessionFileDeletion(
    string? RefusalReason,
    IReadOnlyList<string> Leftovers)
{
    /// <summary>
    /// A refusal is signalled only by a non-null reason; an empty string still counts as refused,
    /// so callers must pass null, not "", when the deletion went ahead.
    /// </summary>
    public bool Refused => RefusalReason != null;
    /// <summary>
    /// Complete needs both no refusal and zero leftovers, so a refused deletion is never complete
    /// even with an empty list. Leftovers must be non-null, or reading Count throws.
    /// </summary>
    public bool Complete => !Refused && Leftovers.Count == 0;
}

/// <summary>
/// How a folder-session apply finished, and whether anything of the attempt
/// is left over.
/// </summary>
internal sealed record FolderSessionApplyCompletion(string Outcome, bool AnythingLeft);
