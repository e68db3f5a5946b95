namespace Zensavex.Application.Dto.Automation.Runs;

/// <param name="Ticket">Observed ticket identifier.</param>
/// <param name="Status">Observed ticket status.</param>
public sealed record RuleObservation(string Ticket, string Status);
