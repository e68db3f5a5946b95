using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Zensavex.App.ViewModels;

namespace Zensavex.App;

/// <summary>
/// Given a view model, returns the corresponding view if possible.
/// </summary>
[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate, ITemplate<object, Control>
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        var viewModelType = param.GetType();
        // Every "ViewModel" in the full name is replaced, namespace included, e.g.
        // Zensavex.App.ViewModels.MainViewModel becomes Zensavex.App.Views.MainView.
        var fullName = viewModelType.FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // Type.GetType with a name that is not assembly-qualified searches only the calling
        // assembly and the core library.
        var viewType = Type.GetType(fullName);
        if (viewType != null)
            return (Control)Activator.CreateInstance(viewType)!;

        // A missing view shows a visible placeholder instead of throwing.
        return new TextBlock { Text = "Not Found: " + fullName };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
