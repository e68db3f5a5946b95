using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// A proposed rules write for a project and connection rather than a
/// new project.
/// </summary>
public sealed record SetupRulesDraft(
    string Project,
    string Connection,
    ProjectRuleBody Body);
