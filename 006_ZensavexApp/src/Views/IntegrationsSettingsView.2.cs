/*
 * Supplies the data template that turns each AccountSettingsRowViewModel item into a row control.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class IntegrationsSettingsView : UserControl
{
    private IDataTemplate CreateAccountRowTemplate()
    {
        // Both lambda arguments are ignored, so every row gets a newly built control regardless of
        // its item.
        return new FuncDataTemplate<AccountSettingsRowViewModel>((_, _) => BuildAccountRow());
    }
}
