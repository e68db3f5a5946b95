/*
 * Creates the card layout panel, a uniform grid of three equal columns spaced 12 units apart.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Zensavex.App.Views;

public partial class WorkflowSetupStartCardView : UserControl
{
    private static UniformGrid BuildCardsPanel()
    {
        // Rows grow with the cards, so a fourth card starts the second row.
        var top = new UniformGrid { Columns = 3, ColumnSpacing = 12, RowSpacing = 12 };
        return top;
    }
}
