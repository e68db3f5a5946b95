/*
 * Bundles a project, a connection and a ProjectRuleBody into one immutable draft record.
 */
namespace Zensavex.Application.Services.Automation.Setup;

using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;

public sealed record SetupRulesDraft(string Project, string Connection, ProjectRuleBody Body);
