/*
 * Avalonia user control whose content is defined entirely in its paired markup.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class SkillCatalogView : UserControl
{
    public SkillCatalogView()
    {
        // Builds the control tree from the markup; named controls exist only afterward.
        InitializeComponent();
    }
}
