using System;
using System.Linq;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A command the proposal would run. Shown before anything runs, because this is where arbitrary
/// commands enter a workflow and the user is the gate on them.
/// </summary>
public sealed class WorkflowSetupElementViewModel
{
    public WorkflowSetupElementViewModel(SetupProposedElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // The element id gains a "local." prefix; "lint" becomes "local.lint", also the title
        // fallback.
        Uses = "local." + element.Id;
        Title = string.IsNullOrWhiteSpace(element.Title) ? Uses : element.Title;
        // Joined with single spaces for display only; arguments containing spaces are not quoted.
        Command = string.Join(" ", element.Argv);
        IsConfirmed = element.Confirmed;
        State = element.Confirmed ? "Confirmed" : "Needs your OK";
    }

    public string Uses { get; }

    public string Title { get; }

    /// <summary>The real argv, joined.</summary>
    public string Command { get; }

    public bool IsConfirmed { get; }

    public string State { get; }
}
