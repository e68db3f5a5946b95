/*
 * Dialog window that closes when its view model invokes RequestClose, returning the confirmed
 * value.
 */
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class AddRepositoryDialog : Window
{
	public AddRepositoryDialog()
	{
		InitializeComponent();

		// The view model is wired here because it may be assigned after construction.
		DataContextChanged += (_, _) =>
		{
			if (DataContext is AddRepositoryDialogViewModel viewModel)
			{
				viewModel.RequestClose = confirmed => Close(confirmed);
			}
		};
	}
}
