using Zensavex.Application.Dto.StandaloneSessions;

namespace Zensavex.Application.Services.StandaloneSessions;

/// <summary>
/// Standalone agent sessions: a session in a folder of its own under Zensavex's data folder, or in a
/// Zensavex-owned link folder that points back at one of the user's folders. Written from its callers
/// (the main window lists them and records a folder link's conversation; the agent panel creates them).
/// </summary>
public interface IStandaloneSessionService
{
    /// <summary>Every standalone session, newest first.</summary>
    Task<IReadOnlyList<StandaloneSessionItem>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>Starts a session in a fresh folder under the standalone storage.</summary>
    Task<StandaloneSessionItem> CreateAsync(CreateStandaloneSessionRequest request, CancellationToken cancellationToken = default);

    /// <summary>Starts a session in a link folder pointing at an imported folder.</summary>
    Task<StandaloneSessionItem> CreateInFolderAsync(Guid folderId, CreateStandaloneSessionRequest request, CancellationToken cancellationToken = default);

    /// <summary>Records the id the agent gave its own conversation, so the session can resume it.</summary>
    Task RecordResumeSessionAsync(Guid sessionId, string agentSessionId, CancellationToken cancellationToken = default);

    /// <summary>Sets the user's own name for the session; a blank name restores the predefined one.</summary>
    Task RenameAsync(Guid sessionId, string? name, CancellationToken cancellationToken = default);

    /// <summary>Deletes the session: its own folder with every file in it, or, for a folder's session, only its link.</summary>
    Task<StandaloneSessionDeleteResult> DeleteAsync(Guid sessionId, CancellationToken cancellationToken = default);
}
