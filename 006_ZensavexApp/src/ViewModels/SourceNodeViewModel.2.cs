/*
 * Base for selectable source nodes: an observable name and selection flag, a last-activity time
 * each subclass supplies, and a sort key that defaults to the name.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

public abstract partial class SourceNodeViewModel : ViewModelBase
{
    [ObservableProperty]
    public partial string DisplayName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public abstract DateTime? LastActivity { get; }

    public virtual string SortKey => DisplayName;
}
