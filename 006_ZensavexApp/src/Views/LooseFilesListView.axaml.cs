using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// Files outside the working repositories, with a checkbox per row for applying and an Overwrite option where a file
/// in the folder would be replaced by the session's file.
/// </summary>
public partial class LooseFilesListView : UserControl
{
  public LooseFilesListView()
  {
    // Loads the XAML markup; the named controls and compiled bindings exist only after this call.
    InitializeComponent();
  }
}
