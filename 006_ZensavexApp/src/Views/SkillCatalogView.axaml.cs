/*
 * Resets the catalog list to its top whenever the view model in the data context raises its scroll
 * request, rewiring that handler each time the data context changes.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class SkillCatalogView : UserControl
{
	private Zensavex.App.ViewModels.SkillCatalogViewModel? _wiredVm;

	public SkillCatalogView()
	{
		InitializeComponent();
		DataContextChanged += OnDataContextChanged;
	}

	private void OnDataContextChanged(object? sender, System.EventArgs e)
	{
		// Unhooks the previous model first, so a replaced model no longer scrolls this view.
		if (_wiredVm is not null)
		{
			_wiredVm.ScrollToTopRequested -= OnScrollToTopRequested;
			_wiredVm = null;
		}

		if (DataContext is Zensavex.App.ViewModels.SkillCatalogViewModel vm)
		{
			vm.ScrollToTopRequested += OnScrollToTopRequested;
			_wiredVm = vm;
		}
	}

	private void OnScrollToTopRequested(object? sender, System.EventArgs e)
	{
		// When the list exposes no scrollable, the request is ignored; only the vertical offset is
		// reset.
		if (CatalogList.Scroll is { } scrollable)
			scrollable.Offset = scrollable.Offset.WithY(0);
	}
}
