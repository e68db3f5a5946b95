/*
 * Turns an agent kind's recorded setup decision into its checklist row status; a static extension
 * member lets callers reach it through AgentStatusSetupRecord.
 */
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>Checklist row for an agent kind with no progress reported this run, read from its recorded setup decision.</summary>
internal static class AgentStatusChecklist
{
    extension(AgentStatusSetupRecord)
    {
        internal static ChecklistAgentStatus ChecklistStatus(string kind, AgentStatusSetupRecord? record, bool inFlight, bool declined)
        {
            // A setup still in flight overrides whatever state is recorded.
            if (inFlight) return new ChecklistAgentStatus(kind, ChecklistStatusOutcome.InFlight);
            // Approved and Installed show On, while Failed and Ineligible carry the record's
            // reason. A null record or any other state shows Declined when declined is set, and
            // None otherwise.
            return record?.State switch
            {
                AgentStatusSetupState.Approved or AgentStatusSetupState.Installed => new ChecklistAgentStatus(kind, ChecklistStatusOutcome.On),
                AgentStatusSetupState.Failed => new ChecklistAgentStatus(kind, ChecklistStatusOutcome.Failed, record.Reason),
                AgentStatusSetupState.Ineligible => new ChecklistAgentStatus(kind, ChecklistStatusOutcome.Unavailable, record.Reason),
                _ => new ChecklistAgentStatus(kind, declined ? ChecklistStatusOutcome.Declined : ChecklistStatusOutcome.None),
            };
        }
    }
}
