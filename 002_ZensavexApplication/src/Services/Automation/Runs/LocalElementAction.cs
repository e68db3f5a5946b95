using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs
{
    /// <summary>
    /// Runs a workspace's own program when a step uses local.&lt;name&gt;.
    ///
    /// The program is given the step's inputs, as JSON, on its standard input, and prints its output on its standard output.
    /// It runs in the run's worktree.
    /// </summary>
    public sealed class LocalElementAction : IRunAction
    {
        public const int MaxOutputChars = 1024 * 1024;


        private readonly LocalElement _element;
        private readonly ILocalElementRunner _runner;

        public LocalElementAction(LocalElement element, ILocalElementRunner runner)
        {
            _element = element ?? throw new ArgumentNullException(nameof(element));
            _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        }

        public string Uses => _element.Uses;


        public RunActionInfo Info => new(_element.Uses, _element.Title, _element.Inputs, Writes: true);


        public async Task<RunValue> ExecuteAsync(ActionRequest request, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(request);


            // A program of the workspace runs in the run's worktree.
            string? checkout = WorktreeOf(request.Run);
            // Without a worktree there is no directory to run in, so the step fails before the
            // runner is called.
            if (checkout is null)
                throw new InvalidOperationException(
                    "“" + _element.Title + "” runs in the run's worktree, and no agent of this run has prepared one yet.");


            var invocation = new LocalElementInvocation(
                Argv: _element.Argv,
                WorkingDirectory: checkout,
                StandardInput: (request.With as RunMap ?? RunValue.EmptyMap).ToJson(),
                Timeout: TimeSpan.FromSeconds(_element.TimeoutSeconds));


            LocalElementRunResult result = await _runner.RunAsync(invocation, ct).ConfigureAwait(false);
            if (result.ExitCode != 0)
            {
                // Standard error is preferred for the failure detail; standard output is used only
                // when standard error is empty or all whitespace.
                string detail = Tail(result.StandardError.Trim().Length > 0 ? result.StandardError : result.StandardOutput);
                throw new InvalidOperationException(
                    $"“{_element.Title}” exited with code {result.ExitCode}" + (detail.Length == 0 ? "." : ": " + detail));
            }


            return OutputOf(result.StandardOutput);
        }


        /// <summary>
        /// What the invocation printed, made a value. A program that prints nothing gets an empty map; output that is not JSON
        /// is given under "text".
        ///
        /// Output that is a JSON object is its own value; JSON of any other shape is given under "value".
        /// </summary>
        public static RunValue OutputOf(string? standardOutput)
        {
            string text = (standardOutput ?? "").Trim();
            // Output that is empty or only whitespace becomes an empty map rather than a "text"
            // entry.
            if (text.Length == 0) return RunValue.EmptyMap;


            if (RunValue.TryParseJson(text, out RunValue parsed))
                // A program that printed a map keeps it; one that printed a value of some other shape gets it under "value".
                return parsed is RunMap ? parsed : RunValue.Map(("value", parsed));


            // Output that does not parse as JSON is kept as trimmed text, so a program printing
            // plain words still yields a map.
            return RunValue.Map(("text", RunValue.Of(text)));
        }


        /// <inheritdoc />
        public Task<RunValue?> ProbeAsync(ActionRequest request, CancellationToken ct) => Task.FromResult<RunValue?>(null);


        /// <summary>
        /// Where a workspace program should run: the worktree whose mode is "run", or failing that the run's first worktree.
        /// Null if the run has no worktree at all yet.
        /// </summary>
        public static string? WorktreeOf(AutomationRun run)
        {
            ArgumentNullException.ThrowIfNull(run);


            System.Collections.Immutable.ImmutableArray<RunWorktree> worktrees = run.Context.Worktrees;
            // A worktree with mode "run" wins wherever it sits in the list; without one the first
            // worktree is used, and an empty list gives null.
            RunWorktree? chosen = worktrees.FirstOrDefault(w => w.Mode == "run") ?? worktrees.FirstOrDefault();
            return chosen?.Path;
        }


        private static string Tail(string text)
        {
            string trimmed = text.Trim();
            // Keeps the end of the text, where a failing program's last message usually is: at
            // most 400 characters, the last 399 after a leading ellipsis, so 1,000 characters of
            // output become "…" plus the final 399.
            return trimmed.Length <= 400 ? trimmed : "…" + trimmed[^399..];
        }
    }


    /// <summary>Finds workspace programs to run as steps.</summary>
    public sealed class LocalElementActions
    {
        private const string LocalPrefix = "local.";

        private readonly LocalElementStore _store;
        private readonly ILocalElementRunner _runner;

        public LocalElementActions(LocalElementStore store, ILocalElementRunner runner)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        }


        /// <summary>The action for "local.&lt;name&gt;", or null when no such program is declared.</summary>
        public IRunAction? Find(string uses)
        {
            // Only names with the exact, case-sensitive "local." prefix are looked up; null and
            // other names return null.
            if (uses is null || !uses.StartsWith(LocalPrefix, StringComparison.Ordinal)) return null;


            // The name after the prefix goes to the store as it stands, so "local.build" looks up
            // "build".
            LocalElement? element = _store.Find(uses[LocalPrefix.Length..]);
            return element is null ? null : new LocalElementAction(element, _runner);
        }
    }
}
