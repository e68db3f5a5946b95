using System;
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>Code-behind of RevertDialog.axaml (written, as RebaseDialog's): the view model closes it.</summary>
public partial class RevertDialog : Window
{
  public RevertDialog()
  {
    InitializeComponent();
  }

  protected override void OnDataContextChanged(EventArgs e)
  {
    base.OnDataContextChanged(e);
    if (DataContext is RevertDialogViewModel vm)
    {
      vm.RequestClose = (confirmed) => Close(confirmed);
    }
  }
}
