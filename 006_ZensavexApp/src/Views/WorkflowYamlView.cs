/*
 * Hosts one AvaloniaEdit editor for a workflow's YAML, indenting by two spaces and converting tabs
 * to spaces. Text flows both ways: user edits go to the model through OnUserEdited, and text from
 * the model goes in through Replace. The _replacing flag keeps model-supplied text from being
 * reported back as a user edit. When the DataContext changes, the view unsubscribes from the old
 * model first, then loads the new model's text and read-only state.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// The workflow editor's YAML mode, written from its caller (the editor's body hosts it over
/// <see cref="WorkflowYamlViewModel"/>): one text editor whose edits go to
/// <see cref="WorkflowYamlViewModel.OnUserEdited"/>, which takes the text the model replaces
/// (<see cref="WorkflowYamlViewModel.TextReplaced"/>), moves the caret where it asks
/// (<see cref="WorkflowYamlViewModel.RevealRequested"/>) and is read-only while the model is.
/// </summary>
public sealed class WorkflowYamlView : UserControl
{
    private readonly TextEditor _editor;
    private WorkflowYamlViewModel? _model;
    /// <summary>
    /// True only while Replace is assigning text, which is when TextChanged fires for text that did
    /// not come from the user.
    /// </summary>
    private bool _replacing;

    public WorkflowYamlView()
    {
        _editor = new TextEditor
        {
            Name = "WorkflowYamlEditor",
            ShowLineNumbers = true,
            FontFamily = new FontFamily("monospace"),
            FontSize = 12.5,
        };
        _editor.Options.ConvertTabsToSpaces = true;
        _editor.Options.IndentationSize = 2;
        _editor.TextChanged += (_, _) =>
        {
            if (!_replacing)
                _model?.OnUserEdited(_editor.Text);
        };
        Content = _editor;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The view unhooks the old model before taking the new one, so a model that is no longer
        // shown cannot move the caret or replace this editor's text.
        if (_model is not null)
        {
            _model.TextReplaced -= OnTextReplaced;
            _model.RevealRequested -= OnRevealRequested;
            _model.PropertyChanged -= OnModelChanged;
        }
        _model = DataContext as WorkflowYamlViewModel;
        if (_model is null)
            return;
        _model.TextReplaced += OnTextReplaced;
        _model.RevealRequested += OnRevealRequested;
        _model.PropertyChanged += OnModelChanged;
        // Replace is used for the first load too, so opening a workflow does not count as an edit.
        Replace(_model.Text);
        _editor.IsReadOnly = _model.IsReadOnly;
    }

    private void OnTextReplaced(object? sender, string text) => Replace(text);

    private void Replace(string text)
    {
        _replacing = true;
        // The finally block resets the flag even when setting the text throws, so later user edits
        // still reach the model.
        try { _editor.Text = text; }
        finally { _replacing = false; }
    }

    private void OnRevealRequested(object? sender, WorkflowTextLocation at)
    {
        var document = _editor.Document;
        if (document is null || document.LineCount == 0)
            return;
        var line = Math.Clamp(at.Line, 1, document.LineCount);
        var column = Math.Max(1, at.Column);
        var offset = document.GetOffset(line, column);
        // The offset is capped at the text length, so the caret cannot be placed past the end of
        // the document.
        _editor.CaretOffset = Math.Min(offset, document.TextLength);
        _editor.ScrollTo(line, column);
        _editor.Focus();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WorkflowYamlViewModel.IsReadOnly) && _model is not null)
            _editor.IsReadOnly = _model.IsReadOnly;
    }
}
