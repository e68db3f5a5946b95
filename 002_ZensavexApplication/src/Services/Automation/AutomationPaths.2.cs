/*
 * Builds, once at construction, every path the automation feature uses from a data root. Root and
 * WorkflowsRoot come from DataRootLayout, and the rest are fixed children of Root. The constructor
 * accepts any repositories location, while ForDataRoot places it under the data root itself.
 */
using Zensavex.Domain;

namespace Zensavex.Application.Services.Automation;

public sealed class AutomationPaths : IAutomationPaths
{
    public AutomationPaths(string dataRoot, string repositoriesRoot)
    {
        // Blank roots throw before any path is combined, so every property is set once the object
        // exists.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoriesRoot);

        Root = DataRootLayout.Automation(dataRoot);
        WorkflowsRoot = DataRootLayout.AutomationWorkflows(dataRoot);
        // If Root were "/d/automation", this would give "/d/automation/runs".
        RunsRoot = Path.Combine(Root, "runs");
        InboxRoot = Path.Combine(Root, "inbox");
        RulesRoot = Path.Combine(Root, "rules");
        TelegramRoot = Path.Combine(Root, "telegram");
        SetupRoot = Path.Combine(Root, "setup");
        SkillsRoot = Path.Combine(Root, "skills");
        ElementsRoot = Path.Combine(Root, "elements");
        MemoryRoot = Path.Combine(Root, "memory");
        TmpRoot = Path.Combine(Root, "tmp");
        CursorsFile = Path.Combine(Root, "cursors.json");
        RepositoriesRoot = repositoriesRoot;
    }

    /// <summary>
    /// ForDataRoot("/data") sets RepositoriesRoot to "/data/repositories", beside Root rather than
    /// inside it.
    /// </summary>
    public static AutomationPaths ForDataRoot(string dataRoot) =>
        new(dataRoot, Path.Combine(dataRoot, "repositories"));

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
}
