using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Zensavex.App.Services;

public sealed class DialogService : IDialogService
{
    /// <summary>
    /// How many modal windows are open right now. Counts both show paths so
    /// the app can suppress session notifications for the whole modal period.
    /// </summary>
    private int _openModals;

    /// <summary>
    /// The open modals in the order they were shown. <c>ModalOwner</c> resolves
    /// against this rather than one shared reference so that a second modal opened
    /// before the first finishes waiting can never steal the first one's owner.
    /// </summary>
    private readonly List<Window> _modalStack = [];

    /// <summary>
    /// True only when the lifetime exposes a main window; a modal can still find an owner through
    /// the active window.
    /// </summary>
    public bool HasOwner => MainWindow is not null;

    /// <summary>
    /// Read from both show paths; the count only falls in finally blocks, so a throwing dialog
    /// never leaves it raised.
    /// </summary>
    public bool IsModalOpen => _openModals > 0;

    /// <inheritdoc />
    public event EventHandler? ModalOpening;

    public async Task<TResult?> ShowDialogAsync<TResult>(object viewModel)
    {
        var owner = ModalOwner;
        // With no owner the dialog is not shown at all and the caller gets default, not an
        // exception.
        if (owner is null) return default;

        ToolTipDismisser.CloseOpenToolTips(owner);
        // Raised before the window is built and before the count rises, so listeners act while
        // IsModalOpen is still false for this modal.
        ModalOpening?.Invoke(this, EventArgs.Empty);

        var window = CreateView(viewModel);

        _openModals++;
        // Pushed only after the owner is resolved, so a modal never picks itself as owner.
        _modalStack.Add(window);
        try
        {
            return await window.ShowDialog<TResult?>(owner);
        }
        finally
        {
            // Remove rather than pop: dialogs can close out of order, and each removes only its
            // own window.
            _modalStack.Remove(window);
            _openModals--;
        }
    }

    public async Task ShowDialogAsync(object viewModel)
    {
        var owner = ModalOwner;
        if (owner is null) return;

        ToolTipDismisser.CloseOpenToolTips(owner);
        ModalOpening?.Invoke(this, EventArgs.Empty);

        var window = CreateView(viewModel);

        _openModals++;
        _modalStack.Add(window);
        try
        {
            await window.ShowDialog(owner);
        }
        finally
        {
            _modalStack.Remove(window);
            _openModals--;
        }
    }

    public void ShowWindow(object viewModel)
    {
        var window = CreateView(viewModel);
        var owner = MainWindow;
        if (owner is not null)
        {
            // Non-modal windows are always parented to the main window and never counted as modals
            // or pushed onto the stack.
            window.Show(owner);
            return;
        }
        window.Show();
    }

    private static IClassicDesktopStyleApplicationLifetime? Desktop
        => Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    private static Window? MainWindow => Desktop?.MainWindow;

    /// <summary>The parent a modal should borrow, resolved fresh each time.</summary>
    private Window? ModalOwner
    {
        get
        {
            var lifetime = Desktop;
            if (lifetime is null) return null;

            // With several active windows the first in lifetime order wins; with none this is null
            // and the main window is used.
            var active = lifetime.Windows.FirstOrDefault(w => w.IsActive);
            return ResolveModalOwner(_modalStack, active, lifetime.MainWindow);
        }
    }

    /// <summary>
    /// The parent a new modal should borrow, given the modals currently open:
    /// the most recently shown modal that is still visible, otherwise the active
    /// window, otherwise the main window.
    ///
    /// Resolved for every modal rather than captured once at startup, so a modal
    /// opened from another modal is parented to that modal.
    ///
    /// `null` only when there is nothing to parent to at all.
    /// </summary>
    internal static Window? ResolveModalOwner(
        IReadOnlyList<Window> modalStack,
        Window? activeWindow,
        Window? mainWindow)
    {
        // Walks newest first so a modal opened from a modal is parented to the innermost visible
        // one.
        for (var i = modalStack.Count - 1; i >= 0; i--)
        {
            // A hidden one cannot parent anything; keep looking for a live modal
            // beneath it before falling back to the active or main window.
            if (!modalStack[i].IsVisible) continue;
            return modalStack[i];
        }
        return activeWindow ?? mainWindow;
    }

    private static Window CreateView(object viewModel)
    {
        var viewType = ResolveViewType(viewModel.GetType());
        // The view needs a public parameterless constructor, otherwise Activator throws here.
        var window = (Window)Activator.CreateInstance(viewType)!;
        window.DataContext = viewModel;
        return window;
    }

    /// <summary>
    /// Resolves the Avalonia view type for a view model's runtime type using the
    /// ViewModel→View naming convention: strip a trailing
    /// <c>ViewModel</c> suffix, then try
    /// <c>{Base}</c>, <c>{Base}Window</c>, <c>{Base}Dialog</c> in order within
    /// the same assembly (Zensavex.App.Views). Throws
    /// <see cref="InvalidOperationException"/> when nothing resolves — no silent
    /// skip.
    /// </summary>
    internal static Type ResolveViewType(Type viewModelType)
    {
        const string viewsNamespace = "Zensavex.App.Views";
        const string viewModelSuffix = "ViewModel";

        var typeName = viewModelType.Name;
        // Ordinal compare; a name without the suffix is used as is. Example: SettingsViewModel
        // tries Settings, SettingsWindow, SettingsDialog.
        if (typeName.EndsWith(viewModelSuffix, StringComparison.Ordinal))
            typeName = typeName[..^viewModelSuffix.Length];

        foreach (var suffix in new[] { typeName, typeName + "Window", typeName + "Dialog" })
        {
            var fullName = $"{viewsNamespace}.{suffix}";
            // Looks only in the view model's own assembly, so views defined elsewhere are never
            // found.
            var candidate = viewModelType.Assembly.GetType(fullName);
            if (candidate is not null) return candidate;
        }

        throw new InvalidOperationException(
            $"DialogService: no view found in {viewsNamespace} for view model '{viewModelType.Name}' " +
            $"(tried {typeName}, {typeName}Window, {typeName}Dialog).");
    }

}
