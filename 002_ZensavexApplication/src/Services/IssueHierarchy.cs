/*
 * Links tracked issue rows to their parents by matching parent references against other rows, then
 * walks those links downward from chosen anchor rows. ToNode reduces an entity to the fields the
 * matching needs. ResolveParentIds builds two lookups: an exact (account, repository, external id)
 * one and an account-wide one where duplicate external ids are marked ambiguous. DescendantsOf
 * reuses that result to build a child map for a breadth-first walk. Matching only ever happens
 * within one integration account.
 */
using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services;

/// <summary>Resolves parent/child links between tracked issues from their external parent references.</summary>
internal static class IssueHierarchy
{
    public static Node ToNode(AssignedIssue row)
    {
        return new Node(row.Id, row.IntegrationAccountId, row.RepositoryName, row.ExternalId, row.ExternalUrl, row.ParentExternalId, row.ParentRepositoryName);
    }

    /// <summary>Maps each row's id to its parent row's id. A parent reference without a repository name resolves only
    /// when the external id is unique within the integration account.</summary>
    public static Dictionary<Guid, Guid> ResolveParentIds(IReadOnlyList<Node> rows)
    {
        Dictionary<(Guid Account, string Repository, string ExternalId), Guid> byRepository = new();
        Dictionary<(Guid Account, string ExternalId), Guid?> byAccount = new();
        foreach (Node row in rows)
        {
            // A later row with the same exact key overwrites the earlier one.
            byRepository[(row.IntegrationAccountId, row.RepositoryName, row.ExternalId)] = row.Id;
            (Guid, string) accountKey = (row.IntegrationAccountId, row.ExternalId);
            // A repeated account and external id stores null to mark the key ambiguous. For
            // example, issue "42" in repositories A and B of one account makes a repository-less
            // reference to "42" unresolvable.
            byAccount[accountKey] = byAccount.ContainsKey(accountKey) ? null : row.Id;
        }

        Dictionary<Guid, Guid> parents = new();
        foreach (Node row in rows)
        {
            if (string.IsNullOrEmpty(row.ParentExternalId))
            {
                continue;
            }

            string? parentRepository = row.ParentRepositoryName;
            Guid? parentId;
            if (string.IsNullOrEmpty(parentRepository))
            {
                // Lookup also succeeds for an ambiguous key but yields null, so a missing parent
                // and a duplicated parent both leave parentId null.
                parentId = byAccount.TryGetValue((row.IntegrationAccountId, row.ParentExternalId), out Guid? unique) ? unique : null;
            }
            else
            {
                parentId = byRepository.TryGetValue((row.IntegrationAccountId, parentRepository, row.ParentExternalId), out Guid found) ? found : null;
            }

            // Self-references are dropped, so a row is never recorded as its own parent.
            if (parentId is Guid parent && parent != row.Id)
            {
                parents[row.Id] = parent;
            }
        }

        return parents;
    }

    /// <summary>All rows below the anchor rows in the parent/child tree; the anchors themselves are not included.</summary>
    public static HashSet<Guid> DescendantsOf(IReadOnlyList<Node> rows, Func<Node, bool> isAnchor)
    {
        HashSet<Guid> descendants = new();
        if (rows.Count == 0)
        {
            return descendants;
        }

        Queue<Guid> pending = new();
        // Anchors are put in seen as well, so an anchor reached as another anchor's child is not
        // counted as a descendant. Each row is enqueued at most once, which also keeps a cycle in
        // the parent links from looping forever.
        HashSet<Guid> seen = new();
        foreach (Node row in rows)
        {
            if (isAnchor(row) && seen.Add(row.Id))
            {
                pending.Enqueue(row.Id);
            }
        }

        if (pending.Count == 0)
        {
            return descendants;
        }

        Dictionary<Guid, List<Guid>> children = new();
        // This inverts the child-to-parent map into parent-to-children lists for the downward
        // walk.
        foreach ((Guid child, Guid parent) in ResolveParentIds(rows))
        {
            if (!children.TryGetValue(parent, out List<Guid>? list))
            {
                list = new List<Guid>();
                children[parent] = list;
            }
            list.Add(child);
        }

        if (children.Count == 0)
        {
            return descendants;
        }

        while (pending.Count > 0)
        {
            // Rows with no children have no entry and are skipped.
            if (!children.TryGetValue(pending.Dequeue(), out List<Guid>? kids))
            {
                continue;
            }

            foreach (Guid kid in kids)
            {
                if (seen.Add(kid))
                {
                    descendants.Add(kid);
                    pending.Enqueue(kid);
                }
            }
        }

        return descendants;
    }

    internal readonly record struct Node(
        Guid Id,
        Guid IntegrationAccountId,
        string RepositoryName,
        string ExternalId,
        string? ExternalUrl,
        string? ParentExternalId,
        string? ParentRepositoryName);
}
