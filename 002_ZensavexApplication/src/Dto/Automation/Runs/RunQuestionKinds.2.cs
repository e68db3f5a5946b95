/*
 * Lower-case string kinds a run question can have, from human and agent through permission, rule,
 * limit and failure. As consts, these values are compiled into every caller.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public static class RunQuestionKinds
{
    public const string Human = "human";
    public const string Agent = "agent";
    public const string Implicit = "implicit";
    public const string Permission = "permission";
    public const string Ambiguity = "ambiguity";
    public const string Rule = "rule";
    public const string Habit = "habit";
    public const string Limit = "limit";
    public const string Failure = "failure";
}
