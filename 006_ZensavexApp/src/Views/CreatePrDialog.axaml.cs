using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>The Create pull request dialog, written from its caller (the dialog service finds it by its view
/// model's name); buttons bind to <see cref="CreatePrDialogViewModel"/>, this class only links closing.</summary>
public partial class CreatePrDialog : Window
{
    public CreatePrDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is CreatePrDialogViewModel vm)
            vm.RequestClose = created => Close(created);
    }
}
