using Zensavex.Application.Services.Diagnostics.Scrubbing;

namespace Zensavex.Tests.Diagnostics;

/// <summary>The scrubber's rules, one shape each.</summary>
public sealed class ReportScrubberTests
{
    private static ReportScrubber Scrubber() => new(ScrubContext.FromEnvironment(new ScrubEnvironment
    {
        UserName = "marisol",
        HomeDirectory = "/home/marisol",
    }).With([new ScrubLiteral("orchard-app", LiteralKind.RepoName, LiteralSource.Db)]));

    [Fact]
    public void Token_shapes_become_secret_placeholders()
    {
        var text = Scrubber().ScrubValue("Authorization: Bearer abcdefghijklmnopqrstuvwxyz012345 and glpat-AbCdEfGhIjKlMnOpQrSt12");

        Assert.Equal("Authorization: Bearer ‹secret› and ‹secret›", text);
    }

    [Fact]
    public void One_email_keeps_one_placeholder_and_git_remotes_are_left()
    {
        var scrubber = Scrubber();

        var text = scrubber.ScrubValueCore("from ann@corp.example.com to ann@corp.example.com via git@github.com:o/r");

        Assert.Equal("from ‹email-1› to ‹email-1› via git@github.com:o/r", text);
        Assert.Equal(2, scrubber.Stats.ValuesReplaced);
    }

    [Fact]
    public void Home_folders_lose_the_user_and_known_literals_their_names()
    {
        var text = Scrubber().ScrubValueCore("/home/marisol/src/orchard-app/main.cs and C:\\Users\\jdoe\\x");

        Assert.DoesNotContain("marisol", text);
        Assert.DoesNotContain("orchard-app", text);
        Assert.DoesNotContain("jdoe", text);
        Assert.Contains("‹name-1›", text);
    }

    [Fact]
    public void Foreign_hosts_and_queries_are_masked_but_public_hosts_kept()
    {
        var text = Scrubber().ScrubValueCore("GET https://build.corp-internal.io/api?key=1 then https://github.com/org/repo");

        Assert.Equal("GET https://‹host-1›/api?‹query› then https://github.com/org/repo", text);
    }

    [Fact]
    public void Commit_ids_collapse_and_words_made_of_hex_letters_stay()
    {
        var text = Scrubber().ScrubValueCore("at 3f2a9c1d0e4b5a6978877665544332211aabbccd, deadbeef cafe");

        Assert.Equal("at ‹sha›, deadbeef cafe", text);
    }

    [Fact]
    public void Stack_frames_keep_the_method_and_lose_the_folder()
    {
        var text = Scrubber().ScrubText(
            "System.IO.IOException: boom\n   at Zensavex.Git.Run(String args) in /home/marisol/src/Run.cs:line 42", "\n");

        Assert.EndsWith("   at Zensavex.Git.Run(String args) in ‹seg›/Run.cs:line 42", text);
        Assert.DoesNotContain("marisol", text);
    }

    [Fact]
    public void Git_ref_table_rows_are_recognised()
    {
        Assert.True(ReportScrubber.IsGitTableLine(" * [new branch]      main -> main"));
        Assert.True(ReportScrubber.IsGitTableLine("   1a2b3c4..5d6e7f8  main -> origin/main"));
        Assert.False(ReportScrubber.IsGitTableLine("fatal: not a git repository"));
    }

    [Fact]
    public void Placeholders_already_in_the_text_are_protected()
    {
        Assert.Equal([(3, 10)], ReportScrubber.ProtectedSpans("at ‹sha-1› x"));
        Assert.True(ReportScrubber.IsPlaceholderOrId("id-3fa91c0e"));
        Assert.False(ReportScrubber.IsMixedHex("deadbeef", 7));
    }
}
