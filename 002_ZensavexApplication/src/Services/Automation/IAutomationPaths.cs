namespace Zensavex.Application.Services.Automation;

/// <summary>
/// Where the automation runtime keeps its files: the automation root, the folders beneath it, and
/// where workflows, repositories and standalone data live. <see cref="AutomationPaths"/> is the layout.
/// </summary>
public interface IAutomationPaths
{
    string Root { get; }
    string WorkflowsRoot { get; }
    string RunsRoot { get; }
    string InboxRoot { get; }
    string RulesRoot { get; }
    string TelegramRoot { get; }
    string SetupRoot { get; }
    string SkillsRoot { get; }
    string ElementsRoot { get; }
    string MemoryRoot { get; }
    string TmpRoot { get; }
    string CursorsFile { get; }
    string RepositoriesRoot { get; }
    string StandaloneRoot { get; }
}
