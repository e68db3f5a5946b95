using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The pure construction side of a run's agent: which executable to run and with which
/// arguments, decided from a step's harness, permission set, model, and effort. There is no
/// clock, process, or stream in here, so the whole matrix is testable by pure functions and a
/// viewer reuses <c>Build</c> instead of copying the switch.
/// </summary>
public static class AgentCommandLines
{
	/// <summary>
	/// The per-run command-line layout version. A persisted step records the version it was
	/// launched with, so a step live across an app upgrade still resumes with the flags it
	/// started under even if a later release changes the layout.
	/// </summary>
	public const int Version = 3;

	/// <summary>
	/// The file name Codex writes its final message to inside the run's execution folder.
	/// Without the flag the message is also rendered into stdout, where it would interleave
	/// with the event stream and cost a second full JSON pass in the reader.
	/// </summary>
	public const string LastMessageFileName = "last-message.txt";

	/// <summary>
	/// The folder inside the run's execution folder that a sandboxed writer may always write
	/// to: its outbox and its relocated single-file bundle.
	/// </summary>
	public const string AgentFolderName = "agent";

	/// <summary>
	/// The file name a run's outbox is written to. The execution folder holds it directly,
	/// and a sandboxed writer's writable folder holds it instead.
	/// </summary>
	public const string OutboxFileName = "outbox.jsonl";

	/// <summary>
	/// Collapses Claude's setting sources to nothing, irrespective of other arguments.
	///
	/// Left at Claude's default of reading user, project and local settings, a run would load
	/// whatever the machine holds.
	/// </summary>
	public const string NoSettingSources = "--setting-sources=";

	/// <summary>
	/// The rule Claude is always granted that lets it run <c>zensavex run</c> commands.
	/// </summary>
	public const string RunVerbsRule = "Bash(zensavex run:*)";

	/// <summary>
	/// The flag that keeps a confined Claude step from loading the ambient MCP configuration:
	/// only the servers given explicitly are used.
	/// </summary>
	public const string StrictMcpConfig = "--strict-mcp-config";

	/// <summary>
	/// The environment variable the .NET single-file host reads to decide where to unpack
	/// itself.
	///
	/// Its default is the executing user's temporary folder, which lies outside the sandbox's
	/// writable roots: relocating the bundle is what keeps a sandboxed run startable at all.
	/// </summary>
	public const string BundleExtractVariable = "DOTNET_BUNDLE_EXTRACT_BASE_DIR";

	/// <summary>
	/// The folder, inside the agent's writable folder, that the relocated bundle unpacks
	/// into.
	/// </summary>
	public const string BundleFolderName = "cli-bundle";

	/// <summary>
	/// The folder inside a run's execution folder that its harness may always write to.
	/// </summary>
	public static string AgentWritableFolder(string execFolder)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(execFolder);

