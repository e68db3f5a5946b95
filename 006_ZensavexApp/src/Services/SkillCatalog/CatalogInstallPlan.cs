using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Services.SkillCatalog;

namespace Zensavex.App.Services.SkillCatalog;

/// <summary>
/// One install destination offered for a catalog entry (built by <see cref="CatalogTargets"/>).
/// </summary>
/// <param name="Key">Stable identity of the option, e.g. <c>claude:project</c>.</param>
/// <param name="Label">The text shown in the target picker.</param>
/// <param name="Harness"><c>claude</c> or <c>codex</c>.</param>
/// <param name="ConfigDir">The Claude config directory the CLI runs against, or null.</param>
/// <param name="Scope">The CLI scope (<c>user</c>, <c>project</c>, <c>local</c>), or null.</param>
/// <param name="WorkingDirectory">The workspace the CLI runs in, or null.</param>
/// <param name="Description">Who the install reaches.</param>
/// <param name="Footnote">An extra line shown on the confirmation, or null.</param>
/// <param name="SkillsRoot">The skill folder an open-agents skill is copied into, or null.</param>
public sealed record CatalogTargetOption(
    string Key,
    string Label,
    string Harness,
    string? ConfigDir = null,
    string? Scope = null,
    string? WorkingDirectory = null,
    string? Description = null,
    string? Footnote = null,
    string? SkillsRoot = null);

/// <summary>
/// The steps an install or uninstall will run for one entry and target, or the reason
/// (<see cref="Blocker"/>) it cannot run.
/// </summary>
public sealed record CatalogInstallPlan(
    CatalogEntry Entry,
    CatalogTargetOption Target,
    IReadOnlyList<CatalogCliStep> Steps,
    string? Blocker)
{
    /// <summary>The planned commands as the user would type them, one per line.</summary>
    public string DisplayCommand => string.Join("\n", Steps.Select(s => s.DisplayCommand));
}
