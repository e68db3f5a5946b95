/*
 * Detail pane state for a trigger run: a message and a list of label/value facts. InboxFact is the
 * observable row type behind each fact.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

public sealed class TriggerRunDetailViewModel : DetailViewModelBase
{
    private string? message;
    private IReadOnlyList<InboxFact> facts = System.Array.Empty<InboxFact>();

    public string? Message { get => message; set => SetProperty(ref message, value); }
    public IReadOnlyList<InboxFact> Facts { get => facts; set => SetProperty(ref facts, value); }
}

public sealed partial class InboxFact : ObservableObject
{
    /// <summary>
    /// Each [ObservableProperty] field generates a public property (Label, Value, Mono) that raises
    /// PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty] private string? label;
    [ObservableProperty] private string? value;
    [ObservableProperty] private bool mono;
}
