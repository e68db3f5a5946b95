namespace Zensavex.App.Views;

using Avalonia.Controls;
using Zensavex.App.ViewModels;

/// <summary>
/// Dialog to add a folder or repository.
/// </summary>
public partial class AddRepositoryDialog : Window
{
    /// <summary>
    /// Width of the provider variant (the window grows to its content otherwise).
    /// </summary>
    internal const double ProviderWidth = 560;

    /// <summary>
    /// Height of the provider variant.
    /// </summary>
    internal const double ProviderHeight = 560;

    public AddRepositoryDialog()
    {
        InitializeComponent();

        // The view model can arrive after construction, so close wiring and sizing wait for it
        // here; the XAML's 460 width with height-to-content stays in effect when no provider tab
        // exists.
        DataContextChanged += (_, _) =>
        {
            if (this.DataContext is not AddRepositoryDialogViewModel vm)
            {
                return;
            }
            vm.RequestClose = confirmed => Close(confirmed);
            if (vm.HasProviderTab)
            {
                // Manual sizing must be set first, or SizeToContent keeps overriding the fixed
                // provider height.
                SizeToContent = SizeToContent.Manual;
                Width = ProviderWidth;
                Height = ProviderHeight;
            }
        };

        Opened += (_, _) =>
        {
            if (this.DataContext is AddRepositoryDialogViewModel vm)
            {
                // Fire-and-forget: Opened cannot await, so activation failures surface only inside
                // the view model.
                _ = vm.ActivateAsync();
            }
        };
        Closed += (_, _) =>
        {
            if (this.DataContext is AddRepositoryDialogViewModel vm)
            {
                vm.Deactivate();
            }
        };
    }
}
