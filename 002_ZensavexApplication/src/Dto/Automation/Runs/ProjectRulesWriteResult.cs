/*
 * Reports whether project rules were written, plus the rules and revision.
 */
namespace Zensavex.Application.Dto.Automation.Runs
{
    public sealed record ProjectRulesWriteResult(bool Written, ProjectRules Rules, long CurrentRevision);
}
