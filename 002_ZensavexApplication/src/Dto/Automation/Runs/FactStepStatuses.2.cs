/*
 * Lower-case status strings a fact step can carry: running, done, failed, skipped.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public static class FactStepStatuses
{
    public const string Running = "running";
    public const string Done = "done";
    public const string Failed = "failed";
    public const string Skipped = "skipped";
}
