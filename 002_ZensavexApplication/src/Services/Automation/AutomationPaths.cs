/*
 * Works out, once in the constructor, the folder and file paths the automation runtime uses under
 * a data root, and exposes them as read-only strings. Root and WorkflowsRoot come from
 * DataRootLayout, and the other folders sit directly under Root. The repositories folder is passed
 * in separately, or placed under the data root by ForDataRoot. Only path strings are built;
 * nothing on disk is touched.
 */
using Zensavex.Domain;

namespace Zensavex.Application.Services.Automation;

/// <summary>
/// Filesystem layout for the automation runtime: the automation root
/// and the folders beneath it, plus where workflows, repositories and
/// standalone data live.
/// </summary>
public sealed class AutomationPaths : IAutomationPaths
{
    public AutomationPaths(string dataRoot, string repositoriesRoot)
    {
        // Null throws ArgumentNullException, and empty or whitespace throws ArgumentException,
        // before any path is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoriesRoot);
        Root = DataRootLayout.Automation(dataRoot);
        WorkflowsRoot = DataRootLayout.AutomationWorkflows(dataRoot);
        // These folders hang off Root, so they follow whatever DataRootLayout.Automation returns.
        RunsRoot = Path.Combine(Root, "runs");
        InboxRoot = Path.Combine(Root, "inbox");
        RulesRoot = Path.Combine(Root, "rules");
        TelegramRoot = Path.Combine(Root, "telegram");
        SetupRoot = Path.Combine(Root, "setup");
        SkillsRoot = Path.Combine(Root, "skills");
        ElementsRoot = Path.Combine(Root, "elements");
        MemoryRoot = Path.Combine(Root, "memory");
        TmpRoot = Path.Combine(Root, "tmp");
        // This is a file path, not a folder.
        CursorsFile = Path.Combine(Root, "cursors.json");
        RepositoriesRoot = repositoriesRoot;
        StandaloneRoot = DataRootLayout.Standalone(dataRoot);
    }

    /// <summary>
    /// For example, a data root of "/data" gives "/data/repositories" on Unix.
    /// </summary>
    public static AutomationPaths ForDataRoot(string dataRoot)
        => new(dataRoot, Path.Combine(dataRoot, "repositories"));

    public string Root { get; }
    public string WorkflowsRoot { get; }
    public string RunsRoot { get; }
    public string InboxRoot { get; }
    public string RulesRoot { get; }
    public string TelegramRoot { get; }
    public string SetupRoot { get; }
    public string SkillsRoot { get; }
    public string ElementsRoot { get; }
    public string MemoryRoot { get; }
    public string TmpRoot { get; }
    public string CursorsFile { get; }
    public string RepositoriesRoot { get; }
    public string StandaloneRoot { get; }
}
