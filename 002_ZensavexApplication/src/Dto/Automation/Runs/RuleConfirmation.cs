namespace Zensavex.Application.Dto.Automation.Runs;

/// <param name="Hash">Content hash of the daemon's detection rule at acceptance.</param>
/// <param name="At">Acceptance time.</param>
/// <param name="By">Accepting source.</param>
/// <param name="Observed">Ticket and status evidence that accepted the rule.</param>
/// <param name="Body">Rule body at acceptance, or null.</param>
public sealed record RuleConfirmation(
    string Hash,
    DateTimeOffset At,
    string By,
    RuleObservation Observed,
    ProjectRuleBody? Body = null);
