/*
 * Holds a title and message for an error dialog. The Close command calls RequestClose with false,
 * and does nothing when no callback is set.
 */
namespace Zensavex.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public partial class ErrorDialogViewModel : ViewModelBase
{
    public string Title { get; }
    public string Message { get; }
    public Action<bool>? RequestClose { get; set; }

    public ErrorDialogViewModel(string title, string message)
    {
        Title = title;
        Message = message;
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(false);
}
