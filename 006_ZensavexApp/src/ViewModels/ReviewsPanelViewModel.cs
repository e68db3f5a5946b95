namespace Zensavex.App.ViewModels;

/// <summary>
/// The Reviews rail's panel, which the main window holds as <c>MainWindowViewModel.Reviews</c>
/// and shows when <see cref="ActivityTab.Reviews"/> is selected. Its callers read no members yet.
/// </summary>
public sealed class ReviewsPanelViewModel : ViewModelBase
{
}
