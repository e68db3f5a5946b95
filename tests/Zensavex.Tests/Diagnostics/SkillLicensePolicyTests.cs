using Zensavex.Application.Services.SkillCatalog;

namespace Zensavex.Tests.Diagnostics;

/// <summary>A skill's licence decides whether the catalog copies it.</summary>
public sealed class SkillLicensePolicyTests
{
    [Fact]
    public void A_skill_under_a_source_available_licence_is_refused()
    {
        var verdict = SkillLicensePolicy.Evaluate(new SkillLicenseEvidence(
            "Business Source License 1.1\n\nLicensor: Example Corp.", "", "MIT License"));

        Assert.False(verdict.CanCopy);
        Assert.Equal(SkillLicenseKind.SourceAvailable, verdict.Kind);
    }

    [Fact]
    public void A_skill_whose_frontmatter_says_MIT_is_accepted()
    {
        var verdict = SkillLicensePolicy.Evaluate(new SkillLicenseEvidence("", "MIT", ""));

        Assert.True(verdict.CanCopy);
        Assert.Equal("MIT", verdict.Spdx);
    }

    [Fact]
    public void A_skill_with_no_licence_anywhere_is_refused()
    {
        var verdict = SkillLicensePolicy.Evaluate(new SkillLicenseEvidence("", "", ""));

        Assert.False(verdict.CanCopy);
        Assert.Equal(SkillLicenseKind.Unknown, verdict.Kind);
    }
}
