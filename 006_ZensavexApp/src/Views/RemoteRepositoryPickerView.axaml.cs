using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>The repository picker: choose a remote repository and where and how to clone it.</summary>
public partial class RemoteRepositoryPickerView : UserControl
{
    /// <summary>
    /// Loads the XAML; bindings expect a RemoteRepositoryPickerViewModel DataContext.
    /// </summary>
    public RemoteRepositoryPickerView() => InitializeComponent();
}
