/*
 * Drives the CLI's automation and run commands as a child process in a CliSandbox, either alone or
 * with a TestGui whose dispatcher has the Ports fake bound to the three automation interfaces.
 * With the GUI up, events, starts, run lists and run verbs reach the fake, and its canned answers
 * decide the output and exit code. With the GUI down, an event is written to the inbox spool and a
 * run verb to the file named by ZENSAVEX_RUN_OUTBOX. A command that needs live data exits 3. Other
 * exit codes checked: 0 for success, 1 for a refusal with the app's words on stderr, and 2 for a
 * bad argument caught before anything is sent.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Dto.Automation.Runs;
using Zensavex.Application.Services.Automation;
using Zensavex.Application.Services.Automation.Runs;

namespace Zensavex.Tests.Cli;

/// <summary>
/// <c>zensavex automation …</c> and <c>zensavex run …</c> as a shell (or a run's agent) calls them:
/// through the GUI's dispatcher to the automation ports when the GUI is up, into the inbox spool or
/// the run's outbox when it is down.
/// </summary>
public sealed class CliAutomationTests
{
    /// <summary>
    /// These are the variables a run's agent process gets: run id, execution id and token. The CLI
    /// copies them into every verb, as the verb test checks field by field.
    /// </summary>
    private static readonly Dictionary<string, string> RunEnvironment = new()
    {
        ["ZENSAVEX_RUN_ID"] = "r-1",
        ["ZENSAVEX_RUN_EXEC"] = "e-1",
        ["ZENSAVEX_RUN_TOKEN"] = "tok-1",
    };

    /// <summary>The run engine's ports as the dispatcher sees them, recording what reaches them.</summary>
    private sealed class Ports : IAutomationIngress, IWorkflowRunQuery, IRunAgentGateway
    {
        /// <summary>
        /// Calls are recorded on the dispatcher's side and read by the test after the command
        /// exits, hence concurrent queues.
        /// </summary>
        public ConcurrentQueue<AutomationEvent> Events { get; } = new();
        public ConcurrentQueue<(string Workflow, RunValue Input)> Starts { get; } = new();
        public ConcurrentQueue<RunVerb> Verbs { get; } = new();
        /// <summary>
        /// Answer is accepted by default; a test swaps it out to make the run refuse the next verb.
        /// </summary>
        public RunVerbResult Answer { get; set; } = new(true);

        public Task<IngressResult> PublishAsync(AutomationEvent automationEvent, CancellationToken ct)
        {
            Events.Enqueue(automationEvent);
            // Every published event is accepted and reports run r-7, which the CLI prints.
            return Task.FromResult(new IngressResult(true, false, "r-7"));
        }

        public Task<StartResult> StartAsync(string workflowId, RunValue input, CancellationToken ct)
        {
            Starts.Enqueue((workflowId, input));
            // Every start returns run r-9 with no refusal text.
            return Task.FromResult(new StartResult("r-9", null));
        }

        /// <summary>
        /// Lookup by issue always refuses, with the issue key inside the message, so the CLI's
        /// refusal path can be checked.
        /// </summary>
        public Task<StartResult> StartOrFindForIssueAsync(string connection, string issueKey, string workflowId, CancellationToken ct)
            => Task.FromResult(new StartResult(null, $"No workflow starts for {issueKey}."));

        public Task<IReadOnlyList<WorkflowRunSummary>> ListAsync(string workflowId, bool includeFinished, CancellationToken ct)
        {
            // A single running run; the listing prints its title and key together.
            IReadOnlyList<WorkflowRunSummary> runs =
            [
                new("r-9", "deploy", "Deploy", "Ship 1.2", "jira:ABC-42", WorkflowRunPhase.Running, "build", null, 1,
                    DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow),
            ];
            return Task.FromResult(runs);
        }

        /// <summary>
        /// No test here reaches GetAsync, so it throws.
        /// </summary>
        public Task<WorkflowRunView> GetAsync(string runId, CancellationToken ct) => throw new NotSupportedException();

        public Task<RunVerbResult> ApplyAsync(RunVerb verb, CancellationToken ct)
        {
            Verbs.Enqueue(verb);
            // An accepted step.add is answered with an id: the verb's Id, or its ClientId when Id
            // is null. That id is what the CLI prints for the new step.
            return Task.FromResult(Answer.Accepted && verb.Op == "step.add"
                ? Answer with { Id = verb.Id ?? verb.ClientId }
                : Answer);
        }

        /// <summary>
        /// A fixed status: stage Build, running, one step line and a pending question, which the
        /// run status command prints.
        /// </summary>
        public Task<RunStatusView> StatusAsync(RunVerbOrigin origin, CancellationToken ct)
            => Task.FromResult(new RunStatusView(origin.RunId, origin.Exec, "Build", "running", ["s-1 [done] Compile"], "Deploy to prod?"));
    }

    /// <summary>
    /// The same Ports instance is registered under all three interfaces, so every port call lands
    /// in one recorder.
    /// </summary>
    private static Task<TestGui> StartGuiAsync(CliSandbox sandbox, Ports ports) =>
        TestGui.StartAsync(sandbox, services =>
        {
            services.AddSingleton<IAutomationIngress>(ports);
            services.AddSingleton<IWorkflowRunQuery>(ports);
            services.AddSingleton<IRunAgentGateway>(ports);
        });

    [Fact]
    public async Task Automation_event_is_spooled_while_the_gui_is_down()
    {
        using var sandbox = new CliSandbox();

        // No GUI is started, so the event cannot be delivered and is spooled instead.
        var result = await sandbox.RunAsync("automation", "event", "--type", "deploy.finished", "--key", "jira:ABC-42", "--payload", """{ "env": "prod" }""");

        Assert.True(result.ExitCode == 0, result.Error);
        Assert.Contains("queued", result.Out);
        // Spool files are found by AutomationInbox.FileSuffix under the data root's InboxRoot, and
        // exactly one must exist.
        var spooled = Directory.GetFiles(AutomationPaths.ForDataRoot(sandbox.DataRoot).InboxRoot, "*" + AutomationInbox.FileSuffix);
        var text = File.ReadAllText(Assert.Single(spooled));
        Assert.Contains("deploy.finished", text);
        Assert.Contains("jira:ABC-42", text);
    }

    [Fact]
    public async Task Automation_event_reaches_the_gui_ingress()
    {
        using var sandbox = new CliSandbox();
        var ports = new Ports();
        await using var gui = await StartGuiAsync(sandbox, ports);

        var result = await sandbox.RunAsync("automation", "event", "--type", "deploy.finished", "--dedupe", "d-1", "--payload", """{"env":"prod"}""");

        Assert.True(result.ExitCode == 0, result.Error);
        Assert.Contains("Event accepted (run r-7)", result.Out);
        var e = Assert.Single(ports.Events);
        // The --type value becomes the event's Id, and the command sets the source to cli.
        Assert.Equal("deploy.finished", e.Id);
        Assert.Equal("d-1", e.DedupeKey);
        Assert.Equal("cli", e.Source);
        Assert.Equal("""{"env":"prod"}""", e.Payload.ToJson());
    }

    [Fact]
    public async Task Automation_start_prints_the_run_and_runs_lists_it()
    {
        using var sandbox = new CliSandbox();
        var ports = new Ports();
        await using var gui = await StartGuiAsync(sandbox, ports);

        var started = await sandbox.RunAsync("automation", "start", "deploy", "--input", "env=prod");
        Assert.True(started.ExitCode == 0, started.Error);
        // The start command prints only the run id on stdout.
        Assert.Equal("r-9", started.Out.Trim());
        var (workflow, input) = Assert.Single(ports.Starts);
        Assert.Equal("deploy", workflow);
        // --input env=prod reaches the port as the JSON object {"env":"prod"}.
        Assert.Equal("""{"env":"prod"}""", input.ToJson());

        var listed = await sandbox.RunAsync("automation", "runs", "--all");
        Assert.True(listed.ExitCode == 0, listed.Error);
        Assert.Contains("r-9", listed.Out);
        Assert.Contains("Ship 1.2 [jira:ABC-42]", listed.Out);

        // A ticket the app finds no run for is a refusal: exit 1 with its words.
        var refused = await sandbox.RunAsync("automation", "start", "--issue", "ABC-1");
        Assert.Equal(1, refused.ExitCode);
        Assert.Contains("No workflow starts for ABC-1", refused.Error);
    }

    [Fact]
    public async Task Automation_runs_without_the_gui_exits_3()
    {
        using var sandbox = new CliSandbox();

        var result = await sandbox.RunAsync("automation", "runs");

        // The runs command has no offline path like event has, so without the app it exits 3.
        Assert.Equal(3, result.ExitCode);
        Assert.Contains("Zensavex is not running", result.Error);
    }

    [Fact]
    public async Task Run_verbs_reach_the_step_with_the_agents_token()
    {
        using var sandbox = new CliSandbox();
        var ports = new Ports();
        await using var gui = await StartGuiAsync(sandbox, ports);

        // RunInAsync takes the working directory, the stdin text and the environment before the
        // command arguments.
        var added = await sandbox.RunInAsync(sandbox.Root, null, RunEnvironment, "run", "step", "add", "--title", "Write the tests", "--kind", "check");
        Assert.True(added.ExitCode == 0, added.Error);
        var step = Assert.Single(ports.Verbs);
        Assert.Equal(("step.add", "r-1", "e-1", "tok-1", "check"), (step.Op, step.RunId, step.Exec, step.Token, step.Kind));
        // The printed id equals the verb's ClientId, because the fake echoes the ClientId back
        // when the verb has no Id.
        Assert.Equal(step.ClientId, added.Out.Trim());

        // "--output-file -" reads the output from stdin. The JSON reaches the run compacted, with
        // its whitespace dropped.
        var finished = await sandbox.RunInAsync(sandbox.Root, """{ "done": true }""", RunEnvironment, "run", "finish", "--output-file", "-");
        Assert.True(finished.ExitCode == 0, finished.Error);
        // Last() is used because the queue still holds the earlier step.add.
        Assert.Equal("""{"done":true}""", ports.Verbs.Last().OutputJson);

        var status = await sandbox.RunInAsync(sandbox.Root, null, RunEnvironment, "run", "status");
        Assert.True(status.ExitCode == 0, status.Error);
        Assert.Contains("Stage  Build (running)", status.Out);
        Assert.Contains("Deploy to prod?", status.Out);

        // A verb the run refuses exits 1 with the run's words.
        ports.Answer = new RunVerbResult(false, null, "The step e-1 is over.");
        var refused = await sandbox.RunInAsync(sandbox.Root, null, RunEnvironment, "run", "ask", "Ship it?");
        Assert.Equal(1, refused.ExitCode);
        Assert.Contains("The step e-1 is over.", refused.Error);
    }

    [Fact]
    public async Task A_run_verb_waits_in_the_outbox_while_the_gui_is_down()
    {
        using var sandbox = new CliSandbox();
        var outbox = Path.Combine(sandbox.Root, "outbox.jsonl");
        // The run environment is copied and an outbox path added. No GUI is started, so the verb
        // is appended to that file.
        var environment = new Dictionary<string, string>(RunEnvironment) { ["ZENSAVEX_RUN_OUTBOX"] = outbox };

        var added = await sandbox.RunInAsync(sandbox.Root, null, environment, "run", "step", "add", "--title", "Deploy");

        Assert.True(added.ExitCode == 0, added.Error);
        // RunVerbOutbox.Read parses the outbox file. The queued verb keeps the token and the
        // client id the CLI printed.
        var queued = Assert.Single(RunVerbOutbox.Read(outbox));
        Assert.Equal("step.add", queued.Op);
        Assert.Equal("tok-1", queued.Token);
        Assert.Equal(queued.ClientId, added.Out.Trim());
    }

    [Fact]
    public async Task A_bad_run_verb_value_exits_2_before_anything_is_sent()
    {
        using var sandbox = new CliSandbox();
        var outbox = Path.Combine(sandbox.Root, "outbox.jsonl");
        var environment = new Dictionary<string, string>(RunEnvironment) { ["ZENSAVEX_RUN_OUTBOX"] = outbox };

        // finished is not one of the allowed status values, so parsing fails.
        var result = await sandbox.RunInAsync(sandbox.Root, null, environment, "run", "step", "add", "--title", "Deploy", "--status", "finished");

        Assert.Equal(2, result.ExitCode);
        Assert.Contains("--status is running, done, failed or skipped", result.Error);
        // The outbox file is not even created, so the value was checked before any send or spool.
        Assert.False(File.Exists(outbox));
    }
}
