/*
 * Chooses an editor template for an inspector field using the field's TemplateKey, and falls back
 * to the "Pending" entry when that key is absent. Match accepts every field view model, so Build
 * returns null when neither key is registered.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Metadata;
using Zensavex.App.Converters;
using Zensavex.App.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>Authored workflow inspector editor templates by shared field template key.</summary>
public sealed class WorkflowInspectorFieldTemplates : IDataTemplate
{
    /// <summary>
    /// [Content] lets child templates declared in XAML fill this dictionary. Keys match ordinally,
    /// so case matters.
    /// </summary>
    [Content]
    public Dictionary<string, IDataTemplate> Templates { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// For example, if "Text" is not registered and "Pending" is, the Pending template is used. If
    /// neither is registered, the result is null.
    /// </summary>
    public Control? Build(object? param) =>
        param is WorkflowInspectorFieldViewModel field &&
        (Templates.TryGetValue(field.TemplateKey, out var template) || Templates.TryGetValue("Pending", out template))
            ? template.Build(param)
            : null;

    public bool Match(object? data) => data is WorkflowInspectorFieldViewModel;
}
