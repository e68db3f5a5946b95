/*
 * Drives the workflow setup session as the application's container builds it, with a scripted
 * model in place of a real one. Each test builds its own container under a new temp root, resolves
 * a WorkflowSetupSession, starts it manually or from a template, and then sends typed words, picks
 * an option or retries. The scripted model logs every request and answers with whatever its Answer
 * holds at the moment of the call, so a test can change the reply between turns. Every assertion
 * reads the session's Snapshot after the awaited call.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Model;
using Zensavex.Application.Services.Automation.Setup;
using Zensavex.Application.Services;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;
using Zensavex.Git;
using Zensavex.Git.FileSystem;
using Zensavex.Integrations;
using Zensavex.Persistence;
using Zensavex.Tests.Application;

namespace Zensavex.Tests.Automation.Setup;

/// <summary>
/// The setup session as the automation composition wires it: the user's words go to the headless
/// model, and its answer comes back as a proposed workflow.
/// </summary>
public class WorkflowSetupSessionTests
{
    /// <summary>Answers every call with the current answer.</summary>
    private sealed class ScriptedModel(string answer) : IHeadlessModel
    {
        /// <summary>
        /// Read on each AskAsync call, so setting it between turns changes only the replies that
        /// come after.
        /// </summary>
        public string Answer { get; set; } = answer;
        /// <summary>
        /// Kept in call order; tests count these to learn how many turns reached the model, or
        /// search them for the user's words.
        /// </summary>
        public List<HeadlessModelRequest> Requests { get; } = [];
        public string AvailableEngine => "claude";
        public IReadOnlyList<string> InstalledEngines => ["claude"];
        /// <summary>
        /// Always reports success with no failure, so any Failure the session shows comes from how
        /// it reads the answer text.
        /// </summary>
        public Task<HeadlessModelResponse> AskAsync(HeadlessModelRequest request, CancellationToken ct)
        {
            Requests.Add(request);
            return Task.FromResult(new HeadlessModelResponse(Answer, "claude", HeadlessModelFailure.None, null));
        }
    }

    private static string Template()
    {
        // The template is embedded in the assembly that holds WorkflowSetupSession; a missing
        // resource gives a null stream, and the reader throws on it.
        using var stream = typeof(WorkflowSetupSession).Assembly.GetManifestResourceStream("Zensavex.Automation.Templates.standup-digest.workflow.yaml")!;
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>
    /// A well-formed reply with next set to "propose" whose YAML is the standup-digest template, so
    /// the session's proposal is named "Standup digest".
    /// </summary>
    private static string Proposal() => JsonSerializer.Serialize(new
    {
        reply = "Here is a draft.",
        question = (object?)null,
        proposal = new
        {
            name = "Standup digest",
            description = "Sums up yesterday's work.",
            yaml = Template(),
            changes = Array.Empty<string>(),
            evidence = Array.Empty<object>(),
            elements = Array.Empty<object>(),
            rules = (object?)null,
        },
        connection = (object?)null,
        next = "propose",
    });

    private static (WorkflowSetupSession Session, ServiceProvider Provider) Session(IHeadlessModel model)
    {
        // A new GUID per call keeps the database and paths of each session apart from every other
        // test.
        var root = Path.Combine(Path.GetTempPath(), "zx-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var services = new ServiceCollection();
        services.AddSingleton<IAppPaths>(new AppCoreHost.TempAppPaths(root));
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddZensavexApplication(databasePath: Path.Combine(root, "state.db"));
        // The program hands the container its one event log.
        services.AddSingleton<IEventLogService>(new EventLogService());
        // The generic type is inferred from the parameter, so this registers the instance as
        // IHeadlessModel, the service the session asks for.
        services.AddSingleton(model);
        var provider = services.BuildServiceProvider();
        // The caller owns the provider and disposes it, which also disposes the session's
        // singletons.
        return (provider.GetRequiredService<WorkflowSetupSession>(), provider);
    }

    [Fact]
    public async Task TheUsersWordsBecomeAProposedWorkflow()
    {
        var model = new ScriptedModel(Proposal());
        var (session, provider) = Session(model);
        using var _ = provider;

        // The session is started before the first SendAsync; each test follows this order.
        await session.StartManualAsync(CancellationToken.None);
        await session.SendAsync("every morning, sum up what I did yesterday", CancellationToken.None);

        Assert.Null(session.Snapshot.Failure);
        Assert.NotNull(session.Snapshot.Proposal);
        Assert.Equal("Standup digest", session.Snapshot.Proposal!.Name);
        // The user's words reach the model inside the prompt of a request.
        Assert.Contains(model.Requests, r => r.Prompt.Contains("sum up what I did yesterday"));
    }

    [Fact]
    public async Task AnAnswerThatCannotBeParsedFailsAndARetryProposes()
    {
        // An answer that is not JSON makes the turn fail: Failure is set and no proposal appears.
        var model = new ScriptedModel("not json");
        var (session, provider) = Session(model);
        using var _ = provider;

        await session.StartManualAsync(CancellationToken.None);
        await session.SendAsync("every morning, sum up what I did yesterday", CancellationToken.None);
        Assert.NotNull(session.Snapshot.Failure);
        Assert.Null(session.Snapshot.Proposal);

        model.Answer = Proposal();
        // The retry asks again and reads the new answer, which clears the failure and yields the
        // proposal.
        await session.RetryAsync(CancellationToken.None);
        Assert.Null(session.Snapshot.Failure);
        Assert.Equal("Standup digest", session.Snapshot.Proposal?.Name);
    }

    [Fact]
    public async Task PickingOneOptionOfAQuestionAnswersItAndTheModelGoesOn()
    {
        // A reply with next "ask" holding one single-choice question with two options and no free
        // text.
        var question = JsonSerializer.Serialize(new
        {
            reply = "One thing first.",
            question = new
            {
                id = "when",
                text = "When should it run?",
                options = new[] { new { id = "morning", label = "Every morning" }, new { id = "evening", label = "Every evening" } },
                multi = false,
                allowFreeText = false,
            },
            proposal = (object?)null,
            connection = (object?)null,
            next = "ask",
        });
        var model = new ScriptedModel(question);
        var (session, provider) = Session(model);
        using var _ = provider;

        await session.StartManualAsync(CancellationToken.None);
        await session.SendAsync("sum up what I did yesterday", CancellationToken.None);
        var asked = session.Snapshot.Question;
        Assert.NotNull(asked);

        model.Answer = Proposal();
        // The question has exactly one part; Single throws otherwise.
        var option = asked!.Parts.Single().Options.First(o => o.Label == "Every morning");
        // The option is chosen by id under the question's AnswerId; two requests in total show the
        // choice started exactly one more model turn.
        await session.ChooseAsync(asked.AnswerId, [option.Id], CancellationToken.None);

        Assert.Equal("Standup digest", session.Snapshot.Proposal?.Name);
        Assert.Equal(2, model.Requests.Count);
    }

    [Fact]
    public async Task ATypedAnswerAnswersTheTemplatesQuestionAndTheNextOneFollows()
    {
        var model = new ScriptedModel(Proposal());
        var (session, provider) = Session(model);
        using var _ = provider;

        // Starting from a template asks the template's own questions, and typed answers fill them
        // one after another.
        await session.StartFromTemplateAsync("standup-digest", CancellationToken.None);
        foreach (var typed in new[] { "Answer myself", "Personal report", "Manual notes", "Yesterday", "Weekdays" })
            await session.SendAsync(typed, CancellationToken.None);
        Assert.Equal("At what local time is the report due?", session.Snapshot.Question?.Text);

        await session.SendAsync("08:45", CancellationToken.None);
        Assert.Equal("Which time zone?", session.Snapshot.Question?.Text);
        foreach (var typed in new[] { "Etc/UTC", "30 minutes", "English", "Short bullet list", "Claude Code", "Review in Zensavex first" })
            await session.SendAsync(typed, CancellationToken.None);

        // The due time typed earlier is written into the proposal's YAML as a quoted at value.
        Assert.Contains("at: \"08:45\"", session.Snapshot.Proposal?.Yaml);
        // No request reached the model even though it had a proposal ready, so the whole template
        // dialogue and its proposal were produced without it.
        Assert.Empty(model.Requests);
    }
}
