namespace Zensavex.Application.Dto.Automation.Runs;

/// <summary>
/// Where a run came from: its source, trigger, delivery, request, type and inputs.
/// </summary>
public sealed record WorkflowRunOrigin(
    string Source,
    string TriggerId,
    string DeliveryId,
    string RequestId,
    string Type,
    string Inputs,
    bool IsTest);
