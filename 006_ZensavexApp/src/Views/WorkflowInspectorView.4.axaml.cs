/*
 * Code-behind for an Avalonia control that refreshes its view model on load and on each
 * DataContext change, and handles copy actions. Three buttons copy one of the view model's
 * markdown strings to the clipboard and briefly show a confirmation. A floating-preview button
 * saves through MarkdownFloatingPreview, using a TopLevel stored in a field by the pointer-press
 * handler before the click handler reads it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Zensavex.App.Interfaces;
using Zensavex.App.ObsidianParsing;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using System.Text.Json;

namespace Zensavex.App.Views
{
    public partial class WorkflowInspectorView : UserControl
    {
        public WorkflowInspectorView()
        {
            InitializeComponent();
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            // Load runs from both OnLoaded and OnDataContextChanged, so Refresh can run twice when
            // both happen.
            Load();
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            Load();
        }

        private void Load()
        {
            if (DataContext is WorkflowInspectorViewModel vm)
                vm.Refresh();
        }

        /// <summary>
        /// Set on pointer press and read on click; the click handler looks it up itself if it is
        /// still null.
        /// </summary>
        private TopLevel? _floatingPreviewSaveTopLevel;

        private void OnCopyFloatingPreviewPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            _floatingPreviewSaveTopLevel = TopLevel.GetTopLevel(this);
        }

        private async void OnCopyFloatingPreviewClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not WorkflowInspectorViewModel vm) return;

            _floatingPreviewSaveTopLevel ??= TopLevel.GetTopLevel(this);
            await MarkdownFloatingPreview.SaveAsync(this, _floatingPreviewSaveTopLevel,
                vm.ZensavexVaultPath, GetDefaultFilename(vm.MonitorId));
        }

        private async void OnCopyClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not WorkflowInspectorViewModel vm) return;

            string content;
            // The sender picks the markdown; any other sender returns without copying.
            if (sender == CopyNavigationButton) content = vm.NavigationMarkdown;
            else if (sender == CopyCommandButton) content = vm.CommandMarkdown;
            else if (sender == CopyEventButton) content = vm.EventMarkdown;
            else return;
            // Null or empty content copies nothing and shows no confirmation.
            if (string.IsNullOrEmpty(content)) return;

            try
            {
                var topLevel = TopLevel.GetTopLevel(this);
                // Without a top level or clipboard, the copy is skipped silently.
                if (topLevel?.Clipboard is null) return;
                await topLevel.Clipboard.SetTextAsync(content);

                CopyConfirmation.IsVisible = true;
                // The confirmation stays visible for 1500 ms; any exception is swallowed, so a
                // failed copy shows nothing.
                await Task.Delay(1500);
                CopyConfirmation.IsVisible = false;
            }
            catch { }
        }
    }
}
