using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Zensavex.Application.Services.Automation.Setup;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The user's turn in the setup chat. One option sends as soon as it is chosen; several stage locally
/// until the user taps Send, so the sentence is composed rather than typed.
/// </summary>
public sealed partial class WorkflowSetupOptionViewModel : ObservableObject
{
    /// <summary>
    /// IsMulti is fixed per option: when true, IsSelected stages the choice instead of sending it.
    /// </summary>
    public WorkflowSetupOptionViewModel(SetupOption option, bool isMulti)
    {
        Option = option;
        IsMulti = isMulti;
    }

    public SetupOption Option { get; }

    public string Id => Option.Id;

    public string Label => Option.Label;

    public bool IsMulti { get; }

    /// <summary>UI automation id, derived from the option's id.</summary>
    public string AutomationId => "SetupOption-" + Option.Id;

    /// <summary>
    /// Only the view and the owning chat change this; nothing here sends on selection.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
