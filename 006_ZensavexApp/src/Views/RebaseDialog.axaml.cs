using System;
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>Code-behind of RebaseDialog.axaml (written, as MergeDialog's): the view model closes it.</summary>
public partial class RebaseDialog : Window
{
  public RebaseDialog()
  {
    InitializeComponent();
  }

  protected override void OnDataContextChanged(EventArgs e)
  {
    base.OnDataContextChanged(e);
    if (DataContext is RebaseDialogViewModel vm)
    {
      vm.RequestClose = (confirmed) => Close(confirmed);
    }
  }
}
