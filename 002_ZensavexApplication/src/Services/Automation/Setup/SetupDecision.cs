namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// The node an answer to a decision point decides and the exit case
/// it contributes.
/// </summary>
public sealed record SetupDecision(string NodeId, string Exit);
