/*
 * Reads and stages assigned-issue rows on a ZensavexDbContext; queries return tracked entities,
 * and Add only queues an insert that is written when SaveChangesAsync runs on the same context, as
 * UnitOfWork does.
 */
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class AssignedIssueRepository : IAssignedIssueRepository
{
    private readonly ZensavexDbContext _db;

    public AssignedIssueRepository(ZensavexDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<AssignedIssue>> ListForAccountAsync(Guid integrationAccountId,
        CancellationToken cancellationToken = default)
    {
        // No ordering is applied, so rows come back in whatever order the database yields.
        return await _db.AssignedIssues
            .Where(i => i.IntegrationAccountId == integrationAccountId)
            .ToListAsync(cancellationToken);
    }

    public async Task<AssignedIssue?> FindAsync(Guid issueId, CancellationToken cancellationToken = default)
    {
        return await _db.AssignedIssues.FindAsync([issueId], cancellationToken);
    }

    public void Add(AssignedIssue issue)
    {
        _db.AssignedIssues.Add(issue);
    }
}
