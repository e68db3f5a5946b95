/*
 * Checks, by type alone, that the dialog service maps each git dialog view model to a view type
 * deriving from Avalonia's Window, without creating any view.
 */
using Avalonia.Controls;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;

namespace Zensavex.Tests.App.Repos;

public sealed class GitDialogViewsTests
{
    [Fact]
    public void Every_git_dialog_the_main_window_opens_has_a_window_the_dialog_service_finds()
    {
        // The view models MainWindowViewModel hands to IDialogService for the branch picker's git actions.
        var viewModels = new[]
        {
            typeof(MergeDialogViewModel), typeof(RebaseDialogViewModel), typeof(RenameBranchDialogViewModel),
            typeof(StashDialogViewModel), typeof(TagsDialogViewModel), typeof(LfsDialogViewModel),
            typeof(InteractiveRebaseDialogViewModel), typeof(ConflictResolverWindowViewModel),
            typeof(CherryPickDialogViewModel), typeof(RevertDialogViewModel),
        };
        foreach (var vm in viewModels)
        {
            // The name of the view model is the assertion message, so a failure names the dialog
            // that has no matching window.
            Assert.True(typeof(Window).IsAssignableFrom(DialogService.ResolveViewType(vm)), vm.Name);
        }
    }
}
