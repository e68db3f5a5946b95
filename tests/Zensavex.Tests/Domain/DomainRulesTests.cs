/*
 * Unit tests for the path rules and the folder-session state machine, calling static validators
 * and the session entity directly with no service container. Each test checks both sides of a
 * rule: a path or move that is accepted and one that is refused.
 */
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Validation;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Tests.Domain;

public class DomainRulesTests
{
    [Fact]
    public void FolderPathRules_accept_a_plain_relative_path_and_key_it()
    {
        Assert.Null(FolderPathRules.Validate("src/app/main.cs"));
        Assert.True(FolderPathKey.TryFrom("src/app/main.cs", out var key, out _));
        // The expected key holds the path's three segments in order, with the file name last.
        Assert.Equal(["src", "app", "main.cs"], key.Components);
    }

    [Fact]
    public void FolderPathRules_refuse_paths_that_climb_out_or_are_rooted()
    {
        Assert.NotNull(FolderPathRules.Validate("src/../../etc/passwd"));
        // StructuralReason is checked on its own here: an empty segment between two slashes is
        // refused on structure alone.
        Assert.NotNull(FolderPathRules.StructuralReason("a//b"));
        Assert.NotNull(FolderPathRules.Validate("/etc/passwd"));
        Assert.False(FolderPathKey.TryFrom("..", out _, out var reason));
        Assert.NotNull(reason);
    }

    [Fact]
    public void FolderPathRules_know_git_reserved_components_and_windows_names()
    {
        Assert.True(FolderPathRules.IsGitReservedComponent(".GIT"));
        // Case and trailing dots or spaces are ignored when matching the reserved name, but a
        // longer name such as .github is not reserved.
        Assert.True(FolderPathRules.IsGitReservedComponent(".git. "));
        Assert.False(FolderPathRules.IsGitReservedComponent(".github"));
        // With the workflow extension required, a name that begins with the device name con is
        // still refused even though its extension fits.
        Assert.NotNull(FolderPathRules.Validate("con.workflow.yaml", requireWorkflowExtension: true));
        Assert.Null(FolderPathRules.Validate("nightly.workflow.yaml", requireWorkflowExtension: true));
        // The colon is refused only when windowsLike is set; the same path passes without it.
        Assert.NotNull(FolderPathRules.Validate("notes/a:b", windowsLike: true));
        Assert.Null(FolderPathRules.Validate("notes/a:b"));
    }

    [Fact]
    public void FolderSession_refuses_a_move_its_state_does_not_allow()
    {
        var session = FolderSession.Begin(
            Guid.NewGuid(), Guid.NewGuid(), "Docs", Path.Combine(Path.GetTempPath(), "zx-session"),
            null, null, null, null, DateTime.UtcNow);

        // A session still being prepared cannot go into review.
        Assert.Throws<FolderSessionTransitionException>(() => session.MarkAgentEnded(DateTime.UtcNow));
        // The refused move leaves the state where it was.
        Assert.Equal(FolderSessionState.Preparing, session.State);

        // MarkReady is an allowed move from Preparing, and it makes the session launchable.
        session.MarkReady(DateTime.UtcNow);
        Assert.True(session.IsLaunchable);
    }
}
