/*
 * Builds the zensavex command tree with System.CommandLine and runs it. Build resolves the shared
 * services once from the provider and creates two recursive options, --json and --verbose, that
 * every leaf action reads. It gives each leaf command an action that passes its parsed values
 * positionally to a static handler. InvokeAsync takes the root that Build returns, parses and
 * invokes the arguments, and then returns exit code 2 if parsing failed under the top-level run or
 * automation command. Custom parsers turn merge-strategy and agent-event words into enum values
 * and report unknown words as parse errors.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Domain.Enums;

namespace Zensavex.Cli.Commands;

/// <summary>
/// Builds the root <c>zensavex</c> command and its sub-commands.
/// </summary>
internal static class RootCommandBuilder
{
    /// <summary>
    /// Invokes <paramref name="root"/>; when a `run` or `automation`
    /// command fails to parse, the exit code is 2.
    /// </summary>
    public static async Task<int> InvokeAsync(
        RootCommand root, string[] args, InvocationConfiguration invocation,
        CancellationToken ct = default)
    {
        // Parsing and invoking are kept as separate steps so the same parse result can be checked
        // for errors after the invocation has finished.
        var parsed = root.Parse(args);
        // The invocation runs even when there are parse errors, so whatever it writes for them is
        // kept. Only the returned number is replaced below; every other command keeps this code
        // unchanged.
        var code = await parsed.InvokeAsync(invocation, ct);
        // Parse failures of the run protocol commands exit with 2.
        return parsed.Errors.Count > 0 && IsRunProtocolCommand(parsed.CommandResult) ? 2 : code;
    }

    /// <summary>
    /// Walks upward from the innermost parsed command, so a failure in any nested verb counts. For
    /// example, `zensavex run step add --bogus` yields the result for `add`, whose ancestors are
    /// `step`, then `run`, then the root.
    /// </summary>
    private static bool IsRunProtocolCommand(CommandResult command)
    {
        // Only CommandResult parents are followed. The root's Parent is null, so the loop ends
        // after checking the root.
        for (var current = command; current is not null;
            current = current.Parent as CommandResult)
        {
            // A command whose parent has no parent of its own is a direct child of the root. Only
            // such a child named run or automation matches, so a command named run nested
            // elsewhere (the automation start alias, for example) does not match by itself.
            // Command.Name is the declared name, not an alias that was typed.
            if (current.Parent is CommandResult { Parent: null }
                && current.Command.Name is "run" or "automation") return true;
        }
        // Reached when the failure is at root level with no subcommand, or under any other
        // top-level command. The caller then keeps the invocation's own code.
        return false;
    }

    /// <summary>
    /// Every service is resolved once, here, and captured by the action lambdas. A handler
    /// therefore gets the same instances on each invocation of the tree that is built.
    /// </summary>
    public static System.CommandLine.RootCommand Build(IServiceProvider services)
    {
        // The scope factory is passed to the repository-facing handlers instead of a resolved
        // scoped service.
        var sf = services.GetRequiredService<IServiceScopeFactory>();
        var gui = services.GetRequiredService<IGuiClient>();
        var appLauncher = services.GetRequiredService<IAppLauncher>();
        // GetService returns null rather than throwing when no reporting factory is registered, so
        // the report command still works with the default from CliServiceProvider.
        var reporting = services.GetService<Func<IProblemReportService>>() ?? CliServiceProvider.DefaultReporting;

        // These two instances are shared by every builder, and each action reads them with
        // GetValue. Because they are Recursive and added to the root below, they are valid on
        // every subcommand even though no subcommand adds them itself.
        var jsonOpt = new Option<bool>("--json") { Description = "Emit machine-readable JSON output.", Recursive = true };
        var verboseOpt = new Option<bool>("--verbose") { Description = "Print diagnostic messages to stderr (e.g. IPC routing).", Recursive = true };

        // The run and automation commands are added after this initializer because they also need
        // the automation context resolved below.
        var root = new System.CommandLine.RootCommand("zensavex — worktree-first Git CLI")
        {
            Subcommands =
            {
                BuildWorktreeCommand(sf, gui, jsonOpt, verboseOpt),
                BuildPrCommand(sf, gui, jsonOpt, verboseOpt),
                BuildStatusCommand(sf, jsonOpt),
                BuildAgentEventCommand(gui, verboseOpt),
                BuildStatuslineCommand(gui, verboseOpt),
                BuildOpenCommand(gui, appLauncher, jsonOpt, verboseOpt),
                BuildReportCommand(reporting, jsonOpt),
            },
        };
        // If no CliAutomationContext is registered, the run and automation verbs fall back to
        // CliAutomationContext.Default.
        var automationContext = services.GetService<CliAutomationContext>()
            ?? CliAutomationContext.Default;
        // The name of this command and of the next one is what IsRunProtocolCommand matches.
        // Renaming either would remove the exit-code-2 rule for that command.
        root.Subcommands.Add(BuildRunCommand(gui, automationContext, jsonOpt, verboseOpt));
        root.Subcommands.Add(BuildAutomationCommand(gui, appLauncher, automationContext, jsonOpt, verboseOpt));
        // Both shared options are also attached to the root here, so `zensavex --json ...` parses as
        // well as the recursive placement on sub-commands.
        root.Options.Add(jsonOpt);
        root.Options.Add(verboseOpt);
        return root;
    }

    /// <summary>
    /// `worktree` has only subcommands (new, ls, rm). The option instances declared here belong to
    /// those subcommands only.
    /// </summary>
    private static Command BuildWorktreeCommand(
        IServiceScopeFactory sf, IGuiClient gui, Option<bool> jsonOpt, Option<bool> verboseOpt)
    {
        var cmd = new Command("worktree", "Create, list and remove worktrees.");

        // An Argument<string> has an arity of exactly one by default, so a successful parse always
        // has a value. That is what the `!` on GetValue relies on.
        var ticketArg = new Argument<string>("ticket") { Description = "Ticket reference (e.g. ABC-123) or branch name." };
        var baseOpt = new Option<string?>("--base") { Description = "Base branch to fork from. Defaults to the repo's default branch." };
        var repoOpt = new Option<string?>("--repo") { Description = "Repository name (required when more than one is registered)." };

        var newCmd = new Command("new", "Create a new worktree for a ticket / branch.");
        newCmd.Arguments.Add(ticketArg);
        newCmd.Options.Add(baseOpt);
        newCmd.Options.Add(repoOpt);
        // Values go to the handler in positional order. --base and --repo are null when they are
        // not given, and --json and --verbose come from the recursive root options.
        newCmd.SetAction((parseResult, token) => WorktreeNewHandler.RunAsync(
            sf, gui,
            parseResult.GetValue(ticketArg)!,
            parseResult.GetValue(baseOpt),
            parseResult.GetValue(repoOpt),
            parseResult.GetValue(jsonOpt),
            parseResult.GetValue(verboseOpt),
            token));
        cmd.Subcommands.Add(newCmd);

        var lsCmd = new Command("ls", "List worktrees across all registered repositories.");
        // `ls` takes no arguments of its own and reads only --json. --verbose is accepted through
        // recursion but is not passed on.
        lsCmd.SetAction((parseResult, token) => WorktreeLsHandler.RunAsync(sf, parseResult.GetValue(jsonOpt), token));
        cmd.Subcommands.Add(lsCmd);

        var nameArg = new Argument<string>("name") { Description = "Worktree branch name or path segment to remove." };
        var deleteBranchOpt = new Option<bool>("--delete-branch") { Description = "Also delete the local branch after removing the worktree." };

        // The name is passed to the handler as typed. This builder does not resolve it against
        // branches or paths.
        var rmCmd = new Command("rm", "Remove a worktree by branch name.");
        rmCmd.Arguments.Add(nameArg);
        rmCmd.Options.Add(deleteBranchOpt);
        rmCmd.SetAction((parseResult, token) => WorktreeRmHandler.RunAsync(
            sf, gui,
            parseResult.GetValue(nameArg)!,
            parseResult.GetValue(deleteBranchOpt),
            parseResult.GetValue(jsonOpt),
            parseResult.GetValue(verboseOpt),
            token));
        cmd.Subcommands.Add(rmCmd);

        return cmd;
    }

    /// <summary>
    /// `pr` groups checkout, create, merge and list. Each uses its own option instances, because
    /// GetValue looks values up by instance, so two options both spelled --base or --repo do not
    /// clash.
    /// </summary>
    private static Command BuildPrCommand(
        IServiceScopeFactory sf, IGuiClient gui, Option<bool> jsonOpt, Option<bool> verboseOpt)
    {
        var cmd = new Command("pr", "Pull-request actions.");

        // The id or URL string is passed through unparsed. Telling the two forms apart is left to
        // the handler.
        var urlOrIdArg = new Argument<string>("url-or-id") { Description = "PR external id (e.g. 1234) or full URL." };

        var checkoutCmd = new Command("checkout", "Check out a pull request into a new worktree.");
        checkoutCmd.Arguments.Add(urlOrIdArg);
        checkoutCmd.SetAction((parseResult, token) => PrCheckoutHandler.RunAsync(
            sf, gui,
            parseResult.GetValue(urlOrIdArg)!,
            parseResult.GetValue(jsonOpt),
            parseResult.GetValue(verboseOpt),
            token));
        cmd.Subcommands.Add(checkoutCmd);

        // These three string options are null when they are omitted, and the handler receives them
        // as null.
        var titleOpt = new Option<string?>("--title") { Description = "PR title. Defaults to the last commit's summary line." };
        var bodyOpt = new Option<string?>("--body") { Description = "PR description. Defaults to the rest of the last commit message." };
        var createBaseOpt = new Option<string?>("--base") { Description = "Target branch to merge into. Defaults to the repo's default branch." };
        var draftOpt = new Option<bool>("--draft") { Description = "Open the PR as a draft." };

        var createCmd = new Command("create", "Open a pull request for the current worktree's branch.");
        createCmd.Options.Add(titleOpt);
        createCmd.Options.Add(bodyOpt);
        createCmd.Options.Add(createBaseOpt);
        createCmd.Options.Add(draftOpt);
        // The current directory is read when the action runs, not when the tree is built. That is
        // how create and list find the worktree the user is standing in.
        createCmd.SetAction((parseResult, token) => PrCreateHandler.RunAsync(
            sf,
            System.IO.Directory.GetCurrentDirectory(),
            parseResult.GetValue(titleOpt),
            parseResult.GetValue(bodyOpt),
            parseResult.GetValue(createBaseOpt),
            parseResult.GetValue(draftOpt),
            parseResult.GetValue(jsonOpt),
            parseResult.GetValue(verboseOpt),
            token));
        cmd.Subcommands.Add(createCmd);

        // This is a separate instance from the checkout argument even though it has the same name,
        // since an Argument object belongs to only one command.
        var mergeIdArg = new Argument<string>("url-or-id") { Description = "PR external id (e.g. 1234) or full URL." };
        // Arity ZeroOrOne lets a bare `--strategy` parse. ParseStrategy then sees no tokens and
        // returns Merge, while DefaultValueFactory supplies Merge when the option is absent. For
        // example, `--strategy Squash` yields Squash, `--strategy` yields Merge, and `--strategy
        // fast` yields a parse error.
        var strategyOpt = new Option<PrMergeStrategy>("--strategy")
        {
            Description = "Merge strategy: merge (default), squash, or rebase.",
            Arity = ArgumentArity.ZeroOrOne,
            CustomParser = ParseStrategy,
            DefaultValueFactory = _ => PrMergeStrategy.Merge,
        };
        var deleteSourceOpt = new Option<bool>("--delete-source")
        {
            Description = "Delete the source branch after a successful merge.",
        };

        var mergeCmd = new Command("merge", "Merge a pull request.");
        mergeCmd.Arguments.Add(mergeIdArg);
        mergeCmd.Options.Add(strategyOpt);
        mergeCmd.Options.Add(deleteSourceOpt);
        mergeCmd.SetAction((parseResult, token) => PrMergeHandler.RunAsync(
            sf,
            parseResult.GetValue(mergeIdArg)!,
            parseResult.GetValue(strategyOpt),
            parseResult.GetValue(deleteSourceOpt),
            parseResult.GetValue(jsonOpt),
            parseResult.GetValue(verboseOpt),
            token));
        cmd.Subcommands.Add(mergeCmd);

        var listRepoOpt = new Option<string?>("--repo") { Description = "Repository name. Defaults to the repo of the current directory." };
        var listAllOpt = new Option<bool>("--all") { Description = "Include merged/closed PRs, not just open ones." };

        var listCmd = new Command("list", "List open pull requests for the current repository.");
        listCmd.Options.Add(listRepoOpt);
        listCmd.Options.Add(listAllOpt);
        listCmd.SetAction((parseResult, token) => PrListHandler.RunAsync(
            sf,
            System.IO.Directory.GetCurrentDirectory(),
            parseResult.GetValue(listRepoOpt),
            parseResult.GetValue(listAllOpt),
            parseResult.GetValue(jsonOpt),
            parseResult.GetValue(verboseOpt),
            token));
        cmd.Subcommands.Add(listCmd);

        return cmd;
    }

    /// <summary>
    /// Matching ignores case because the token is lower-cased with the invariant culture first.
    /// </summary>
    private static PrMergeStrategy ParseStrategy(ArgumentResult result)
    {
        // A bare `--strategy` with no value arrives here with zero tokens and means the default
        // strategy.
        if (result.Tokens.Count == 0) return PrMergeStrategy.Merge;
        var raw = result.Tokens[0].Value;
        // Only the first token is read; arity ZeroOrOne allows at most one.
        return raw.ToLowerInvariant() switch
        {
            "merge" => PrMergeStrategy.Merge,
            "squash" => PrMergeStrategy.Squash,
            "rebase" => PrMergeStrategy.Rebase,
            _ => AddError(result, $"Invalid merge strategy '{raw}'. Expected: merge, squash, or rebase."),
        };
    }

    /// <summary>
    /// A switch expression arm must produce a value. This helper records the error on the argument
    /// result and returns Merge only as a placeholder, since the parse result now carries an error.
    /// </summary>
    private static PrMergeStrategy AddError(ArgumentResult result, string err)
    {
        result.AddError(err);
        return PrMergeStrategy.Merge;
    }

    /// <summary>
    /// agent-event reads --event and --agent and hands them to the handler together with --verbose.
    /// --json is not passed on.
    /// </summary>
    private static Command BuildAgentEventCommand(IGuiClient gui, Option<bool> verboseOpt)
    {
        // Required makes omitting --event a parse error. Because there is a custom parser, a value
        // is accepted only if ParseAgentKind maps it to an AgentEventKind.
        var eventOpt = new Option<AgentEventKind>("--event")
        {
            Description = "Agent status: started, working, waiting, idle, or ended.",
            CustomParser = ParseAgentKind,
            Required = true,
        };
        var agentOpt = new Option<string?>("--agent")
        {
            Description = "Reporting agent kind (for example: claude, codex or opencode).",
        };

        // Unmatched tokens go unreported, so hook callers can pass their own flags without failing
        // the parse. As a consequence, a misspelled Zensavex option is ignored silently here as well.
        var cmd = new Command("agent-event", "Report a coding-agent status event to a running Zensavex app (reads hook JSON on stdin).")
        {
            // Agent-specific hook flags are accepted and ignored.
            TreatUnmatchedTokensAsErrors = false,
            Options = { eventOpt, agentOpt },
        };
        // RunFromConsoleAsync is the console entry point, and --agent is null when it is not
        // given.
        cmd.SetAction((parseResult, token) => AgentEventHandler.RunFromConsoleAsync(
            gui,
            parseResult.GetValue(eventOpt),
            parseResult.GetValue(agentOpt),
            parseResult.GetValue(verboseOpt),
            token));
        return cmd;
    }

    /// <summary>
    /// statusline declares no options of its own; --verbose reaches it only through recursion.
    /// </summary>
    private static Command BuildStatuslineCommand(IGuiClient gui, Option<bool> verboseOpt)
    {
        var cmd = new Command("statusline", "Claude Code statusLine command: prints a compact status text and forwards live usage (model, context, rate-limit windows) to a running Zensavex app (reads statusline JSON on stdin).")
        {
            // The input is the JSON on stdin; extra arguments are ignored.
            TreatUnmatchedTokensAsErrors = false,
        };
        // The cancellation token comes before the verbose flag in this handler's parameter list,
        // unlike most other handlers here.
        cmd.SetAction((parseResult, token) => StatuslineHandler.RunAsync(
            gui, token, parseResult.GetValue(verboseOpt)));
        return cmd;
    }

    /// <summary>
    /// open receives the app launcher as well as the GUI client. Both options are passed through as
    /// null when they are absent.
    /// </summary>
    private static Command BuildOpenCommand(
        IGuiClient gui, IAppLauncher launcher, Option<bool> jsonOpt, Option<bool> verboseOpt)
    {
        var cwdOpt = new Option<string?>("--cwd")
        {
            Description = "Working directory of the session to continue. Defaults to the current directory.",
        };
        var sessionOpt = new Option<string?>("--session-id")
        {
            Description = "Claude Code session id to resume in the Zensavex terminal.",
        };

        var cmd = new Command("open", "Continue the current Claude Code session in the Zensavex app, launching it if it isn't running.")
        {
            Options = { cwdOpt, sessionOpt },
        };
        // Any default for a missing --cwd is applied inside OpenHandler, not by the option here.
        cmd.SetAction((parseResult, token) => OpenHandler.RunAsync(
            gui,
            launcher,
            parseResult.GetValue(cwdOpt),
            parseResult.GetValue(sessionOpt),
            parseResult.GetValue(jsonOpt),
            parseResult.GetValue(verboseOpt),
            token));
        return cmd;
    }

    /// <summary>
    /// The reporting factory is passed to the handler uncalled, so the report service is created
    /// only when the report action runs.
    /// </summary>
    private static Command BuildReportCommand(Func<IProblemReportService> reporting, Option<bool> jsonOpt)
    {
        var messageOpt = new Option<string?>("--message")
        {
            Description = "What went wrong. Sent exactly as typed; don't paste passwords, tokens or code.",
        };
        // The log options are independent booleans; this builder does not check any combination of
        // them.
        var logsOpt = new Option<bool>("--logs")
        {
            Description =
                "Include Zensavex's logs from the last 3 days. Without the app's database they are "
                + "cleaned by stricter rules, so they are left out unless you ask.",
        };
        var olderLogsOpt = new Option<bool>("--older-logs")
        {
            Description = "Also include the logs from 4–7 days ago.",
        };
        var legacyLogsOpt = new Option<bool>("--legacy-logs")
        {
            Description =
                "Also include the logs from before this version. They are cleaned by pattern "
                + "matching only: save the report and check them before sending.",
        };
        var saveOpt = new Option<string?>("--save")
        {
            Description = "Save the report (a zip) to this path.",
        };
        var sendOpt = new Option<bool>("--send")
        {
            Description = "Show the report, ask, and send it to Zensavex's developer only if you answer y. Needs an interactive terminal.",
        };
        // Hidden only removes the option from help output. It is still parsed and passed to the
        // handler.
        var selftestOpt = new Option<bool>("--selftest")
        {
            Description = "Build a minimal self-test report (app and system details only), for checking the report service.",
            Hidden = true,
        };

        var cmd = new Command(
            "report",
            "Prepare a problem report with personal details removed: Zensavex's logs, crash details and app and system details. Nothing is sent unless you pass --send and confirm.")
        {
            Options =
            {
                messageOpt, logsOpt, olderLogsOpt, legacyLogsOpt, saveOpt, sendOpt, selftestOpt,
            },
        };
        // The Options record is positional, and its argument order does not follow the option
        // declaration order; --logs is seventh. Several fields are booleans, so moving one
        // argument would silently swap flags without a compile error. Console streams and the
        // interactivity check are taken when the action runs.
        cmd.SetAction((parseResult, token) => ReportHandler.RunAsync(
            reporting,
            new ReportHandler.Options(
                parseResult.GetValue(messageOpt),
                parseResult.GetValue(olderLogsOpt),
                parseResult.GetValue(saveOpt),
                parseResult.GetValue(jsonOpt),
                parseResult.GetValue(sendOpt),
                parseResult.GetValue(selftestOpt),
                parseResult.GetValue(logsOpt),
                parseResult.GetValue(legacyLogsOpt)),
            Console.In,
            Console.Out,
            Console.Error,
            isInteractive: !Console.IsInputRedirected,
            token));
        return cmd;
    }

    /// <summary>
    /// Matches case-insensitively against seven words, including the two subagent kinds, and
    /// reports anything else as a parse error.
    /// </summary>
    private static AgentEventKind ParseAgentKind(ArgumentResult result)
    {
        // The zero-token branch reports a missing value in this command's own words, listing every
        // accepted word.
        if (result.Tokens.Count == 0)
        {
            result.AddError("Missing --event value. Expected: started, working, waiting, idle, ended, subagent-started, or subagent-stopped.");
            return AgentEventKind.Idle;
        }

        var raw = result.Tokens[0].Value;
        // For example, `--event Subagent-Started` is lower-cased to subagent-started and maps to
        // SubagentStarted.
        return raw.ToLowerInvariant() switch
        {
            "started" => AgentEventKind.Started,
            "working" => AgentEventKind.Working,
            "waiting" => AgentEventKind.Waiting,
            "idle" => AgentEventKind.Idle,
            "ended" => AgentEventKind.Ended,
            "subagent-started" => AgentEventKind.SubagentStarted,
            "subagent-stopped" => AgentEventKind.SubagentStopped,
            _ => AddKindError(result, raw),
        };
    }

    /// <summary>
    /// Like AddError, this lets the default switch arm record an error and still yield a value.
    /// Idle is only a placeholder on a failed parse.
    /// </summary>
    private static AgentEventKind AddKindError(ArgumentResult result, string raw)
    {
        result.AddError($"Invalid agent event '{raw}'. Expected: started, working, waiting, idle, ended, subagent-started, or subagent-stopped.");
        return AgentEventKind.Idle;
    }

    /// <summary>
    /// status reads only --json and gives the handler the scope factory.
    /// </summary>
    private static Command BuildStatusCommand(IServiceScopeFactory sf, Option<bool> jsonOpt)
    {
        var cmd = new Command("status", "Show overall zensavex state across registered repositories.");
        cmd.SetAction((parseResult, token) => StatusHandler.RunAsync(sf, parseResult.GetValue(jsonOpt), token));
        return cmd;
    }

    /// <summary>
    /// Every run verb passes the GUI client and automation context to RunVerbHandler, along with
    /// the shared --json and --verbose. Kinds and statuses are taken as plain strings, and no
    /// values are checked here. The defaults named in the descriptions are not applied by these
    /// options.
    /// </summary>
    private static Command BuildRunCommand(
        IGuiClient gui, CliAutomationContext cx, Option<bool> jsonOpt, Option<bool> verboseOpt)
    {
        // The verbs a run's agents call.
        var cmd = new Command("run", "Report from inside a Zensavex workflow run (used by the run's agents).");

        // All step-add options are optional strings and reach the handler as null when omitted.
        var addTitleOpt = new Option<string?>("--title") { Description = "What you do." };
        var addKindOpt = new Option<string?>("--kind")
        {
            Description = "work, check, action or note (default: work).",
        };
        var addStatusOpt = new Option<string?>("--status")
        {
            Description = "running, done, failed or skipped (default: running).",
        };
        var addDetailOpt = new Option<string?>("--detail") { Description = "More about the step." };
        var addIdOpt = new Option<string?>("--id") { Description = "The step's id (default: a new one, printed)." };
        var step = new Command("step", "Record the work of this step.");
        var stepAdd = new Command("add", "Add a step; prints its id.")
        {
            Options = { addTitleOpt, addKindOpt, addStatusOpt, addDetailOpt, addIdOpt },
        };
        // StepAddAsync receives title, kind, status, detail and id in that order.
        stepAdd.SetAction((r, token) => RunVerbHandler.StepAddAsync(
            gui, cx, r.GetValue(addTitleOpt), r.GetValue(addKindOpt), r.GetValue(addStatusOpt),
            r.GetValue(addDetailOpt), r.GetValue(addIdOpt),
            r.GetValue(jsonOpt), r.GetValue(verboseOpt), token));
        step.Subcommands.Add(stepAdd);

        // Unlike step add, step update requires its id as a positional argument, so `zensavex run
        // step update` without one fails to parse and exits with 2.
        var updateIdArg = new Argument<string>("id") { Description = "The id `zensavex run step add` printed." };
        var updateStatusOpt = new Option<string?>("--status")
        {
            Description = "running, done, failed or skipped.",
        };
        var updateResultOpt = new Option<string?>("--result") { Description = "The outcome." };
        var updateLinkOpt = new Option<string?>("--link") { Description = "A URL for the step (a PR, a CI run)." };
        var stepUpdate = new Command("update", "Update a step you added.")
        {
            Arguments = { updateIdArg },
            Options = { updateStatusOpt, updateResultOpt, updateLinkOpt },
        };
        stepUpdate.SetAction((r, token) => RunVerbHandler.StepUpdateAsync(
            gui, cx, r.GetValue(updateIdArg)!, r.GetValue(updateStatusOpt), r.GetValue(updateResultOpt),
            r.GetValue(updateLinkOpt),
            r.GetValue(jsonOpt), r.GetValue(verboseOpt), token));
        step.Subcommands.Add(stepUpdate);
        cmd.Subcommands.Add(step);

        // expect takes only options, so every value, including the event name, may be null when it
        // reaches the handler.
        var expectEventOpt = new Option<string?>("--event")
        {
            Description = "The event to wait for (for example pr.checks.passed).",
        };
        var expectOnOpt = new Option<string?>("--on")
        {
            Description = "What it is about (a PR URL, a ticket key).",
        };
        // A repeatable option: `--match a=1 --match b=2` yields the array ["a=1", "b=2"]. The
        // key=value strings are passed unsplit.
        var expectMatchOpt = new Option<string[]>("--match")
        {
            Description = "key=value the event must carry (repeatable).",
        };
        var expectNoteOpt = new Option<string?>("--note") { Description = "Why you wait." };
        // The alias lets `zensavex run wait` invoke the same command and action as `expect`.
        var expect = new Command("expect", "Register a wait (CI, a review, a person) and end your turn; Zensavex resumes you.")
        {
            Aliases = { "wait" },
            Options = { expectEventOpt, expectOnOpt, expectMatchOpt, expectNoteOpt },
        };
        expect.SetAction((r, token) => RunVerbHandler.ExpectAsync(
            gui, cx, r.GetValue(expectEventOpt), r.GetValue(expectOnOpt), r.GetValue(expectMatchOpt),
            r.GetValue(expectNoteOpt), r.GetValue(jsonOpt), r.GetValue(verboseOpt), token));
        cmd.Subcommands.Add(expect);

        // The question can be given positionally or with --question. ZeroOrOne arity allows both,
        // either or neither, and the handler receives both values.
        var askArg = new Argument<string?>("question")
        {
            Description = "The question (or --question).",
            Arity = ArgumentArity.ZeroOrOne,
        };
        var askQuestionOpt = new Option<string?>("--question") { Description = "The question." };
        var askOptionOpt = new Option<string[]>("--option") { Description = "A choice to offer (repeatable)." };
        var askRecommendOpt = new Option<string?>("--recommend") { Description = "Your advice." };
        var askContextOpt = new Option<string?>("--context")
        {
            Description = "What the user needs to know to answer.",
        };
        var ask = new Command("ask", "Ask the user, then end your turn; the answer comes as the next message.")
        {
            Arguments = { askArg },
            Options = { askQuestionOpt, askOptionOpt, askRecommendOpt, askContextOpt },
        };
        // The --question value is passed before the positional question. The handler decides which
        // of the two is used.
        ask.SetAction((r, token) => RunVerbHandler.AskAsync(
            gui, cx, r.GetValue(askQuestionOpt), r.GetValue(askArg), r.GetValue(askOptionOpt),
            r.GetValue(askRecommendOpt), r.GetValue(askContextOpt), r.GetValue(jsonOpt),
            r.GetValue(verboseOpt), token));
        cmd.Subcommands.Add(ask);

        // A step proposes a change to its stage's promised result.
        var proposeArg = new Argument<string?>("change")
        {
            Description = "The change (or --change).",
            Arity = ArgumentArity.ZeroOrOne,
        };
        var proposeChangeOpt = new Option<string?>("--change") { Description = "What to change in the promised result." };
        var proposeReasonOpt = new Option<string?>("--reason") { Description = "Why." };
        var proposeOptionOpt = new Option<string[]>("--option") { Description = "A choice to offer (repeatable)." };
        var propose = new Command("propose", "Propose a change to the stage's promised result, then end your turn.")
        {
            Arguments = { proposeArg },
            Options = { proposeChangeOpt, proposeReasonOpt, proposeOptionOpt },
        };
        // As with ask, the option value is passed ahead of the positional one, and each may be
        // null.
        propose.SetAction((r, token) => RunVerbHandler.ProposeAsync(
            gui, cx, r.GetValue(proposeChangeOpt), r.GetValue(proposeArg), r.GetValue(proposeReasonOpt),
            r.GetValue(proposeOptionOpt), r.GetValue(jsonOpt), r.GetValue(verboseOpt), token));
        cmd.Subcommands.Add(propose);

        // If --kind is left null, the kind is not set here. The URL-based default in the
        // description is left to the handler.
        var linkKindOpt = new Option<string?>("--kind") { Description = "pr, mr, issue or doc (default: from the URL)." };
        var linkUrlOpt = new Option<string?>("--url") { Description = "The link." };
        var linkTitleOpt = new Option<string?>("--title") { Description = "Its title." };
        var link = new Command("link", "Register a PR/MR, issue or document of this task.")
        {
            Options = { linkKindOpt, linkUrlOpt, linkTitleOpt },
        };
        link.SetAction((r, token) => RunVerbHandler.LinkAsync(
            gui, cx, r.GetValue(linkKindOpt), r.GetValue(linkUrlOpt), r.GetValue(linkTitleOpt),
            r.GetValue(jsonOpt), r.GetValue(verboseOpt), token));
        cmd.Subcommands.Add(link);

        // --output and --output-file are both passed on, and this builder does not reject giving
        // both.
        var finishStatusOpt = new Option<string?>("--status") { Description = "ok (default) or failed." };
        var finishSummaryOpt = new Option<string?>("--summary") { Description = "What was done, or why it failed." };
        var finishOutputOpt = new Option<string?>("--output") { Description = "The stage's result as JSON." };
        var finishOutputFileOpt = new Option<string?>("--output-file")
        {
            Description = "A file holding the result JSON (- for stdin).",
        };
        // The alias lets `zensavex run done` invoke this command.
        var finish = new Command("finish", "Finish the stage with its result, then end your turn.")
        {
            Aliases = { "done" },
            Options = { finishStatusOpt, finishSummaryOpt, finishOutputOpt, finishOutputFileOpt },
        };
        finish.SetAction((r, token) => RunVerbHandler.FinishAsync(
            gui, cx, r.GetValue(finishStatusOpt), r.GetValue(finishSummaryOpt), r.GetValue(finishOutputOpt),
            r.GetValue(finishOutputFileOpt), r.GetValue(jsonOpt), r.GetValue(verboseOpt), token));
        cmd.Subcommands.Add(finish);

        // This `status` is a child of run and is distinct from the top-level status command, which
        // reads repositories through the scope factory.
        var runStatus = new Command("status", "Show this step's stage, your steps and a pending question.");
        runStatus.SetAction((r, token) => RunVerbHandler.StatusAsync(
            gui, cx, r.GetValue(jsonOpt), r.GetValue(verboseOpt), token));
        cmd.Subcommands.Add(runStatus);

        return cmd;
    }

    /// <summary>
    /// Parse failures anywhere under automation also exit with 2, because IsRunProtocolCommand
    /// matches it as a top-level command.
    /// </summary>
    private static Command BuildAutomationCommand(
        IGuiClient gui, IAppLauncher launcher, CliAutomationContext cx,
        Option<bool> jsonOpt, Option<bool> verboseOpt)
    {
        // The workflow automation surface: send events, start workflows, list runs.
        var cmd = new Command("automation", "Send events to Zensavex workflows, start them and list their runs.");

        // All event options are optional strings. The payload may come from --payload or from
        // --payload-file, and both are passed to the handler.
        var typeOpt = new Option<string?>("--type") { Description = "The event (for example deploy.finished)." };
        var connectionOpt = new Option<string?>("--connection") { Description = "The connection it comes from." };
        var keyOpt = new Option<string?>("--key")
        {
            Description = "The correlation key of the run it is about (for example jira:ABC-42).",
        };
        var dedupeOpt = new Option<string?>("--dedupe")
        {
            Description = "This occurrence's unique key: a resend with the same key is dropped.",
        };
        var payloadOpt = new Option<string?>("--payload") { Description = "The event's JSON." };
        var payloadFileOpt = new Option<string?>("--payload-file")
        {
            Description = "A file holding the event's JSON (- for stdin).",
        };
        var eventCmd = new Command("event", "Send an event to Zensavex's workflows; queued while Zensavex is not running.")
        {
            Options = { typeOpt, connectionOpt, keyOpt, dedupeOpt, payloadOpt, payloadFileOpt },
        };
        // Only the event handler also receives the dedupe key. It is passed as given.
        eventCmd.SetAction((r, token) => AutomationEventHandler.RunAsync(
            gui, cx, r.GetValue(typeOpt), r.GetValue(connectionOpt), r.GetValue(keyOpt), r.GetValue(dedupeOpt),
            r.GetValue(payloadOpt), r.GetValue(payloadFileOpt),
            r.GetValue(jsonOpt), r.GetValue(verboseOpt), token));
        cmd.Subcommands.Add(eventCmd);

        // The workflow argument may be omitted because --issue can be used instead. With ZeroOrOne
        // arity it arrives as null when it is absent.
        var workflowArg = new Argument<string?>("workflow")
        {
            Description = "The workflow's id or name.",
            Arity = ArgumentArity.ZeroOrOne,
        };
        var inputOpt = new Option<string[]>("--input")
        {
            Description = "key=value for the run's input (repeatable).",
        };
        var inputJsonOpt = new Option<string?>("--input-json") { Description = "The run's input as one JSON object." };
        var issueOpt = new Option<string?>("--issue")
        {
            Description = "A ticket key: find its run, or start one.",
        };
        var startConnectionOpt = new Option<string?>("--connection") { Description = "The tracker connection of --issue." };
        // The alias means `zensavex automation run X` is the same as `automation start X`. Only
        // start receives the app launcher among the automation verbs.
        var start = new Command("start", "Start a workflow, or find the run of a ticket (--issue); prints the run id.")
        {
            Aliases = { "run" },
            Arguments = { workflowArg },
            Options = { inputOpt, inputJsonOpt, issueOpt, startConnectionOpt },
        };
        start.SetAction((r, token) => AutomationRunHandler.StartAsync(
            gui, launcher, cx, r.GetValue(workflowArg), r.GetValue(inputOpt), r.GetValue(inputJsonOpt),
            r.GetValue(issueOpt), r.GetValue(startConnectionOpt),
            r.GetValue(jsonOpt), r.GetValue(verboseOpt), token));
        cmd.Subcommands.Add(start);

        // runs filters by --workflow and --all. Both are passed unchanged to ListAsync.
        var runsWorkflowOpt = new Option<string?>("--workflow")
        {
            Description = "Only this workflow's runs.",
        };
        var allOpt = new Option<bool>("--all")
        {
            Description = "Include the recently finished runs.",
        };
        var runs = new Command("runs", "List workflow runs (active ones; --all for finished ones too).")
        {
            Options = { runsWorkflowOpt, allOpt },
        };
        // ListAsync receives the optional workflow filter and the --all flag before the shared
        // --json and --verbose options.
        runs.SetAction((r, token) => AutomationRunHandler.ListAsync(
            gui, cx, r.GetValue(runsWorkflowOpt), r.GetValue(allOpt), r.GetValue(jsonOpt), r.GetValue(verboseOpt), token));
        cmd.Subcommands.Add(runs);

        return cmd;
    }
}
