using System.Collections.Immutable;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Setup;

public sealed partial class WorkflowSetupSession
{
    private sealed partial record SetupEnvironment
    {
        /// <summary>
        /// Warnings for a proposal, judged against every repository the
        /// environment holds.
        /// </summary>
        public ImmutableArray<string> RepositoryWarnings(WorkflowDocument document) =>
            RepositoriesListed
                ? WorkflowProposalValidator.RepositoryWarnings(document, Repositories)
                : [];

        /// <summary>The account worth asking about for Jira, or null. When two
        /// accounts look plausible, the one on one of the hosts wins.</summary>
        public SetupAccount? Jira(IReadOnlyList<string> hosts)
        {
            // Only accounts whose Kind is exactly "jira" count; the match is case-sensitive, so
            // "Jira" is skipped. With no such account the result is null.
            var candidates = Accounts.Where(a => a.Kind == "jira").ToList();
            // A host match wins over list order. With hosts ["a.example"], the first account on
            // that host is chosen even if another Jira account comes before it. An account whose
            // BaseUrl yields no host can still win as the fallback.
            return candidates.FirstOrDefault(a =>
                       hosts.Any(h => HostOf(a.BaseUrl) is { } host
                                      && string.Equals(host, h, StringComparison.OrdinalIgnoreCase)))
                   ?? candidates.FirstOrDefault();
        }
    }
}
