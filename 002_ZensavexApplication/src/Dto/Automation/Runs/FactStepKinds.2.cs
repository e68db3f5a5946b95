/*
 * Lower-case string kinds for fact steps: work, check, action or note.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public static class FactStepKinds
{
    public const string Work = "work";
    public const string Check = "check";
    public const string Action = "action";
    public const string Note = "note";
}
