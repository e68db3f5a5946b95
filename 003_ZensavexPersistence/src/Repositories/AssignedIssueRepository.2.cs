/*
 * Reads and stages AssignedIssue rows through the injected ZensavexDbContext. Add only tracks a
 * new issue, which is written when SaveChangesAsync later runs on that same context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Persistence.Repositories;

internal sealed class AssignedIssueRepository : IAssignedIssueRepository
{
    private readonly ZensavexDbContext _db;
    public AssignedIssueRepository(ZensavexDbContext db) => _db = db;

    /// <summary>
    /// Returns every issue for the account with no ordering, so callers must not rely on the row
    /// order.
    /// </summary>
    public async Task<IReadOnlyList<AssignedIssue>> ListForAccountAsync(
        Guid integrationAccountId, CancellationToken cancellationToken = default)
        => await _db.AssignedIssues
            .Where(i => i.IntegrationAccountId == integrationAccountId)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Checks the change tracker first and queries only on a miss; returns null when no row has
    /// this key.
    /// </summary>
    public async Task<AssignedIssue?> FindAsync(Guid issueId, CancellationToken cancellationToken = default)
        => await _db.AssignedIssues.FindAsync([issueId], cancellationToken);

    public void Add(AssignedIssue issue) => _db.AssignedIssues.Add(issue);
}
