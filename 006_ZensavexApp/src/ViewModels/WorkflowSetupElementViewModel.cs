using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>One step the proposed skill will own.</summary>
public sealed class WorkflowSetupElementViewModel
{
    public WorkflowSetupElementViewModel(SetupProposedElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // The "local." prefix is also the fallback title, so an untitled step still shows a
        // unique, readable name.
        Uses = "local." + element.Id;
        Title = string.IsNullOrWhiteSpace(element.Title) ? Uses : element.Title;
        // Arguments are joined with single spaces and not quoted, so an argument containing spaces
        // reads ambiguously here.
        Command = string.Join(" ", element.Argv);
        IsConfirmed = element.Confirmed;
        State = element.Confirmed ? "Confirmed" : "Needs your OK";
    }

    public string Uses { get; }

    public string Title { get; }

    /// <summary>The exact argv the step runs, so the reader checks what is run and not the slug.</summary>
    public string Command { get; }

    public bool IsConfirmed { get; }

    public string State { get; }
}
