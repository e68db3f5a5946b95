using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// The shaping a folder walk understands: what to walk, what to skip, which source a <i>session entry</i> is made
/// against, and what a walk does to reach a session.
/// </summary>
internal sealed record FolderWalkOptions(
    string Root,
    IReadOnlyCollection<FolderPathKey> Cuts,
    FolderPathComparer SourceComparer,
    FolderPathComparer SessionComparer,
    bool StopAtGitCandidates = false,
    bool UnreadableIsFatal = true,
    string ZensavexDataRoot = "");
