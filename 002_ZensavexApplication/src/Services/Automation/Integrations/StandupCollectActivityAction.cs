using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation.Runs;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services.Automation.Integrations;

/// <summary>
/// <c>standup.collectActivity</c> - gathers what a standup digest is written from: the commits of the
/// repository and the tracker tickets touched since the window began, by the author the step names.
/// </summary>
/// <remarks>
/// <para>
/// <c>with.sources</c> lists the readers (<c>git</c>, <c>pr</c>, <c>sessions</c>, <c>jira</c>); <c>git</c>
/// reads the commits of <c>with.repository</c>, <c>jira</c> the tickets of <c>with.project</c> through
/// <c>with.account</c> (or the step's connection). A source this step has no reader for, or whose read
/// fails, is reported in <c>sources</c> and sets <c>needsReview</c>, so a person checks the digest before
/// it goes out.
/// </para>
/// <para>
/// The window starts at <c>with.since</c> (a date and time) and otherwise a day before now; <c>with.author</c>
/// (<c>*</c> for everyone) narrows the commits to one author by name or e-mail.
/// </para>
/// Output: <c>entries</c> (source, at, text, ref), <c>evidence</c> (one line per entry),
/// <c>hasActivity</c>, <c>needsReview</c> and <c>sources</c> (source, status, count).
/// </remarks>
public sealed class StandupCollectActivityAction : IRunAction
{
    /// <summary>The catalogue reference.</summary>
    public const string Id = "standup.collectActivity";

    /// <summary>The most commits read from one repository.</summary>
    private const int CommitLimit = 200;

    /// <summary>The most tickets read from the tracker.</summary>
    private const int IssueLimit = 50;

    private readonly IServiceScopeFactory _scopes;
    private readonly IGitHistory _history;
    private readonly IIssueTrackerService _tracker;
    private readonly TimeProvider _time;

    public StandupCollectActivityAction(IServiceScopeFactory scopes, IGitHistory history, IIssueTrackerService tracker, TimeProvider? time = null)
    {
        _scopes = scopes;
        _history = history;
        _tracker = tracker;
        _time = time ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public string Uses => Id;

    /// <inheritdoc />
    public RunActionInfo Info { get; } = new(
        Id,
        "Standup: Collect activity",
        ["sources", "repository", "author", "project", "account", "since"],
        Writes: false);

    /// <inheritdoc />
    public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var sources = ActionArgs.Texts(request.With, "sources");
        if (sources.Count == 0) sources = ["git"];
        var since = Since(request.With);
        var author = ActionArgs.Text(request.With, "author") is { } named && named != "*" ? named : null;

        var entries = new List<Entry>();
        var coverage = new List<RunValue>();
        var needsReview = false;
        foreach (var source in sources.Distinct(StringComparer.Ordinal))
        {
            string status;
            var before = entries.Count;
            try
            {
                status = source switch
                {
                    "git" => await GitAsync(request, since, author, entries, ct).ConfigureAwait(false),
                    "jira" => await JiraAsync(request, since, entries, ct).ConfigureAwait(false),
                    _ => "unavailable",
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                status = "failed: " + ex.Message;
            }

            needsReview |= status != "ok";
            coverage.Add(RunValue.Map(
                ("source", RunValue.Of(source)),
                ("status", RunValue.Of(status)),
                ("count", RunValue.Of((long)(entries.Count - before)))));
        }

        entries.Sort((a, b) => a.At.CompareTo(b.At));
        return RunValue.Map(
            ("entries", RunValue.List(entries.Select(e => (RunValue)RunValue.Map(
                ("source", RunValue.Of(e.Source)),
                ("at", ActionArgs.Time(e.At)),
                ("text", RunValue.Of(e.Text)),
                ("ref", RunValue.Of(e.Ref)))))),
            ("evidence", RunValue.List(entries.Select(e => RunValue.Of(
                string.Create(CultureInfo.InvariantCulture, $"{e.Source} {e.Ref} ({e.At:yyyy-MM-dd HH:mm}): {e.Text}"))))),
            ("hasActivity", RunValue.Of(entries.Count > 0)),
            ("needsReview", RunValue.Of(needsReview)),
            ("sources", RunValue.List(coverage)));
    }

    /// <inheritdoc />
    /// <remarks>Reading has no effect to find again, so every call reads afresh.</remarks>
    public Task<RunValue> ProbeAsync(ActionRequest request, CancellationToken ct) => Task.FromResult<RunValue>(null!);

    /// <summary>The commits of the repository since the window began, by the author when one is named.</summary>
    private async Task<string> GitAsync(ActionRequest request, DateTimeOffset since, string? author, List<Entry> entries, CancellationToken ct)
    {
        var name = ActionArgs.Text(request.With, "repository")
            ?? throw new ArgumentException($"“{Id}” reads git but names no repository: set with.repository.");

        IReadOnlyList<Application.Dto.RepositoryListItem> repositories;
        await using var scope = _scopes.CreateAsyncScope();
        repositories = await scope.ServiceProvider.GetRequiredService<IRepoService>().ListRepositoriesAsync(ct).ConfigureAwait(false);
        var repository = RunRepositories.Resolve(repositories, name);
        // "me" is the setup's "configured Git author": the name the repository's commits are made under.
        if (author == "me")
            author = (await scope.ServiceProvider.GetRequiredService<IGitConfig>().GetGitUserAsync(repository.CanonicalPath, ct).ConfigureAwait(false)).Name ?? author;

        var commits = await _history.GetCommitsWithGraphAsync(repository.CanonicalPath, "HEAD", 0, CommitLimit, ct).ConfigureAwait(false);
        foreach (var commit in commits)
        {
            if (commit.At < since) continue;
            if (author is not null && !commit.Author.Contains(author, StringComparison.OrdinalIgnoreCase)) continue;
            entries.Add(new Entry("git", commit.At, commit.Subject, commit.ShortSha));
        }

        return "ok";
    }

    /// <summary>The tickets of the project updated since the window began.</summary>
    private async Task<string> JiraAsync(ActionRequest request, DateTimeOffset since, List<Entry> entries, CancellationToken ct)
    {
        var connection = ActionArgs.Text(request.With, "account", "connection") ?? request.Connection
            ?? throw new ArgumentException($"“{Id}” reads Jira but names no account: set with.account.");
        var project = ActionArgs.Text(request.With, "project");
        var updated = since.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        var jql = (project is null ? "" : $"project = \"{project.Replace("\"", "\\\"", StringComparison.Ordinal)}\" AND ")
            + $"updated >= \"{updated}\" AND (assignee = currentUser() OR reporter = currentUser()) ORDER BY updated ASC";

        var found = await _tracker.SearchAsync(connection, jql, IssueLimit, IssueReadOptions.FieldsOnly, ct).ConfigureAwait(false);
        foreach (var issue in found.Issues)
        {
            entries.Add(new Entry("jira", issue.Updated ?? since, $"{issue.Summary} [{issue.Status.Name}]", issue.Key));
        }

        return found.Truncated ? "partial" : "ok";
    }

    /// <summary>Where the window begins: <c>with.since</c>, or a day before now.</summary>
    private DateTimeOffset Since(RunValue with) =>
        ActionArgs.Text(with, "since") is { } text
            && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var since)
            ? since
            : _time.GetUtcNow().AddDays(-1);

    private sealed record Entry(string Source, DateTimeOffset At, string Text, string Ref);
}
