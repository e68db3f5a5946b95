/*
 * Record holding only a Wait flag for rule deployment.
 */
namespace Zensavex.Application.Dto.Automation.Runs;

public sealed record RuleDeploy(bool Wait);
