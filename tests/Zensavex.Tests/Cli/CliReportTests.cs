namespace Zensavex.Tests.Cli;

public sealed class CliReportTests
{
    [Fact]
    public async Task Report_save_writes_the_redacted_bundle_and_sends_nothing()
    {
        using var sandbox = new CliSandbox();
        var zip = Path.Combine(sandbox.Root, "report.zip");

        var result = await sandbox.RunAsync("report", "--message", "The worktree list is empty", "--save", zip);

        Assert.True(result.ExitCode == 0, result.Error);
        Assert.True(File.Exists(zip));
        Assert.Contains("nothing sent", result.Out);
        // Sections with nothing to stage (no crash here) are left off, not called unclean.
        Assert.DoesNotContain("couldn't be cleaned", result.Out);
    }

    [Fact]
    public async Task Report_send_without_a_terminal_refuses_with_2()
    {
        using var sandbox = new CliSandbox();

        var result = await sandbox.RunInAsync(sandbox.Root, "y\n", null, "report", "--send");

        Assert.Equal(2, result.ExitCode);
        Assert.Contains("needs an interactive terminal", result.Error);
    }
}
