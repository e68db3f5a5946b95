namespace Zensavex.Application.Dto.Ipc;

/// <summary>
/// Names of every run-timeline author verb the <c>run.appendEvent</c> IPC command
/// accepts. The MCP server's per-verb tools translate caller arguments into these
/// constants, kept independent of the Script context to avoid the Application
/// context depending on its compile pipeline.
/// </summary>
public static class IpcRunVerbOps {
    /// <summary>Append a new step to the run timeline.</summary>
    public const string StepAdd = "step.add";

    /// <summary>Patch an existing timeline step (body append, expect resolution,
    /// artifact link).</summary>
    public const string StepUpdate = "step.update";

    /// <summary>Declare an `Expect` step.</summary>
    public const string Expect = "expect";

    /// <summary>Declare an `AskQuestion` step.</summary>
    public const string Ask = "ask";

    /// <summary>Declare a `Propose` step for a follow-up wizard.</summary>
    public const string Propose = "propose";

    /// <summary>Append a `Link` step.</summary>
    public const string Link = "link";

    /// <summary>Mark the run as Completed or Failed.</summary>
    public const string Finish = "finish";

    /// <summary>The closed set of valid author verbs, in vocabulary order.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> All {
        // The list repeats the literal strings rather than referencing the constants above, so
        // adding or renaming a verb means editing both places; a verb present as a constant but
        // absent here would not appear in the closed set. The list is built once by the
        // initializer and returned as the same instance on every read.
        get;
    } = [
        "step.add",
        "step.update",
        "expect",
        "ask",
        "propose",
        "link",
        "finish",
    ];
}
