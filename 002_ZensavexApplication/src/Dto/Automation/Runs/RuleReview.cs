/*
 * Record carrying a single Reply string for rule review.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public sealed record RuleReview(string Reply);
