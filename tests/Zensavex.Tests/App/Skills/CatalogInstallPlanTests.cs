using Zensavex.App.Services.SkillCatalog;
using Zensavex.Application.Services.SkillCatalog;

namespace Zensavex.Tests.App.Skills;

/// <summary>
/// The catalog's install plan: only the anthropics/skills bundle (ClaudePluginOnly) needs its marketplace added first;
/// a plugin of a marketplace the user added is installed straight from it.
/// </summary>
public sealed class CatalogInstallPlanTests
{
    private static CatalogEntry Plugin(string id, CatalogInstallMode mode) => new(
        "claude:" + id, CatalogItemKind.Plugin, id.Split('@')[0], "", ["claude"], CatalogTrust.ThirdParty, id,
        id.Split('@')[1], "1.0.0", null, null, null, null, null, false, null, null, null, null, null, null, null,
        false, null, null, mode);

    [Fact]
    public void Only_the_skills_bundle_gets_the_skills_marketplace_added_before_its_install()
    {
        var target = new CatalogTargetOption("user", "Machine", "claude", Scope: "user");

        var local = CatalogInstallPlanner.Install(Plugin("hello@local-market", CatalogInstallMode.ClaudePlugin), target, null, marketplaceMissing: true);
        var bundle = CatalogInstallPlanner.Install(Plugin("document-skills@anthropic-agent-skills", CatalogInstallMode.ClaudePluginOnly), target, null, marketplaceMissing: true);

        Assert.Equal(["claude plugin install hello@local-market --scope user --json"], local.Steps.Select(s => s.DisplayCommand));
        Assert.Equal(["plugin", "marketplace", "add", "anthropics/skills"], bundle.Steps[0].Arguments);
    }
}
