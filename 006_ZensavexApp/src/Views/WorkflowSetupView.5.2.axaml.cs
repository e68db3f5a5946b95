/*
 * Builds a chip button for the workflow setup view. Label, tooltip and command parameter bind to
 * the chip's own data, while the command comes from the enclosing view's data context.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class WorkflowSetupView : UserControl
{
    private class ContentBuilder
    {
        public static object BuildContent(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("setup-chip");

            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            button.Bind(ToolTip.TipProperty, new Binding("Description"));
            // Label, Description and Value resolve against the button's DataContext, so the
            // command path walks up to the nearest WorkflowSetupView ancestor instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectChipCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(WorkflowSetupView)
                },
                TypeResolver = null
            }.WithSetupViewModel());
            // Each click passes this Value to SelectChipCommand.
            button.Bind(Button.CommandParameterProperty, new Binding("Value"));

            return button;
        }
    }
}

internal static class WorkflowSetupBindingExtensions
{
    /// <summary>
    /// Changes the given binding in place and returns that same instance, so it can be chained.
    /// </summary>
    public static Binding WithSetupViewModel(this Binding binding)
    {
        binding.TypeResolver = null;
        _ = typeof(WorkflowSetupViewModel);
        return binding;
    }
}
