namespace Zensavex.Application.Dto.Automation.Triggers;

/// <summary>How a delivery's run ended, as its callback tells the Zensavex server
/// (wire names: succeeded, failed, cancelled, skipped).</summary>
public enum TriggerRunOutcome
{
    Succeeded,
    Failed,
    Cancelled,
    Skipped,
}