		return Path.Combine(execFolder, AgentFolderName);
	}

	/// <summary>
	/// The outbox a step owns, reconstructed from its execution folder alone.
	///
	/// A sandboxed writer holds it inside its writable folder, the only place its
	/// confinement still lets it write; every other step holds it in the execution folder.
	/// </summary>
	public static string OutboxPath(AgentStepRequest request, string execFolder)
	{
		ArgumentNullException.ThrowIfNull(request);
		ArgumentException.ThrowIfNullOrWhiteSpace(execFolder);

		var folder = IsSandboxedWriter(request) ? AgentWritableFolder(execFolder) : execFolder;

		return Path.Combine(folder, OutboxFileName);
	}

	// A Codex writer under the workspace-write sandbox needs a place of its own to write.
	private static bool IsSandboxedWriter(AgentStepRequest request) =>
		AgentHarnesses.IsCodex(request.Harness) && request.Permissions == "development";

	/// <summary>
	/// The executable and its ordered arguments for one step of one run.
	///
	/// Claude is the complete definition: <c>claude -p --output-format stream-json --verbose
	/// --session-id --append-system-prompt --model --effort --permission-mode
	/// --allowedTools --disallowedTools --add-dir --plugin-dir --resume</c>. <c>--verbose</c> is
	/// required for the per-turn events to appear under <c>-p</c>.
	///
	/// Codex: <c>codex exec [resume] --json --skip-git-repo-check [-m] [-c model_reasoning_effort]
	/// -s &lt;sandbox&gt; -c approval_policy="never" -c notify=[] -o &lt;file&gt; [session] -</c>.
	/// The prompt goes on stdin behind <see cref="CodexPrompt"/>; its argument is the sentinel
	/// <c>-</c>. <c>--dangerously-bypass-approvals-and-sandbox</c> backs the full access preset
	/// and passes just the one flag rather than also naming a sandbox.
	/// </summary>
	/// <param name="request">The launch request the persisted step carries.</param>
	/// <param name="protocolText">The composed run protocol instruction.</param>
	/// <param name="execFolder">
	/// The run's execution folder: Codex's last-message file lives there, not inside the
	/// profile, because names would collide across reruns and concurrent runs would trample
	/// each other.
	/// </param>
	/// <param name="newSessionId">
	/// Claude's adapter-owned session id, pinned at first spawn by
	/// <c>--session-id</c> and resumed with <c>--resume</c>. Codex takes its own
	/// thread id from its first event and Zensavex passes none.
	/// </param>
	/// <param name="resumeSessionId">
	/// The baton's thread or conversation identifier, when this turn resumes an
	/// existing session. Null on a first spawn.
	/// </param>
	/// <param name="message">
	/// One follow-up turn's text when continuing an existing session. Null passes
	/// the prompt as it is.
	/// </param>
	/// <exception cref="ArgumentException">
	/// <paramref name="newSessionId" /> is absent on a first Claude turn, the one
	/// case the adapter cannot synthesize an id for.
	/// </exception>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="request" /> or <paramref name="protocolText" /> is null.
	/// </exception>
	/// <exception cref="ArgumentException">
	/// <paramref name="execFolder" /> is empty or whitespace.
	/// </exception>
	public static AgentCommandLine Build(
		AgentStepRequest request,
		string protocolText,
		string execFolder,
		string? newSessionId = null,
		string? resumeSessionId = null,
		string? message = null)
	{
		ArgumentNullException.ThrowIfNull(request);
		ArgumentNullException.ThrowIfNull(protocolText);
		ArgumentException.ThrowIfNullOrWhiteSpace(execFolder);

		// Only a first Claude turn needs a caller-chosen id. Codex takes its thread id from its
		// own first event, and a resumed turn already names its session.
		if (resumeSessionId is null && string.IsNullOrWhiteSpace(newSessionId) && !AgentHarnesses.IsCodex(request.Harness))
		{
			throw new ArgumentException("A first Claude turn needs the session id Zensavex chose for it.", nameof(newSessionId));
		}

		// A first spawn always sends the stored prompt and ignores any message. A resumed turn
		// sends the message, or the stored prompt when the message is null.
		var turn = resumeSessionId is null ? request.Prompt : message ?? request.Prompt;

		return AgentHarnesses.IsCodex(request.Harness)
			? Codex(request, protocolText, execFolder, resumeSessionId, turn)
			: Claude(request, protocolText, newSessionId, resumeSessionId, turn);
	}

	private static AgentCommandLine Claude(
		AgentStepRequest request,
		string protocolText,
		string? newSessionId,
		string? resumeSessionId,
		string turn)
	{
		var arguments = new List<string>
		{
			"-p",
			"--output-format", "stream-json",
			"--verbose",
		};

		// A first turn pins the session id the adapter chose; a later turn resumes it below.
		if (resumeSessionId is null)
		{
			// The check in Build guarantees a non-blank id here, because this branch runs only for
			// a first Claude turn.
			arguments.AddRange(["--session-id", newSessionId!]);
		}

		// Appended to the default prompt rather than substituted for it: the protocol adds to
		// what the harness already knows, and the prompt stays what the database says it was.
		arguments.AddRange(["--append-system-prompt", protocolText]);

		var model = Clean(request.Model);
		if (model is not null)
		{
			arguments.AddRange(["--model", model]);
		}

		var effort = Effort(request.Effort, defaultKnown: ClaudeEfforts, clampMax: false);
		if (effort is not null)
		{
			arguments.AddRange(["--effort", effort]);
		}

		// Permission mode and allow/deny lists are composed together: the persona's lists are
		// the floor and the workflow's grant only ever widens it.
		var (permissionMode, allowed, denied) = ClaudePermissions(request);

		// An external run short of full access is confined: it loads no ambient settings.
		var confined = request.External && request.Permissions != "fullAccess";

		// A Read-only run drops ambient settings even when it is not external, so machine settings
		// cannot widen what it may do.
		if (IsReadOnly(request) || confined)
		{
			arguments.Add(NoSettingSources);
		}

		if (confined)
		{
			// Only explicitly given MCP servers load, and the settings suppress hooks.
			arguments.Add(StrictMcpConfig);
			// The settings value is JSON built by ExternalClaudeSettings; Development adds the
			// sandbox block to the hook switch.
			arguments.AddRange(["--settings", ExternalClaudeSettings(request)]);
		}

		arguments.AddRange(["--permission-mode", permissionMode]);

		if (allowed.Count > 0)
		{
			arguments.Add("--allowedTools");
			arguments.AddRange(allowed);
		}

		if (denied.Count > 0)
		{
			arguments.Add("--disallowedTools");
			arguments.AddRange(denied);
		}

		// The worktree itself is never passed again. Distinct trims entries, drops blank ones and
		// removes ordinal duplicates, keeping the first occurrence.
		var extraDirs = Distinct(request.ExtraDirs.Where(d => !string.Equals(d, request.WorktreePath, StringComparison.Ordinal)));

		if (extraDirs.Count > 0)
		{
			arguments.Add("--add-dir");
			arguments.AddRange(extraDirs);
		}

		var plugin = Clean(request.SkillsPluginDir);

		if (plugin is not null)
		{
			arguments.AddRange(["--plugin-dir", plugin]);
		}

		// The resume flag goes last, after every policy flag, so a resumed turn carries the same
		// permissions as a first one.
		if (resumeSessionId is not null)
		{
			arguments.AddRange(["--resume", resumeSessionId]);
		}

		return new AgentCommandLine(arguments, turn);
	}

	// Claude's permission mode together with its allow and deny lists.
	private static (string Mode, List<string> Allowed, List<string> Denied) ClaudePermissions(AgentStepRequest request)
	{
		var denied = new List<string>();

		if (request.Permissions == "fullAccess")
		{
			// There is no allow list for a deny list to carve a hole through; only the
			// persona's own denials remain.
			denied.AddRange(request.DenyTools);
			// Full access has no allow list, and the permission mode is bypassPermissions rather
			// than dontAsk.
			return ("bypassPermissions", [], Distinct(denied));
		}

		var defaults = request.Permissions == "development" ? DevelopmentTools : ReadOnlyTools;

		// The run-verbs rule sits in every non-full-access allow list, whatever the persona or
		// workflow lists.
		var allowed = new List<string>(defaults) { RunVerbsRule };
		allowed.AddRange(request.AllowTools);
		allowed.AddRange(request.GrantedTools);

		if (request.External)
		{
			// Entries are matched by tool name, so a denied name also removes every specifier form
			// of it, for example both "Bash" and "Bash(git:*)".
			allowed.RemoveAll(static tool => ExternalRunPolicy.DeniedClaudeTools.Contains(ToolName(tool), StringComparer.Ordinal));
		}

		if (request.External && IsReadOnly(request))
		{
			// An external Read-only run keeps no shell rule, whichever source granted it.
			allowed.RemoveAll(WorkflowFormat.IsShellRule);
		}

		// A Read-only run must not be able to write at all, however the persona or the
		// frontend lists its tools.
		if (IsReadOnly(request))
		{
			denied.AddRange(ReadOnlyDenied);
		}

		if (request.External)
		{
			denied.AddRange(ExternalRunPolicy.DeniedClaudeTools);
		}

		// Claude consults the deny list before any allow rule, so the persona's denials
		// outrank every grant.
		denied.AddRange(request.DenyTools);

		// Both lists keep their first-seen order after trimming and deduplication, so the argument
		// vector is stable for identical input.
		return ("dontAsk", Distinct(allowed), Distinct(denied));
	}

	// The tool an allow or deny entry governs: an entry is `Name` or `Name(specifier)`.
	private static string ToolName(string rule)
	{
		var open = rule.IndexOf('(', StringComparison.Ordinal);
		// "Bash(zensavex run:*)" gives "Bash", and " Read " gives "Read". An entry with no
		// parenthesis is a name by itself.
		return (open < 0 ? rule : rule[..open]).Trim();
	}

	/// <summary>
	/// The value for Claude's <c>--settings</c> on a confined external run.
	///
	/// Hooks are always disabled. A Development run additionally gets Claude's sandbox:
	/// <c>failIfUnavailable</c> turns a missing sandbox into an error rather than a silent
	/// downgrade to ungated execution, and <c>allowUnsandboxedCommands</c> is refused.
	/// </summary>
	/// <param name="request">The launch request the persisted step carries.</param>
	internal static string ExternalClaudeSettings(AgentStepRequest request)
	{
		const string suppressed = "{\"disableAllHooks\":true}";

		if (request.Permissions != "development")
		{
			return suppressed;
		}

		return "{\"disableAllHooks\":true,\"sandbox\":{\"enabled\":true,\"failIfUnavailable\":true,\"allowUnsandboxedCommands\":false,\"autoAllowBashIfSandboxed\":false,\"network\":{\"allowUnixSockets\":[],\"allowLocalBinding\":false}}}";
	}

	/// <summary>
	/// Anything other than the two named presets counts as Read-only, including null or an unknown
	/// value.
	/// </summary>
	private static bool IsReadOnly(AgentStepRequest request) =>
		request.Permissions is not ("development" or "fullAccess");

	private static AgentCommandLine Codex(AgentStepRequest request, string protocolText, string execFolder, string? resumeSessionId, string turn)
	{
		var lastMessagePath = Path.Combine(execFolder, LastMessageFileName);
		var resuming = resumeSessionId is not null;

		var arguments = new List<string> { "exec" };

		if (resuming)
		{
			arguments.Add("resume");
		}

		arguments.AddRange(["--json", "--skip-git-repo-check"]);

		// A pinned model crosses as Codex's own exec `-m`; unpinned, the installation chooses its own.
		var model = Clean(request.Model);
		if (model is not null)
		{
			arguments.AddRange(["-m", model]);
		}

		var effort = Effort(request.Effort, defaultKnown: CodexEfforts, clampMax: true);

		if (effort is not null)
		{
			arguments.AddRange(["-c", "model_reasoning_effort=" + Toml(effort)]);
		}

		// Every other worktree belongs in the writable roots too, never as the sandbox's cwd.
		var extraDirs = Distinct(request.ExtraDirs.Where(d => !string.Equals(d, request.WorktreePath, StringComparison.Ordinal)));

		// The agent's own folder is always a writable root and comes last, so a sandboxed writer
		// can reach its outbox and bundle.
		var writableRoots = Distinct([.. extraDirs, AgentWritableFolder(execFolder)]);

		switch (request.Permissions)
		{
			case "fullAccess":
				arguments.Add("--dangerously-bypass-approvals-and-sandbox");
				break;

			case "development":
				if (resuming)
				{
					// Exec-level --sandbox does not govern `resume`, so the policy is pinned by
					// -c, with the writable roots given the same way.
					arguments.AddRange([
						"-c", "sandbox_mode=" + Toml("workspace-write"),
						"-c", "sandbox_workspace_write.writable_roots=[" + string.Join(", ", writableRoots.Select(Toml)) + "]",
					]);
				}
				else
				{
					// On a first turn the sandbox is named with exec's own flags, and each
					// writable root gets its own --add-dir.
					arguments.AddRange(["-s", "workspace-write"]);

					foreach (var dir in writableRoots)
					{
						arguments.AddRange(["--add-dir", dir]);
					}
				}
				break;

			// An unrecognized preset falls to the most restrictive sandbox rather than failing the
			// launch.
			default: // Read-only and anything a later build invents.
				arguments.AddRange(resuming
					? ["-c", "sandbox_mode=" + Toml("read-only")]
					: ["-s", "read-only"]);
				break;
		}

		// A non-interactive process must never wait on an approval, so it is pinned off
		// outside full access, which already bypasses approvals.
		if (request.Permissions != "fullAccess")
		{
			arguments.AddRange(["-c", "approval_policy=" + Toml("never")]);
		}

		if (request.External && request.Permissions != "fullAccess")
		{
			// An external run short of full access also loses network access in the workspace
			// sandbox, every MCP server and web search.
			arguments.AddRange(["-c", "sandbox_workspace_write.network_access=false", "-c", "mcp_servers={}", "-c", "tools.web_search=false"]);
		}

		// Turn-completion notifications are observational; suppress them.
		arguments.AddRange(["-c", "notify=[]"]);

		// The last message is read back from this file rather than scraped from stdout, so
		// `-o` is what keeps it out of the event stream.
		arguments.AddRange(["-o", lastMessagePath]);

		// The prompt goes on stdin rather than in the argument vector. The other worktrees are
		// named in it unless a first Development turn already passed them as writable roots.
		var placement = request.Permissions == "development" && !resuming ? [] : extraDirs;

		if (resuming)
		{
			// The session id must come after all options and before the stdin sentinel.
			arguments.Add(resumeSessionId!);
		}

		// The "-" sentinel stays the final argument, telling Codex to read the prompt from stdin.
		arguments.Add("-");

		return new AgentCommandLine(arguments, CodexPrompt(protocolText, request.InlineSkills, turn, placement), lastMessagePath);
	}

	/// <summary>
	/// The text piped to <c>codex exec -</c>: the protocol text, then the skill bodies and the
	/// other worktrees when there are any, then this turn's own words.
	///
	/// No instruction travels in the argument vector, where anyone who can list the process
	/// could read it.
	/// </summary>
	/// <param name="protocolText">The composed run protocol instruction.</param>
	/// <param name="inlineSkills">Registered skill bodies, empty for none.</param>
	/// <param name="turn">This turn's own words.</param>
	/// <param name="otherWorktrees">
	/// Every folder the workflow shares for the repository except this one; empty when
	/// none are named or they were passed as writable roots instead.
	/// </param>
	internal static string CodexPrompt(
		string protocolText,
		string inlineSkills,
		string turn,
		IReadOnlyList<string> otherWorktrees)
	{
		var prompt = new StringBuilder();

		// The protocol text is trimmed and wrapped in its own tag, with a blank line separating it
		// from what follows.
		prompt.Append("<zensavex-run-protocol>\n").Append(protocolText.Trim()).Append("\n</zensavex-run-protocol>\n\n");

		if (!string.IsNullOrWhiteSpace(inlineSkills))
		{
			prompt.Append(inlineSkills.Trim()).Append("\n\n");
		}

		if (otherWorktrees.Count > 0)
		{
			// Worktrees are listed one per line, in the order given.
			prompt.Append("<zensavex-run-worktrees>\n").AppendJoin('\n', otherWorktrees).Append("\n</zensavex-run-worktrees>\n\n");
		}

		// The turn text is appended untrimmed and always last, so it is the closing part of the
		// prompt.
		prompt.Append(turn);

		return prompt.ToString();
	}

	/// <summary>
	/// The variables a step's process is given so its <c>zensavex run</c> commands can identify
	/// the run, prove the token and find the outbox.
	///
	/// <c>ZENSAVEX_TAB_ID</c> is cleared rather than copied so a step does not inherit a tab to
	/// display into.
	/// </summary>
	/// <param name="key">The step's key.</param>
	/// <param name="token">The verifier's bearer token.</param>
	/// <param name="outboxPath">Where the protocol asks for the file.</param>
	public static IReadOnlyDictionary<string, string?> RunEnvironment(StepKey key, string token, string outboxPath) =>
		new Dictionary<string, string?>(StringComparer.Ordinal)
		{
			["ZENSAVEX_RUN_ID"] = key.RunId,
			["ZENSAVEX_RUN_EXEC"] = key.ExecId,
			["ZENSAVEX_RUN_TOKEN"] = token,
			["ZENSAVEX_RUN_OUTBOX"] = outboxPath,
			["ZENSAVEX_TAB_ID"] = null,
		};

	/// <summary>
	/// The folder the agent's process unpacks its single-file host into, or null when it
	/// keeps the platform default.
	///
	/// Only a sandboxed writer relocates it, into its own writable folder, so the extraction
	/// cannot collide across concurrent runs the way the shared temporary folder can.
	/// </summary>
	/// <param name="request">The launch request the persisted step carries.</param>
	/// <param name="execFolder">The run's execution folder.</param>
	public static string? BundleExtractDirectory(AgentStepRequest request, string execFolder)
	{
		ArgumentNullException.ThrowIfNull(request);
		ArgumentException.ThrowIfNullOrWhiteSpace(execFolder);

		return IsSandboxedWriter(request)
			? Path.Combine(AgentWritableFolder(execFolder), BundleFolderName)
			: null;
	}

	/// <summary>
	/// Quotes a string as a TOML basic string for Codex's <c>-c</c> values.
	/// </summary>
	/// <param name="value">The string, possibly containing quotes, backslashes or controls.</param>
	internal static string Toml(string value)
	{
		// The capacity covers the two enclosing quotes. Escaping can still grow the text beyond
		// it: a"b becomes "a\"b".
		var text = new StringBuilder(value.Length + 2).Append('"');

		foreach (var item in value)
		{
			switch (item)
			{
				case '"': text.Append("\\\""); break;
				case '\\': text.Append("\\\\"); break;
				case '\n': text.Append("\\n"); break;
				case '\r': text.Append("\\r"); break;
				case '\t': text.Append("\\t"); break;
				default:
					if (char.IsControl(item))
					{
						text.Append("\\u").Append(((int)item).ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
					}
					else
					{
						text.Append(item);
					}

					break;
			}
		}

		return text.Append('"').ToString();
	}

	// Effort sets differ per harness (Claude has no "minimal"; Codex has no "max") and an
	// unrecognized value would be swallowed by the harness, so an unknown effort is not
	// passed at all.
	private static string? Effort(string? effort, string[] defaultKnown, bool clampMax)
	{
		// Effort is matched case-insensitively: " High " becomes "high".
		var value = Clean(effort)?.ToLowerInvariant();

		if (value is null)
		{
			return null;
		}

		// Codex has no "max"; its nearest level is "xhigh".
		if (clampMax && value == "max")
		{
			// The clamp runs before the vocabulary check, so "max" reaches Codex as "xhigh"
			// instead of being dropped.
			value = "xhigh";
		}

		// A value outside the harness's set yields null, and the caller then omits the flag.
		return defaultKnown.Contains(value, StringComparer.Ordinal)
			? value
			: null;
	}

	/// <summary>
	/// Blank and whitespace-only input counts as absent, and anything else is trimmed.
	/// </summary>
	private static string? Clean(string? value) =>
		string.IsNullOrWhiteSpace(value) ? null : value.Trim();

	private static List<string> Distinct(IEnumerable<string> values)
	{
		// Comparison is ordinal, so entries differing only in case are both kept.
		var seen = new HashSet<string>(StringComparer.Ordinal);
		var result = new List<string>();

		foreach (var value in values)
		{
			var cleaned = Clean(value);
			if (cleaned is not null && seen.Add(cleaned))
			{
				result.Add(cleaned);
			}
		}

		return result;
	}

	/// <summary>
	/// The grant a Read-only step asks for without its workflow naming any: inspect files
	/// and the web, nothing more.
	/// </summary>
	public static IReadOnlyList<string> ReadOnlyTools { get; } = ["Read", "Glob", "Grep", "WebFetch"];

	/// <summary>
	/// What a Read-only step may not do however its grant lists it: the agent observes and
	/// prints, it does not edit.
	/// </summary>
	public static IReadOnlyList<string> ReadOnlyDenied { get; } = ["Edit", "Write", "NotebookEdit"];

	/// <summary>
	/// The grant a Development step starts from. Editing and shell access are the difference
	/// between this stance and <see cref="ReadOnlyTools" />.
	/// </summary>
	public static IReadOnlyList<string> DevelopmentTools { get; } = ["Read", "Glob", "Grep", "Edit", "Write", "NotebookEdit", "Bash", "WebFetch"];

	// Each harness's own effort vocabulary.
	private static readonly string[] ClaudeEfforts = ["low", "medium", "high", "xhigh", "max"];
	private static readonly string[] CodexEfforts = ["minimal", "low", "medium", "high", "xhigh"];
}
