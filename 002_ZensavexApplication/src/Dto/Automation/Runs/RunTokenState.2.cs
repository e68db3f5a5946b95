/*
 * Run token states, ready through cancelled, with fixed integer values.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public enum RunTokenState
{
    Ready = 0, Active = 1, Waiting = 2, Joining = 3, Done = 4, Cancelled = 5
}
