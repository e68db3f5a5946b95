using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Zensavex.App.Services
{
    /// <summary>
    /// Every member is used from the UI thread; _modalStack and _openModals have no locking.
    /// </summary>
    public sealed class DialogService : IDialogService
    {
        // Modals that have been shown but not closed, newest last. A parent modal's window stays
        // open (and visible) while a child modal shows, so a visibility scan alone cannot tell a
        // parent apart from its child -- which is why the ORDER of showing is kept explicitly.
        // Appended before ShowDialog, removed by identity in a finally when the awaited dialog
        // closes.
        private readonly List<Window> _modalStack = new();

        // Balanced with _modalStack; backs IsModalOpen.
        private int _openModals;

        public bool HasOwner => MainWindow is not null;

        public bool IsModalOpen => _openModals > 0;

        public event EventHandler? ModalOpening;

        public async Task<TResult?> ShowDialogAsync<TResult>(object viewModel)
        {
            var owner = ModalOwner;
            // Before MainWindow exists there is no owner, so the dialog is not shown and the
            // caller gets default instead of an exception.
            if (owner is null) return default;

            // Don't let an open tooltip survive into the modal: a tooltip is its own OS-level
            // top-level window, which can transiently take the active state and dismiss the
            // modal mid-flow. A user opening a dialog does not want a stale tooltip hovering
            // above it anyway.
            ToolTipDismisser.CloseOpenToolTips(owner);

            // Give the opener a chance to drop focus-dependent state (see ModalOpening).
            ModalOpening?.Invoke(this, EventArgs.Empty);

            var window = CreateView(viewModel);
            // Counted and pushed before ShowDialog so a dialog requested while this one opens sees
            // it as the owner.
            _openModals++;
            _modalStack.Add(window);
            try
            {
                return await window.ShowDialog<TResult>(owner);
            }
            finally
            {
                // Removed by IDENTITY, not "last": await continuations are posted to the
                // dispatcher and do not resume in strict LIFO order, so an outer modal can
                // unwind first. Popping "last" would remove the wrong window and leave the
                // stack wrong for every later dialog.
                _modalStack.Remove(window);
                _openModals--;
            }
        }

        // Result-less form: ModalOpening and _openModals bracket the await all the same.
        public async Task ShowDialogAsync(object viewModel)
        {
            var owner = ModalOwner;
            if (owner is null) return;

            // See ShowDialogAsync<TResult> above.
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
                // Same identity-not-"last" rule as above.
                _modalStack.Remove(window);
                _openModals--;
            }
        }

        public void ShowWindow(object viewModel)
        {
            // The view is created before checking for an owner, so a missing view type throws even
            // with no main window.
            var window = CreateView(viewModel);
            // Deliberately NOT registered in _modalStack / not counted in _openModals: a
            // non-modal window is not a modal, and "owner" for anything opened *from* it should
            // be the modal tracking/app MainWindow fallback -- not this window.
            var owner = MainWindow;
            if (owner is not null)
                window.Show(owner);
            else
                window.Show();
        }

        private static IClassicDesktopStyleApplicationLifetime? Desktop =>
            Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

        private static Window? MainWindow => Desktop?.MainWindow;

        // Resolved fresh at every Show* call -- never captured at construction: MainWindow is only
        // assigned in OnFrameworkInitializationCompleted, after the service graph is built.
        //
        // Finds what a newly requested modal should own, in priority order:
        //   1. the most recently opened modal still open and visible (a parent modal stays
        //      visible while its child shows);
        //   2. the active window;
        //   3. the main window.
        // Pure, so dialog ownership is checkable without an OS window graph.
        internal static Window? ResolveModalOwner(IReadOnlyList<Window> modalStack, Window? activeWindow, Window? mainWindow)
        {
            // Newest first; a hidden entry is skipped rather than removed, since removal is left
            // to the finally of its own ShowDialog call.
            for (int i = modalStack.Count - 1; i >= 0; i--)
            {
                if (modalStack[i].IsVisible)
                    return modalStack[i];
            }

            // With no visible tracked modal and no active window, for example while the app is in
            // the background, the main window owns the dialog.
            return activeWindow ?? mainWindow;
        }

        private Window? ModalOwner
        {
            get
            {
                var desktop = Desktop;
                if (desktop is null) return null;

                // The first active window is taken; normally at most one is active.
                var active = desktop.Windows.FirstOrDefault(w => w.IsActive);
                return ResolveModalOwner(_modalStack, active, desktop.MainWindow);
            }
        }

        private static Window CreateView(object viewModel)
        {
            var viewType = ResolveViewType(viewModel.GetType());
            // Requires a public parameterless constructor on the view; the resulting type must
            // derive from Window or the cast throws.
            var window = (Window)Activator.CreateInstance(viewType)!;
            window.DataContext = viewModel;
            return window;
        }

        /// <summary>
        /// Resolves the window for a view model by name convention in Zensavex.App.Views:
        /// strip a trailing "ViewModel" (if present), then try {Base}, {Base}Window,
        /// {Base}Dialog in that order. Throws InvalidOperationException if nothing matches.
        /// </summary>
        internal static Type ResolveViewType(Type viewModelType)
        {
            var typeName = viewModelType.Name;
            const string suffix = "ViewModel";
            // Ordinal match: FooViewModel gives Foo; a name without the suffix is used unchanged.
            var baseName = typeName.EndsWith(suffix, StringComparison.Ordinal)
                ? typeName[..^suffix.Length]
                : typeName;

            foreach (var candidate in new[] { baseName, baseName + "Window", baseName + "Dialog" })
            {
                // Only the view model's own assembly is searched, so views must live beside their
                // view models.
                var type = viewModelType.Assembly.GetType($"Zensavex.App.Views.{candidate}");
                if (type is not null) return type;
            }

            throw new InvalidOperationException(
                $"DialogService: no view found in Zensavex.App.Views for view model '{viewModelType.Name}' " +
                $"(tried {baseName}, {baseName}Window, {baseName}Dialog).");
        }
    }
}
