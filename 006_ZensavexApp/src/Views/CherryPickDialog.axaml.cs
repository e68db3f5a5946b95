using System;
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>Code-behind of CherryPickDialog.axaml (written, as RebaseDialog's): the view model closes it.</summary>
public partial class CherryPickDialog : Window
{
  public CherryPickDialog()
  {
    InitializeComponent();
  }

  protected override void OnDataContextChanged(EventArgs e)
  {
    base.OnDataContextChanged(e);
    if (DataContext is CherryPickDialogViewModel vm)
    {
      vm.RequestClose = (confirmed) => Close(confirmed);
    }
  }
}
