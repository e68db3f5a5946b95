/*
 * Passes the archiving and listing of archived agent notification snapshots straight to an
 * injected store, with no validation, filtering or ordering of its own.
 */
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Application.Services;

public sealed class InboxAgentArchiveService : IInboxAgentArchiveService
{
    private readonly IArchivedAgentNotificationStore _store;

    public InboxAgentArchiveService(IArchivedAgentNotificationStore store)
    {
        _store = store;
    }

    public Task ArchiveAsync(ArchivedAgentNotification snapshot, CancellationToken cancellationToken = default)
        => _store.SaveAsync(snapshot, cancellationToken);

    /// <summary>
    /// Returns the store's list as it is, so its order and contents depend entirely on the store.
    /// </summary>
    public Task<IReadOnlyList<ArchivedAgentNotification>> ListAsync(CancellationToken cancellationToken = default)
        => _store.ListAsync(cancellationToken);
}
