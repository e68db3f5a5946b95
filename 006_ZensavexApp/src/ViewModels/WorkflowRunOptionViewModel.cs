/*
 * One answer option with its recommended flag; choosing it passes the option text to the handed-in
 * callback and returns that callback's task to the generated async command.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public sealed partial class WorkflowRunOptionViewModel : ObservableObject
{
    private readonly Func<string, Task> _choose;

    public WorkflowRunOptionViewModel(
        string option,
        bool isRecommended,
        Func<string, Task> choose) : base()
    {
        _choose = choose;
        Option = option;
        IsRecommended = isRecommended;
    }

    public string Option { get; }

    public bool IsRecommended { get; }

    [RelayCommand]
    private Task ChooseAsync()
    {
        // The option's own text is passed, so one callback can serve every option in a list.
        return _choose(Option);
    }
}
