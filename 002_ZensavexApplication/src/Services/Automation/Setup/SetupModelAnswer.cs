namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>One answer plus any usable work: proposal, resolved numbers, or exact next command.</summary>
/// <param name="Proposal">Model proposal when model setup is ready.</param>
/// <param name="Connection">Numeric connection when connection creation is ready.</param>
/// <param name="Next">Exact resume command, or none for a complete setup action.</param>
internal sealed record SetupModelAnswer(
    string Reply,
    SetupModelQuestion? Question,
    SetupModelProposal? Proposal,
    SetupModelConnection? Connection,
    string? Next = null);
