/*
 * Avalonia dialog window that hooks its view model's close request so the view model can close it
 * with a result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class MergeDialog : Window
{
  public MergeDialog()
  {
    InitializeComponent();
  }

  protected override void OnDataContextChanged(EventArgs e)
  {
    base.OnDataContextChanged(e);
    if (DataContext is MergeDialogViewModel vm)
    {
      // The confirmed flag becomes the dialog result returned to the caller that showed this
      // window.
      vm.RequestClose = (confirmed) => Close(confirmed);
    }
  }
}
