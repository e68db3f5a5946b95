/*
 * Describes, as static data, the fields the node inspector shows for each workflow node type,
 * grouped into titled sections. The Settings dictionary maps a node type to its sections, and
 * SettingsFor returns an empty array for any type it lacks. The shared Policy sections (retry,
 * timeout, failure target) apply to every type, and AllFields flattens a type's settings first,
 * then the policy, keeping section and field order. The private helpers Section, Field, Note and
 * Kind build each spec. C# `with` expressions then fill in placeholders, choices, labels and
 * Visible predicates, which read the node's current values through Text, InMode, IsList and
 * Either.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>
/// The inspector form's catalog: which fields a node has, where each one lives in its mapping,
/// and how each is written. Field order inside a group is a presentation convention.
/// </summary>
internal static class WorkflowFormCatalog
{
    /// <summary>
    /// Id of the Branches field spec. That spec is placed at YamlPath.Root rather than at a path
    /// built from this id, so the id only names the control and is not a mapping key.
    /// </summary>
    public const string BranchesId = "branches";
    public const string InputsId = "inputs";
    public const string OutputsId = "outputs";
    /// <summary>
    /// Id of the control that Kind() builds. Condition and Switch put it first in their "Branch"
    /// section; as a root-level spec with the ConditionKind write, it converts between the two node
    /// types rather than setting a key.
    /// </summary>
    public const string KindId = "kind";

    /// <summary>
    /// Serves as both the Branches spec's label and the title of the Human node's last section, so
    /// changing it changes both places together.
    /// </summary>
    public const string BranchesTitle = "Branches";
    public const string NoPolicyNote = "No retry settings for this node.";
    public const string NoDataNote = "This node has no inputs or outputs.";
    public const string ReferenceNote = "Reference any upstream value with {{nodes.<id>.output.<field>}}.";
    /// <summary>
    /// Used by the Wait node's "event.sources" note, which appears only when its event value is a
    /// list; the single-source event, connection and with fields are hidden in that case.
    /// </summary>
    public const string SeveralSourcesNote = "Several event sources: edit them in YAML.";
    public const string ReadOnlyHelp = "This value has a shape the inspector cannot show: edit it in the YAML tab.";
    public const string NotConnected = "Not connected";

    /// <summary>
    /// Each option pairs the word kept in the mapping with the text shown to the user. Two choices
    /// are offered here, and their order is the order they are listed in.
    /// </summary>
    public static ImmutableArray<WorkflowFormOption> FailureWords { get; } = ImmutableArray.Create(
        new WorkflowFormOption("ask", "Ask me"),
        new WorkflowFormOption("fail", "Fail run"));

    /// <summary>
    /// Four time units, from seconds to days, followed by "never". "never" is not a unit but an
    /// explicit choice for no limit, so a Duration control can offer it alongside the units.
    /// </summary>
    public static ImmutableArray<WorkflowFormOption> DurationUnits { get; } = ImmutableArray.Create(
        new WorkflowFormOption("s", "Seconds"),
        new WorkflowFormOption("m", "Minutes"),
        new WorkflowFormOption("h", "Hours"),
        new WorkflowFormOption("d", "Days"),
        new WorkflowFormOption("never", "Never"));

    /// <summary>
    /// Top-level fields the catalog has deliberately not claimed, named with the reason.
    /// </summary>
    public static ImmutableArray<(string Path, string Reason)> Excluded { get; } = ImmutableArray.Create(
        ("type", "chosen in the palette; condition ⇄ switch is the Kind control, a conversion rather than a field"),
        ("name", "edited in the panel header (WorkflowNodeForm.Name, SetNodeName)"),
        ("event[].event", "several event sources are edited in the YAML tab (decision 9)"),
        ("event[].connection", "several event sources are edited in the YAML tab (decision 9)"),
        ("event[].with", "several event sources are edited in the YAML tab (decision 9)"));

    // ---------- option vocabularies ----------

    static readonly ImmutableArray<WorkflowFormOption> HarnessLabels = ImmutableArray.Create(
        new WorkflowFormOption("claude", "Claude Code"),
        new WorkflowFormOption("codex", "Codex"),
        new WorkflowFormOption("opencode", "OpenCode"));

    /// <summary>
    /// Shared by the Human node's ifNoAnswer.then field and the Wait node's ifNoEvent.then field.
    /// It must be declared above Settings: static field initializers run in textual order, and
    /// Settings reads this array while it is being built, so moving it below would hand those
    /// fields a default, uninitialised ImmutableArray. HarnessLabels follows the same rule.
    /// </summary>
    static readonly ImmutableArray<WorkflowFormOption> ThenLabels = ImmutableArray.Create(
        new WorkflowFormOption("fail", "Fail run"),
        new WorkflowFormOption("continue", "Continue"));

    // ---------- settings per node kind ----------

    static readonly string[] MemoryOperations = ["search", "read", "write"];

    /// <summary>
    /// Read only through SettingsFor. Parallel maps to an empty array, so it has no settings
    /// sections, just as a type missing from the dictionary has none. Dotted ids become nested
    /// paths: "ifNoAnswer.after" writes the "after" key inside "ifNoAnswer". Several fields depend
    /// on sibling values. Human choice, form and review fields use InMode, so for mode "form" only
    /// the Fields list and mirrorToSource appear among them. ifNoAnswer.default needs both then ==
    /// "continue" and mode "approval" or "choice". Wait swaps its event, connection and with fields
    /// for a note once event is a list. Memory query, record and limit pass the operation, the
    /// three MemoryOperations words and the subset they belong to into Either. Inside a section,
    /// fields keep the order written here.
    /// </summary>
    static readonly Dictionary<WorkflowNodeType, ImmutableArray<WorkflowFormSectionSpec>> Settings = new()
    {
        [WorkflowNodeType.Trigger] =
        [
            Section("Trigger",
                Field("event", "Event", WorkflowFormControl.Text) with
                    { Placeholder = "e.g. jira.issue.assigned", Help = "The event that starts this workflow, as its source names it." },
                Field("connection", "Connection", WorkflowFormControl.Suggest) with { Placeholder = "e.g. jira-work" },
                Field("with", "Parameters", WorkflowFormControl.Pairs) with
                    { Columns = ImmutableArray.Create("Name", "Value"), Help = "What the source filters by — a JQL query, a schedule's days and time. Values may use {{ … }}." }),
            Section("Start", Field("dedupeBy", "Deduplicate by", WorkflowFormControl.Expression) with
                { Placeholder = "e.g. event.issue.key", Help = "Events that give the same value start only one run." })
        ],
        [WorkflowNodeType.Agent] =
        [
            Section("Agent",
                Field("preset", "Preset", WorkflowFormControl.Select) with
                    { Write = WorkflowFormWrite.Preset, Choices = WorkflowFormChoices.Presets, Help = "Choosing a preset replaces the instructions, permissions, skills and output contract." },
                Field("harness", "Provider", WorkflowFormControl.Segment) with { Choices = WorkflowFormChoices.Vocabulary, Labels = HarnessLabels },
                Field("profile", "CLI profile", WorkflowFormControl.Suggest) with
                    { OptionsSource = "claude-profile", Help = "Profiles are the CLI configurations installed locally; the login stays inside the CLI." },
                Field("model", "Model", WorkflowFormControl.Suggest) with { OptionsSource = "harness-model", Placeholder = "Provider default" },
                Field("effort", "Effort", WorkflowFormControl.Suggest) with
                    { OptionsSource = "harness-effort", Placeholder = "Provider default", Help = "Mapped to each provider’s reasoning / effort setting." }),
            Section("Instructions",
                Field("instructions", "Instructions", WorkflowFormControl.Multiline),
                Field("skills", "Skills", WorkflowFormControl.Chips) with { Placeholder = "Add a skill" }),
            Section("Permissions",
                Field("permissions", "Permissions", WorkflowFormControl.Segment) with
                {
                    Choices = WorkflowFormChoices.Vocabulary,
                    Labels = ImmutableArray.Create(
                        new WorkflowFormOption("readOnly", "Read only"),
                        new WorkflowFormOption("development", "Development"),
                        new WorkflowFormOption("fullAccess", "Full access"))
                },
                Field("tools.allow", "Allowed tools", WorkflowFormControl.Chips) with { Placeholder = "e.g. Bash(dotnet test *)" },
                Field("tools.deny", "Denied tools", WorkflowFormControl.Chips) with { Placeholder = "e.g. Bash(git push *)" }),
            Section("Session & target",
                Field("reuseSessionOf", "Reuse session from", WorkflowFormControl.NodeReference) with
                    { Choices = WorkflowFormChoices.Agents, EmptyLabel = "New session", Help = "Continues that agent’s conversation and context window." },
                Field("repository", "Project", WorkflowFormControl.Suggest) with { OptionsSource = "repository", Placeholder = "owner/name" },
                Field("worktree", "Worktree", WorkflowFormControl.Select) with
                    {
                        Choices = WorkflowFormChoices.Vocabulary,
                        EmptyLabel = "Not set",
                        Labels = ImmutableArray.Create(
                            new WorkflowFormOption("run", "Reuse this run’s worktree"),
                            new WorkflowFormOption("isolated", "New worktree for this node"),
                            new WorkflowFormOption("main", "Main checkout (not isolated)")),
                    },
                Note("worktree.note", "The agent will edit your main checkout. Uncommitted work there can be overwritten.") with
                    { Visible = static c => c.Text("worktree") == "main" },
                Field("branch", "Branch", WorkflowFormControl.Expression) with { Placeholder = "e.g. automation/{{trigger.issue.key}}" }),
            Section("Output contract",
                Field("output", "Output fields", WorkflowFormControl.TypedPairs) with
                    { Columns = ImmutableArray.Create("Field", "Type", "Optional"), Choices = WorkflowFormChoices.FieldTypes },
                Field("strictOutput", "Retry when output doesn’t match (counts as an attempt)", WorkflowFormControl.Toggle))
        ],
        [WorkflowNodeType.Router] =
        [
            Section("Router",
                Field("harness", "Provider", WorkflowFormControl.Segment) with { Choices = WorkflowFormChoices.Vocabulary, Labels = HarnessLabels },
                Field("effort", "Effort", WorkflowFormControl.Suggest) with { OptionsSource = "harness-effort", Placeholder = "Provider default" },
                Field("input", "Input", WorkflowFormControl.Expression) with
                    { Placeholder = "e.g. trigger.message.text", Help = "What the router reads to choose a route." },
                Field("mayStart", "Workflows it may start", WorkflowFormControl.Chips) with { Placeholder = "A workflow id" })
        ],
        [WorkflowNodeType.Action] =
        [
            Section("Action",
                Field("uses", "Operation", WorkflowFormControl.Suggest) with
                    { Choices = WorkflowFormChoices.Operations, Placeholder = "extension.operation" },
                Field("connection", "Connection", WorkflowFormControl.Suggest) with { Placeholder = "e.g. gitlab-work" },
                Field("with", "Inputs", WorkflowFormControl.Pairs) with
                    { Columns = ImmutableArray.Create("Name", "Value"), Help = "The operation's parameters. Values may use {{ … }}." })
        ],
        [WorkflowNodeType.Condition] =
        [
            Section("Branch", Kind(),
                Field("if", "Condition", WorkflowFormControl.Expression) with
                    { Placeholder = "e.g. nodes.A4.output.verdict == \"approved\"" })
        ],
        [WorkflowNodeType.Switch] =
        [
            Section("Branch", Kind(),
                Field("value", "Switch on", WorkflowFormControl.Expression) with { Placeholder = "e.g. nodes.W2.output.status" })
        ],
        [WorkflowNodeType.Parallel] = [],
        [WorkflowNodeType.Join] =
        [
            Section("Join",
                Field("mode", "Continue when", WorkflowFormControl.Segment) with
                    { Choices = WorkflowFormChoices.Vocabulary, Labels = ImmutableArray.Create(new WorkflowFormOption("all", "All finish"), new WorkflowFormOption("any", "Any finishes"), new WorkflowFormOption("firstSuccess", "First success")) },
                Field("waitLimit", "Give up waiting after", WorkflowFormControl.Duration))
        ],
        [WorkflowNodeType.Human] =
        [
            Section("Ask",
                Field("mode", "Mode", WorkflowFormControl.Segment) with
                    {
                        Choices = WorkflowFormChoices.Vocabulary,
                        Labels = ImmutableArray.Create(new WorkflowFormOption("approval", "Approval"), new WorkflowFormOption("choice", "Choice"), new WorkflowFormOption("form", "Form"), new WorkflowFormOption("review", "Review & edit")),
                        Help = "Changing the mode keeps the branches of the old one; remove them on the canvas.",
                    },
                Field("channels", "Where to ask", WorkflowFormControl.Chips) with
                    { Choices = WorkflowFormChoices.Vocabulary, Labels = ImmutableArray.Create(new WorkflowFormOption("zensavex", "Zensavex"), new WorkflowFormOption("telegram", "Telegram")), },
                Field("message", "Message", WorkflowFormControl.Multiline)),
            Section("Choices",
                Field("choices", "Choices", WorkflowFormControl.OptionLists) with
                    { Columns = ImmutableArray.Create("Name", "Options"), Visible = static c => c.InMode(["choice"]) }),
            Section("Form fields",
                Field("fields", "Fields", WorkflowFormControl.TypedPairs) with
                    { Columns = ImmutableArray.Create("Field", "Type", "Optional"), Choices = WorkflowFormChoices.FieldTypes, Visible = static c => c.InMode(["form"]) },
                Field("mirrorToSource", "Also post the questions on the source", WorkflowFormControl.Toggle) with
                    { Help = "A Jira issue gets them as a comment.", Visible = static c => c.InMode(["form"]) }),
            Section("Editable content",
                Field("content", "Content to review", WorkflowFormControl.Expression) with
                    { Placeholder = "e.g. nodes.A2.output.draft", Visible = static c => c.InMode(["review"]) }),
            Section("Waiting",
                Field("ifNoAnswer.remindEvery", "Remind every", WorkflowFormControl.Duration),
                Field("ifNoAnswer.after", "Stop waiting after", WorkflowFormControl.Duration),
                Field("ifNoAnswer.then", "Then", WorkflowFormControl.Segment) with { Choices = WorkflowFormChoices.Vocabulary, Labels = ThenLabels },
                Field("ifNoAnswer.default", "Continue with", WorkflowFormControl.Text) with
                    { Placeholder = "approve, reject or an option", Help = "The branch to take when nobody answers: approve, reject, or one of the choice's options.", Visible = static c => c.Text("ifNoAnswer.then") == "continue" && c.InMode(["approval", "choice"]) }),
            Section(BranchesTitle,
                Field("routeBy", "Route by", WorkflowFormControl.Select) with
                    { Choices = WorkflowFormChoices.ChoiceKeys, Help = "The choice whose answer picks the branch.", Visible = static c => c.InMode(["choice"]) })
        ],
        [WorkflowNodeType.Wait] =
        [
            Section("Wait for",
                Field("event", "Event", WorkflowFormControl.Text) with
                    { Placeholder = "e.g. jira.issue.updated", Visible = static c => !c.IsList("event"), ShowWhenSet = false },
                Note("event.sources", SeveralSourcesNote) with { Path = YamlPath.Of("event"), Visible = static c => c.IsList("event") },
                Field("connection", "Connection", WorkflowFormControl.Suggest) with
                    { Placeholder = "e.g. jira-work", Visible = static c => !c.IsList("event") },
                Field("with", "Parameters", WorkflowFormControl.Pairs) with { Columns = ImmutableArray.Create("Name", "Value"), Visible = static c => !c.IsList("event") },
                Field("match", "Match", WorkflowFormControl.Expression) with { Placeholder = "e.g. event.issue.key == trigger.issue.key" },
                Field("correlateBy", "Correlate by", WorkflowFormControl.Expression) with { Placeholder = "e.g. trigger.issue.key" }),
            Section("Waiting",
                Field("ifNoEvent.remindEvery", "Remind every", WorkflowFormControl.Duration),
                Field("ifNoEvent.after", "Stop waiting after", WorkflowFormControl.Duration),
                Field("ifNoEvent.then", "Then", WorkflowFormControl.Segment) with { Choices = WorkflowFormChoices.Vocabulary, Labels = ThenLabels })
        ],
        [WorkflowNodeType.ReadEvents] =
        [
            Section("Read",
                Field("events", "Events", WorkflowFormControl.Chips) with { Placeholder = "e.g. jira.comment.created" },
                Field("since", "Since", WorkflowFormControl.Select) with
                    { Choices = WorkflowFormChoices.Vocabulary, EmptyLabel = "Not set", Labels = ImmutableArray.Create(new WorkflowFormOption("lastRun", "Last time this node ran"), new WorkflowFormOption("runStart", "Run start")) },
                Field("consume", "Mark as consumed", WorkflowFormControl.Toggle))
        ],
        [WorkflowNodeType.Delay] =
        [
            Section("Delay", Field("duration", "Wait", WorkflowFormControl.Duration))
        ],
        [WorkflowNodeType.Variables] =
        [
            Section("Variables",
                Field("values", "Values", WorkflowFormControl.Pairs) with
                    { Columns = ImmutableArray.Create("Name", "Value"), Help = "Read them as vars.<name>. Values may use {{ … }}." })
        ],
        [WorkflowNodeType.Memory] =
        [
            Section("Memory",
                Field("operation", "Operation", WorkflowFormControl.Segment) with
                    { Choices = WorkflowFormChoices.Vocabulary, Labels = ImmutableArray.Create(new WorkflowFormOption("search", "Search"), new WorkflowFormOption("read", "Read"), new WorkflowFormOption("write", "Write")) },
                Field("query", "Query", WorkflowFormControl.Expression) with
                    { Placeholder = "e.g. incidents similar to {{nodes.X1.output.signature}}", Visible = static c => c.Either("operation", MemoryOperations, ["search", "read"]) },
                Field("record", "Record", WorkflowFormControl.Expression) with
                    { Placeholder = "e.g. nodes.A1.output.summary", Visible = static c => c.Either("operation", MemoryOperations, ["write"]) },
                Field("limit", "Results", WorkflowFormControl.Number) with
                    { Unit = "records", Visible = static c => c.Either("operation", MemoryOperations, ["search", "read"]) })
        ],
        [WorkflowNodeType.Artifacts] =
        [
            Section("Collect",
                Field("collect", "Collect", WorkflowFormControl.Rows) with { Columns = ImmutableArray.Create("From", "Pattern"), Choices = WorkflowFormChoices.OtherNodes },
                Field("keepFor", "Keep for", WorkflowFormControl.Duration))
        ],
        [WorkflowNodeType.End] =
        [
            Section("End",
                Field("status", "Finish run as", WorkflowFormControl.Segment) with
                    { Choices = WorkflowFormChoices.Vocabulary, Labels = ImmutableArray.Create(new WorkflowFormOption("completed", "Completed"), new WorkflowFormOption("skipped", "Skipped"), new WorkflowFormOption("cancelled", "Cancelled")) },
                Field("result", "Run output", WorkflowFormControl.Expression) with { Placeholder = "e.g. nodes.X5.output.url" })
        ]
    };

    /// <summary>The settings sections of a node type; none for a type without settings.</summary>
    /// <param name="type">The node type.</param>
    public static ImmutableArray<WorkflowFormSectionSpec> SettingsFor(WorkflowNodeType type) =>
        Settings.TryGetValue(type, out var sections) ? sections : ImmutableArray<WorkflowFormSectionSpec>.Empty;

    // ---------- fields shared by every kind ----------

    /// <summary>
    /// The error policy, in the order a user reads it.
    /// </summary>
    public static ImmutableArray<WorkflowFormSectionSpec> Policy { get; } =
    [
        Section("Retry",
            Field("retry.max", "Attempts after a failure", WorkflowFormControl.Number) with { Unit = "retries" },
            Field("retry.delay", "Delay", WorkflowFormControl.Duration),
            Field("retry.backoff", "Backoff", WorkflowFormControl.Segment) with
                { Choices = WorkflowFormChoices.Vocabulary, Labels = ImmutableArray.Create(new WorkflowFormOption("double", "Doubling"), new WorkflowFormOption("fixed", "Fixed")) }),
        Section("Timeout", Field("timeout", "Node timeout", WorkflowFormControl.Duration), Field("idleTimeout", "Stop if the session is idle for", WorkflowFormControl.Duration)),
        Section("On failure", Field("onFailure", "When retries are exhausted", WorkflowFormControl.NodeReference) with
            { Choices = WorkflowFormChoices.FailureTargets, Help = "Go to a node draws a failure path on the canvas." })
    ];

    /// <summary>The outgoing branches, named and labelled — the panel half of the canvas conversation.</summary>
    public static WorkflowFormFieldSpec Branches { get; } = new(
        BranchesId, YamlPath.Root, BranchesTitle, WorkflowFormControl.Branches)
    {
        Write = WorkflowFormWrite.Transition,
        Columns = ImmutableArray.Create("Branch", "Goes to", "Label"),
        Placeholder = "Connect this node to the next ones on the canvas."
    };

    /// <summary>
    /// Every form field of a node type: its settings, then the shared policy.
    /// </summary>
    /// <param name="type">The node type.</param>
    public static IEnumerable<WorkflowFormFieldSpec> AllFields(WorkflowNodeType type) =>
        SettingsFor(type).SelectMany(static s => s.Fields).Concat(Policy.SelectMany(static s => s.Fields));

    /// <summary>
    /// Builds a titled section from its fields in the given order. The params array is copied with
    /// ToArray before ImmutableCollectionsMarshal.AsImmutableArray wraps it. That call wraps the
    /// array it is given without copying, so the copy keeps the section from sharing an array a
    /// caller passes explicitly and could later change. With no fields the section is empty.
    /// </summary>
    static WorkflowFormSectionSpec Section(string title, params WorkflowFormFieldSpec[] fields) =>
        new(title, ImmutableCollectionsMarshal.AsImmutableArray(fields.ToArray()));

    /// <summary>
    /// Keeps the dotted string as the field id and splits it on '.' for the mapping path. For
    /// example, "tools.allow" gives the segments "tools" and "allow", so the value lives under
    /// allow inside tools, while "model" stays a single top-level key. No extra options are set
    /// here; callers add them with `with`.
    /// </summary>
    static WorkflowFormFieldSpec Field(string dotted, string label, WorkflowFormControl control) =>
        new(dotted, YamlPath.Of(dotted.Split('.')), label, control);

    /// <summary>
    /// Builds a read-only line of text with an empty label and the Note control. Its text lives in
    /// Help and its write mode is None, so it never changes the mapping. The path defaults to the
    /// root; the Wait node's sources note replaces it with "event" through `with`.
    /// </summary>
    static WorkflowFormFieldSpec Note(string id, string text) =>
        new(id, YamlPath.Root, "", WorkflowFormControl.Note) { Write = WorkflowFormWrite.None, Help = text };

    /// <summary>
    /// Builds the Condition/Switch kind selector: the "kind" id, the root path, the Segment
    /// control, the Kinds choice list and the ConditionKind write. Because its path is the root
    /// rather than a key, picking a value goes through that write mode instead of storing a field.
    /// Excluded names this control as the reason "type" is not a form field.
    /// </summary>
    static WorkflowFormFieldSpec Kind() =>
        new(KindId, YamlPath.Root, "Kind", WorkflowFormControl.Segment) { Write = WorkflowFormWrite.ConditionKind, Choices = WorkflowFormChoices.Kinds };
}
