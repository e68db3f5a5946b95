/*
 * Gives keyboard focus back to a run-setting control that was disabled while it showed visible
 * focus. Disabling it records the control and its data context, and re-enabling that same control
 * posts the restore to the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace Zensavex.App.Views;

public partial class WorkflowLibraryView : UserControl
{
    private (InputElement Target, object DataContext)? _runSettingFocus;

    public WorkflowLibraryView()
    {
        InitializeComponent();
    }

    private void OnRunSettingPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != InputElement.IsEffectivelyEnabledProperty
            || sender is not InputElement target)
            return;

        if (e.NewValue is false && target.IsFocused && target.Classes.Contains(":focus-visible"))
        {
            _runSettingFocus = (target, target.DataContext);
        }
        else if (e.NewValue is true && ReferenceEquals(target, _runSettingFocus?.Target))
        {
            Dispatcher.UIThread.Post(GiveRunSettingFocusBack, DispatcherPriority.Input);
        }
    }

    private void GiveRunSettingFocusBack()
    {
        // Returns when nothing is recorded, for example when an earlier posted call already
        // cleared the field.
        if (_runSettingFocus is not var (target, dataContext))
            return;
        _runSettingFocus = null;

        // The restore is skipped if the control's data context has changed, or if another element
        // has taken focus in the meantime.
        if (ReferenceEquals(target.DataContext, dataContext)
            && TopLevel.GetTopLevel(target)?.FocusManager is { } focusManager
            && focusManager.GetFocusedElement() is null)
        {
            target.Focus(NavigationMethod.Tab);
        }
    }
}
