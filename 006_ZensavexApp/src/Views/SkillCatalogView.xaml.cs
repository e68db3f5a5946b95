/*
 * Creates a radio button for an option item, showing the item's Label and keeping the button's
 * checked state in sync with the item's IsSelected.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;

namespace Zensavex.App.Views;

/// <summary>
/// SKILLS catalog page.
/// </summary>
public partial class SkillCatalogView : UserControl
{
    private partial class OptionTemplates
    {
        public static object BuildOptionButton(IServiceProvider services)
        {
            // The two-way binding writes the user's check or uncheck back to the item's
            // IsSelected.
            var button = new RadioButton
            {
                [!ContentControl.ContentProperty] = new Binding("Label"),
                [!ToggleButton.IsCheckedProperty] = new Binding("IsSelected", BindingMode.TwoWay),
                FontSize = 12,
            };
            return button;
        }
    }
}
