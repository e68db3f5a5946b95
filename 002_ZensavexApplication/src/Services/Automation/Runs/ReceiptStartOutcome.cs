/*
 * Five receipt start outcomes; an unset value reads as Started.
 */
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

public enum ReceiptStartOutcome
{
    Started,
    Replayed,
    Adopted,
    Refused,
    Deferred,
}
