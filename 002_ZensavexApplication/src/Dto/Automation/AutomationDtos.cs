using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;

namespace Zensavex.Application.Dto.Automation
{
    /// <summary>
    /// One configured tracker connection — the shape
    /// Settings and the picker consume. Not credential-bearing.
    /// </summary>
    public sealed record TrackerConnection(
        Guid AccountId, ProviderKind Kind, string DisplayName, string BaseUrl, string UserExternalId);

    /// <summary>
    /// A tracker-project health probe: what the project uses (statuses)
    /// and what transitions/observed changes were seen on a sample issue
    /// of the project.
    /// </summary>
    public sealed record TrackerProjectProbe(
        bool Ok, string? Error, string ProjectKey,
        IReadOnlyList<IssueStatusInfo> Statuses,
        string? SampleKey, IssueStatusInfo? SampleStatus,
        IReadOnlyList<IssueTransition> Transitions, IReadOnlyList<IssueStatusChange> ObservedChanges)
    {
        /// <summary>The project's status names, for the picker.</summary>
        public IReadOnlyList<string> StatusNames => [.. Statuses.Select(s => s.Name)];
    }
}
