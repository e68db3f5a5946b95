using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.Tests.Automation.Setup;

/// <summary>
/// A small agent history goes through the digest the setup assistant reads (HistoryDigestBuilder)
/// into the one message it sends the model (SetupPrompt.Build).
/// </summary>
public class HistoryDigestToPromptTests
{
    private static readonly ProjectIdentity Repo = new("github.com/acme/shop", "shop", null, HistoryProjectScope.Repository);

    private static IReadOnlyList<HistoryPrompt> History()
    {
        var start = new DateTimeOffset(2026, 11, 2, 9, 0, 0, TimeSpan.Zero);
        var prompts = new List<HistoryPrompt>();
        // Forty sessions over forty days, each asking for the release notes of the next version.
        for (var i = 0; i < 40; i++)
            prompts.Add(new HistoryPrompt("claude", "/home/dev/shop", "https://github.com/acme/shop", "s" + i,
                start.AddDays(i), $"write the release notes for version 1.{i} from the merged pull requests", 0));
        // Blank and agent-injected lines are not counted.
        prompts.Add(new HistoryPrompt("claude", "/home/dev/shop", "", "s0", start, "   ", 0));
        return prompts;
    }

    [Fact]
    public void ASmallHistoryBecomesADigestAndTheDigestIsWhatTheSetupSends()
    {
        var digest = HistoryDigestBuilder.Build(History(), _ => Repo, HistoryDigestBudget.Default, TimeZoneInfo.Utc);

        Assert.Equal(40, digest.Model.Totals.Prompts);
        Assert.Equal(40, digest.Model.Totals.Sessions);
        Assert.False(digest.IsThin);
        var cluster = Assert.Single(digest.Model.Clusters);
        Assert.Equal(40, cluster.Count);
        Assert.Contains("release notes", cluster.Pattern);
        Assert.Equal("strong", cluster.Strength);
        Assert.True(digest.Text.Length <= HistoryDigestBudget.Default.TotalChars);

        var prompt = SetupPrompt.Build(new SetupPromptInput(
            "proposing", "en", "history", [], [], [], [], digest.Text, [], "", "", "Propose a workflow."));

        Assert.Contains(digest.Text, prompt);
        Assert.Contains("Propose a workflow.", prompt);
    }
}
