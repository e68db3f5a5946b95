namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>
/// Licensing evidence for a skill-folder copy, gathered from the skill-folder and repo-root
/// filesystem evidence plus the frontmatter value.
/// </summary>
/// <param name="SkillFolderLicenseText">Text from a LICENSE file inside the skill folder.</param>
/// <param name="FrontmatterLicense">Frontmatter <c>license:</c> value as parsed.</param>
/// <param name="RepoRootLicenseText">Text from a LICENSE file at the source-repo root.</param>
public sealed record SkillLicenseEvidence(string SkillFolderLicenseText, string FrontmatterLicense, string RepoRootLicenseText);

/// <summary>
/// Outcome of license resolution for one skill.
/// </summary>
/// <param name="Kind">Resolved classification.</param>
/// <param name="Spdx">SPDX identifier for the registration's <c>license</c> field.</param>
/// <param name="Reason">Human-readable explanation of the verdict.</param>
/// <param name="CanCopy">Whether the skill may be copied.</param>
public sealed record SkillLicenseVerdict(SkillLicenseKind Kind, string Spdx, string Reason, bool CanCopy);
