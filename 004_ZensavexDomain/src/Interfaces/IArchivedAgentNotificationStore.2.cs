using Zensavex.Domain.Entities;

namespace Zensavex.Domain.Interfaces;

/// <summary>
/// Stores both the preview and final form of one archived notification before its database row starts, so a concurrent reader can
/// never observe the row without its content (ADR-0071, including its 2026-05-19 update).
/// </summary>
public interface IArchivedAgentNotificationStore
{
    /// <summary>Writes a complete snapshot or replaces its existing final form.</summary>
    Task SaveAsync(ArchivedAgentNotification snapshot, CancellationToken cancellationToken = default);

    /// <summary>Rows with no stored snapshot (for example, archived by an older build) are absent from the result.</summary>
    Task<IReadOnlyList<ArchivedAgentNotification>> ListAsync(CancellationToken cancellationToken = default);
}
