using Zensavex.Domain.Enums;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Persisted state for one working-copy session: its identity, lifecycle state, placement roots, launch settings,
/// enrollment facts and the record of applied changes.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ApplyingFrom"/>, <see cref="Recovery"/>, <see cref="Cleanup"/>, <see cref="InsideRepositoryRoot"/>,
/// <see cref="LooseBaseline"/>, <see cref="RootSnapshot"/> and <see cref="ActiveApply"/> are optional; every other
/// member is required when the record is created.
/// </para>
/// </remarks>
internal sealed record FolderSessionManifest
{
    /// <summary>
    /// The on-disk schema version this build writes.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Compared against CurrentSchemaVersion, which is 1 for the manifests this build writes.
    /// </summary>
    public required int SchemaVersion { get; init; }

    public required Guid SessionId { get; init; }

    /// <summary>
    /// The session's directory key, stored rather than derived.
    /// </summary>
    public required string SessionKey { get; init; }

    /// <summary>
    /// Stable identity of the source folder, unlike SourceRoot, which is only the path seen at
    /// enrollment.
    /// </summary>
    public required Guid FolderId { get; init; }

    /// <summary>
    /// The source's display name at creation.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// The platform that created this session (<see cref="CurrentPlatform"/> vocabulary).
    /// </summary>
    public required string Platform { get; init; }

    /// <summary>
    /// Creation time of the session; unlike StateChangedAt, it never moves with state changes.
    /// </summary>
    public required DateTime CreatedAt { get; init; }

    /// <summary>
    /// The lifecycle state of the session. See <see cref="FolderSessionState"/>.
    /// </summary>
    public required FolderSessionState State { get; init; }

    /// <summary>
    /// Marks when State last changed; read it together with State rather than as the creation time.
    /// </summary>
    public required DateTime StateChangedAt { get; init; }

    /// <summary>
    /// The lifecycle state the session was in before an apply began; <c>null</c> outside an apply.
    /// </summary>
    public FolderSessionState? ApplyingFrom { get; init; }

    /// <summary>
    /// What is needed to recover an interrupted activity; <c>null</c> when there is nothing to recover.
    /// </summary>
    public ManifestRecovery? Recovery { get; init; }

    /// <summary>
    /// Session-local retirement state. <c>null</c> means the session has not started retiring.
    /// </summary>
    public ManifestCleanup? Cleanup { get; init; }

    /// <summary>
    /// The source root (a path, not an identity — identity is <see cref="FolderId"/>) whose enrollment recorded this session.
    /// </summary>
    public required string SourceRoot { get; init; }

    /// <summary>
    /// The managed repository whose workspace contains this source, or <c>null</c> when there is none.
    /// </summary>
    public string? InsideRepositoryRoot { get; init; }

    /// <summary>
    /// The absolute placement root for this session.
    /// </summary>
    public required string SessionRoot { get; init; }

    /// <summary>
    /// The directory holding the session's materialized contents.
    /// </summary>
    public required string WorkspaceRoot { get; init; }

    /// <summary>
    /// The directory holding the session's backend-private metadata, stored explicitly rather than derived from
    /// <see cref="SessionRoot"/>.
    /// </summary>
    public required string MetadataRoot { get; init; }

    /// <summary>
    /// The command run in the session.
    /// </summary>
    public required ManifestLaunch Launch { get; init; }

    /// <summary>
    /// Case sensitivity of the source file system, recorded at enrollment and kept separate from
    /// the session's own, since the two may differ.
    /// </summary>
    public required bool SourceCaseSensitive { get; init; }

    /// <summary>
    /// Case sensitivity of the session's placement, which can disagree with SourceCaseSensitive
    /// when the two roots sit on different volumes.
    /// </summary>
    public required bool SessionCaseSensitive { get; init; }

    /// <summary>
    /// Whether an ancestor <c>.git</c> repository was present during enrollment.
    /// </summary>
    public required bool AncestorGitRepository { get; init; }

    /// <summary>
    /// Paths excluded from the session.
    /// </summary>
    public required IReadOnlyList<ManifestExclusion> ExcludedPaths { get; init; }

    /// <summary>
    /// The repository facts recorded at enrollment, looked up by relative path through <see cref="RepositoryFor"/>.
    /// </summary>
    public required IReadOnlyList<ManifestRepository> Repositories { get; init; }

    /// <summary>
    /// The standalone-file baseline; <c>null</c> when not recorded.
    /// </summary>
    public ManifestLooseBaseline? LooseBaseline { get; init; }

    /// <summary>
    /// The source root's snapshot recorded at enrollment; <c>null</c> when not recorded.
    /// </summary>
    public ManifestRootSnapshot? RootSnapshot { get; init; }

    /// <summary>
    /// The apply currently in progress; <c>null</c> outside an apply.
    /// </summary>
    public ManifestActiveApply? ActiveApply { get; init; }

    /// <summary>
    /// The outcome of every applied change, in order.
    /// </summary>
    public required IReadOnlyList<ManifestAppliedChange> AppliedChanges { get; init; }

    /// <summary>
    /// "windows", "macos", or "linux" — how this host names itself in <see cref="Platform"/>.
    /// </summary>
    public static string CurrentPlatform => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    /// <summary>
    /// Looks up the repository facts recorded at enrollment for one relative path.
    /// </summary>
    public ManifestRepository? RepositoryFor(string relativePath)
    {
        // Ordinal comparison, so paths differing only in case never match, even when
        // SourceCaseSensitive or SessionCaseSensitive is false. Returns the first match when
        // several repositories share a path, and null when none does.
        return Repositories.FirstOrDefault(r => string.Equals(r.RelativePath, relativePath, StringComparison.Ordinal));
    }
}
