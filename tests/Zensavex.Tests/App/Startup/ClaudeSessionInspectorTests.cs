/*
 * Writes a Claude Code project transcript and one subagent transcript under a temp config folder,
 * reads them back through ClaudeSessionInspector, and checks the latest session's model, version,
 * context size, token totals, first event time and title. A second test checks that a profile
 * directory written with a tilde has its settings and global config files inside the expanded
 * directory that ProfileConfigDirectory returns.
 */
using Zensavex.App.Services;
using Zensavex.Application.Services;

namespace Zensavex.Tests.App.Startup;

public class ClaudeSessionInspectorTests
{
    [Fact]
    public async Task The_latest_session_reads_the_last_turn_and_totals_main_and_subagent_transcripts_once_per_message()
    {
        var root = Path.Combine(Path.GetTempPath(), "zensavex-claude-" + Guid.NewGuid().ToString("N"));
        var worktree = Path.Combine(root, "repo");
        var config = Path.Combine(root, "claude-profile");
        // ProjectDirFor maps the worktree to its transcript folder under the given config
        // directory; the session file and its subagents folder are created inside that folder.
        var projectDir = ClaudePaths.ProjectDirFor(worktree, config);
        Directory.CreateDirectory(Path.Combine(projectDir, "s1", "subagents"));
        try
        {
            // Builds one assistant line. The $$$$ raw string keeps the JSON's runs of up to three
            // braces literal, while {{{{...}}}} interpolates.
            static string Assistant(string id, string at, int input, int output, int cacheRead, bool sidechain = false) =>
                $$$$"""{"type":"assistant","sessionId":"s1","version":"2.1.3","isSidechain":{{{{(sidechain ? "true" : "false")}}}},"timestamp":"{{{{at}}}}","message":{"id":"{{{{id}}}}","model":"claude-opus-4-5","usage":{"input_tokens":{{{{input}}}},"output_tokens":{{{{output}}}},"cache_creation_input_tokens":0,"cache_read_input_tokens":{{{{cacheRead}}}}}}}""";

            // m1 is written as two lines with the same usage (Claude Code splits a message across
            // lines); m2 is the last turn; sc is a sidechain turn that the subagent file repeats.
            await File.WriteAllLinesAsync(Path.Combine(projectDir, "s1.jsonl"),
            [
                """{"type":"user","sessionId":"s1","timestamp":"2026-01-05T09:00:00Z","message":{"role":"user","content":"hi"}}""",
                Assistant("m1", "2026-01-05T09:00:05Z", 10, 5, 100),
                Assistant("m1", "2026-01-05T09:00:06Z", 10, 5, 100),
                Assistant("sc", "2026-01-05T09:00:07Z", 3, 2, 0, sidechain: true),
                Assistant("m2", "2026-01-05T09:01:00Z", 20, 7, 300),
                """{"type":"ai-title","aiTitle":"Fix the login page"}""",
            ]);
            await File.WriteAllLinesAsync(Path.Combine(projectDir, "s1", "subagents", "agent-1.jsonl"),
            [
                Assistant("sc", "2026-01-05T09:00:07Z", 3, 2, 0, sidechain: true),
                Assistant("a2", "2026-01-05T09:00:30Z", 4, 1, 0, sidechain: true),
            ]);

            var inspector = new ClaudeSessionInspector();
            var usage = await inspector.GetLatestSessionAsync(worktree, claudeConfigDir: config);

            Assert.NotNull(usage);
            Assert.Equal("s1", usage.SessionId);
            Assert.Equal("claude-opus-4-5", usage.Model);
            Assert.Equal("2.1.3", usage.ClaudeVersion);
            // 320 is m2's input plus cache read (20 + 300), the last turn's context size; output
            // tokens are not included.
            Assert.Equal(320, usage.ContextTokens);
            Assert.Equal(Path.Combine(projectDir, "s1.jsonl"), usage.TranscriptPath);
            // Main counts m1 once despite its two lines and leaves out sc: input 10 + 20 = 30,
            // output 5 + 7 = 12, cache read 100 + 300 = 400.
            Assert.Equal(new ClaudeTokenTotals(30, 12, 0, 400), usage.TokenStats!.Main);
            // Subagents are sc and a2 from the agent file, with sc counted once even though the
            // main file repeats it: input 3 + 4 = 7, output 2 + 1 = 3.
            Assert.Equal(new ClaudeTokenTotals(7, 3, 0, 0), usage.TokenStats.Subagents);
            Assert.Equal(1, usage.TokenStats.AgentTranscriptCount);
            // The first event is the user line, which comes before the first assistant turn.
            Assert.Equal(new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc), usage.FirstEventUtc);
            Assert.False(usage.LedgerPending);
            // The title is read from the ai-title line.
            Assert.Equal("Fix the login page", await inspector.GetSessionTitleAsync(worktree, claudeConfigDir: config));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void A_profile_directory_spelled_with_a_tilde_is_read_where_its_launch_points_Claude_Code()
    {
        // The launch exports the expanded directory as CLAUDE_CONFIG_DIR; the readers must look there too.
        var launched = ClaudePaths.ProfileConfigDirectory("~/.claude-work");

        // Both file lookups resolve inside the same expanded directory the launch uses, not a
        // literal "~" folder.
        Assert.Equal(Path.Combine(launched, "settings.json"), ClaudePaths.SettingsFileFor("~/.claude-work"));
        Assert.Equal(Path.Combine(launched, ".claude.json"), ClaudePaths.GlobalConfigFileFor("~/.claude-work"));
    }
}
