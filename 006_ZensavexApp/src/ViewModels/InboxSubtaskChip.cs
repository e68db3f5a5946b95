/*
 * Observable holder for a single Row reference of any type, set only at initialization.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public partial class InboxSubtaskChip : ObservableObject
{
    public object? Row { get; init; }
}
