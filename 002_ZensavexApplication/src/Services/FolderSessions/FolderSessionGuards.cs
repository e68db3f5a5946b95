using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Refuses folder-session writes that would move or remove a managed session's file system
/// underneath its manifest.
/// </summary>
/// <remarks>
/// A path qualifies only when it lies inside some session's <c>workspace</c> directory. Reading a
/// session file is always allowed - this guard refuses writes and moves, never reads.
/// </remarks>
internal static class FolderSessionGuards
{
    /// <summary>
    /// Whether <paramref name="path"/> lies inside a managed session's <c>workspace</c> directory -
    /// some copy of the user's repository.
    /// </summary>
    public static bool IsSessionWorkspacePath(FolderSessionDataRoot dataRoot, string path, out string sessionRoot)
    {
        ArgumentNullException.ThrowIfNull(dataRoot);

        // Set before any early return so the out value is always the empty string when the result
        // is false.
        sessionRoot = string.Empty;
        if (string.IsNullOrWhiteSpace(path)
            || !FolderSessionLayout.TryParse(dataRoot, path, out string key, out FolderSessionArea area, out _)
            || area != FolderSessionArea.Workspace)
        {
            return false;
        }

        // The root returned is the whole session directory, not the workspace path that matched.
        sessionRoot = FolderSessionLayout.ForKey(dataRoot, key).SessionRoot;
        return true;
    }

    public static bool IsSessionWorkspacePath(string dataRoot, string path, out string sessionRoot)
        => IsSessionWorkspacePath(ResolveDataRoot(dataRoot), path, out sessionRoot);

    /// <summary>
    /// Whether <paramref name="path"/> lies inside a managed session <b>with a manifest</b>.
    /// </summary>
    /// <remarks>
    /// Only a manifest makes a session managed; a session directory without one is not treated as
    /// managed.
    /// </remarks>
    public static bool IsHeldByLiveSession(FolderSessionDataRoot dataRoot, string path, out string sessionRoot)
    {
        if (!IsSessionWorkspacePath(dataRoot, path, out sessionRoot))
        {
            return false;
        }

        // Any answer other than Absent counts as a manifest, so a manifest whose existence can't
        // be determined still marks the session as live.
        return FolderSessionLayout.Probe(Path.Combine(sessionRoot, "metadata", "manifest.json"))
            != FolderPathExistence.Absent;
    }

    public static bool IsHeldByLiveSession(string dataRoot, string path, out string sessionRoot)
        => IsHeldByLiveSession(ResolveDataRoot(dataRoot), path, out sessionRoot);

    /// <summary>
    /// The keys of preparing sessions whose manifest records a still-unconnected repository with
    /// this id or at this path.
    /// </summary>
    /// <remarks>
    /// Sessions without a manifest say nothing. A manifest that exists but can't be read still
    /// counts, so the session is never taken for unused. The repository's own id and both recorded
    /// paths count as the same claim.
    /// </remarks>
    public static IReadOnlyList<string> PreparingSessionKeysUsing(
        FolderSessionDataRoot dataRoot,
        IEnumerable<(Guid SessionId, string SessionKey, Domain.Enums.FolderSessionState State)> sessions,
        Guid repositoryId,
        string canonicalPath)
    {
        ArgumentNullException.ThrowIfNull(dataRoot);
        ArgumentNullException.ThrowIfNull(sessions);

        var using_ = new List<string>();
        foreach ((Guid sessionId, string sessionKey, Domain.Enums.FolderSessionState state) in sessions)
        {
            // Only Preparing sessions with a well-formed key are read; other states and malformed
            // keys never claim a repository.
            if (state != Domain.Enums.FolderSessionState.Preparing || !FolderSessionLayout.IsSessionKey(sessionKey))
            {
                continue;
            }

            ManifestReadResult manifest = FolderSessionFiles.ReadManifest(
                FolderSessionLayout.ForKey(dataRoot, sessionKey), dataRoot, FileSystem, sessionId);
            // A missing manifest is the only problem that drops the session; every other read
            // problem falls through and counts as a claim.
            if (manifest.Problem == Dto.FolderSessions.FolderSessionManifestProblem.Missing)
            {
                continue;
            }

            // A manifest that can't be parsed is counted as a claim rather than ignored.
            if (manifest.Manifest is not { } recorded || recorded.Repositories.Any(r =>
                {
                    FolderRepoPreparationStep step = r.Step;
                    // Counts a repository only while its step is from Preparing up to, but not
                    // including, Connected.
                    bool current = step >= FolderRepoPreparationStep.Planned
                        && step < FolderRepoPreparationStep.Ready;

                    // A match on the id, the canonical path or the registration path is enough;
                    // any one of them claims the repository.
                    return current && (r.RepositoryId == repositoryId
                        || SameRepositoryPath(r.RepositoryCanonicalPath, canonicalPath)
                        || SameRepositoryPath(r.RegistrationPath, canonicalPath));
                }))
            {
                using_.Add(sessionKey);
            }
        }

        return using_;
    }

    private static bool SameRepositoryPath(string? recorded, string canonicalPath)
    {
        // Blank values never match, so an unrecorded path cannot claim a repository through an
        // empty comparison.
        return !string.IsNullOrWhiteSpace(recorded)
            && !string.IsNullOrWhiteSpace(canonicalPath)
            && FolderSessionFiles.SameLexicalPath(recorded, canonicalPath);
    }

    /// <summary>The platform file system.</summary>
    private static readonly Zensavex.Git.FileSystem.FolderFileSystem FileSystem = new();

    /// <summary>
    /// Resolves the data root through the file system. Only when resolution itself fails, which
    /// means the platform can't answer, do we fall back to the lexical form the caller passed.
    /// </summary>
    public static FolderSessionDataRoot ResolveDataRoot(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        try
        {
            return FolderSessionDataRoot.Resolve(FileSystem, dataRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or PlatformNotSupportedException)
        {
            // Only these exception types fall back to the lexical form; any other failure
            // propagates to the caller.
            return FolderSessionDataRoot.Lexical(dataRoot);
        }
    }
}
