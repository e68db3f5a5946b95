using System.Diagnostics.CodeAnalysis;
using Zensavex.Application.Services.Automation.Setup;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>One answerable choice in the inline picker.</summary>
public sealed partial class WorkflowSetupOptionViewModel : ObservableObject
{
    public WorkflowSetupOptionViewModel(SetupOption option, bool isMulti, int number = 0)
    {
        Option = option;
        IsMulti = isMulti;
        Number = number;
    }

    public SetupOption Option { get; }

    public string Id => Option.Id;

    public string Label => Option.Label;

    /// <summary>Drawn as a check box, and together these build Zensavex's own answer.</summary>
    public bool IsMulti { get; }

    /// <summary>The digit written before this option's label — the same label the key mapping starts from, so the two cannot disagree.</summary>
    public int Number { get; }

    /// <summary>
    /// Only 1 to 9 get a digit, since a single key can pick only those; 0 (the default) and 10 or
    /// more show no digit.
    /// </summary>
    public string? DigitText => Number is >= 1 and <= 9
        ? Number.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : null;

    public bool HasDigit => DigitText is not null;

    /// <summary>The pick's automation id, so a test can drive the same control a user does.</summary>
    public string AutomationId => "SetupOption-" + Option.Id;

    [ObservableProperty] private bool isSelected;
}
