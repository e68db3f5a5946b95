/*
 * Three effect states, intent, done or failed, with fixed integer values.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public enum RunEffectState
{
    Intent = 0, Done = 1, Failed = 2
}
