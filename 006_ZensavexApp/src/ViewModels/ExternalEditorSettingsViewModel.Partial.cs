/*
 * Holds the external editor choice (three kind flags plus a custom command) and persists it
 * through a scoped ISettingsService. LoadAsync reads "editor.kind" and "editor.customCommand",
 * normalizes the flags and records a baseline that HasUnsavedChanges and HasPendingTextChanges
 * compare against. When a commit coordinator is set, choosing VS Code or Sublime after load
 * auto-saves the kind, while the custom choice waits for SaveCustomAsync, which trims the command
 * and stores kind and command together. The _suppressAutosave flag wraps programmatic SetKind
 * calls so that restoring or accepting state does not queue another save.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Zensavex.Application.Services;
using Zensavex.Domain.Services;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class ExternalEditorSettingsViewModel : ViewModelBase, IClosableViewModel
{
    /// <summary>
    /// Stays false until LoadAsync has set the flags, so change handlers fired during loading do
    /// not auto-save.
    /// </summary>
    private bool _loaded;
    private bool _suppressAutosave;

    public SettingsCommitCoordinator? Commits { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom))]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool isVsCode = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom))]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool isSublime;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom))]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private bool isCustomSelected;

    public bool IsCustom => IsCustomSelected;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    private string customCommand = string.Empty;
    [ObservableProperty] private string? statusMessage;

    /// <summary>
    /// Last persisted kind and command; starts as VS Code with an empty command, matching the field
    /// defaults.
    /// </summary>
    private (string Kind, string CustomCommand) _baseline = ("vscode", string.Empty);

    /// <summary>
    /// Tuple equality compares both parts; for example, a baseline of ("custom", "code -w") with
    /// Sublime selected gives true.
    /// </summary>
    public bool HasUnsavedChanges =>
        _baseline != (GetKind(), CustomCommand ?? string.Empty);

    public Action? RequestClose { get; set; }
    public SettingsSaveState EditorState { get; } = new();

    private readonly IServiceScopeFactory _scopeFactory;

    public ExternalEditorSettingsViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    [RelayCommand]
    public Task LoadAsync() => RunGuardedAsync(async () =>
    {
        _loaded = false;
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        // A missing key falls back to "vscode", and SetKind maps any unrecognized value to VS Code
        // as well.
        var kind = await settings.GetAsync("editor.kind") ?? "vscode";
        CustomCommand = await settings.GetAsync("editor.customCommand") ?? string.Empty;
        SetKind(kind);
        // Captured after the flags are set, so freshly loaded values read as unchanged.
        CaptureBaseline();
        _loaded = true;
    });

    [RelayCommand]
    public Task SaveAsync()
    {
        // Cleared before the guarded run, so a failed save does not leave an earlier "Saved."
        // showing.
        StatusMessage = null;
        return RunGuardedAsync(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // Writes the two keys one at a time and untrimmed, unlike SaveCustomAsync.
            await settings.SetAsync("editor.kind", GetKind());
            await settings.SetAsync("editor.customCommand", CustomCommand ?? string.Empty);
            CaptureBaseline();
            StatusMessage = "Saved.";
        });
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    /// <summary>Sync the kind-flag booleans from a stored kind string.</summary>
    private void SetKind(string kind)
    {
        // Each assignment fires its change handler, so after load, unless suppressed, IsVsCode or
        // IsSublime becoming true auto-saves. An unknown kind such as "other" clears all three
        // flags and then falls back to VS Code.
        IsVsCode = kind == "vscode";
        IsSublime = kind == "sublime";
        IsCustomSelected = kind == "custom";
        if (!IsVsCode && !IsSublime && !IsCustomSelected) IsVsCode = true;
    }

    /// <summary>Read the currently selected editor kind from the kind-flag booleans.</summary>
    private string GetKind()
    {
        // Sublime is checked first, so if several flags were true, Sublime wins, then custom.
        if (IsSublime) return "sublime";
        if (IsCustomSelected) return "custom";
        return "vscode";
    }

    private void CaptureBaseline()
    {
        _baseline = (GetKind(), CustomCommand ?? string.Empty);
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// <summary>Maps the kind-flag booleans to a selectable index.</summary>
    public int SelectedEditorIndex
    {
        // 0 is VS Code, 1 Sublime, 2 custom; the setter treats any value other than 1 or 2 as VS
        // Code.
        get => IsCustomSelected ? 2 : (IsSublime ? 1 : 0);
        set
        {
            // Re-selecting the current entry returns early, avoiding redundant notifications and
            // an auto-save.
            if (value == SelectedEditorIndex) return;
            SetKind(value == 2 ? "custom" : (value == 1 ? "sublime" : "vscode"));
        }
    }

    public bool HasPendingTextChanges
    {
        get
        {
            // True when the command text differs from the saved one, or custom is chosen but not
            // yet saved as the kind.
            return _baseline.CustomCommand != CustomCommand ||
                   (IsCustomSelected && _baseline.Kind != "custom");
        }
    }

    public void DiscardTextChanges()
    {
        DiscardCustom();
    }

    partial void OnIsVsCodeChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectedEditorIndex));
        // Only the flag turning true saves; the false edge produced when SetKind clears it does
        // nothing. Custom has no auto-save here.
        if (value) AutoSaveKind("vscode");
    }

    partial void OnIsSublimeChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectedEditorIndex));
        if (value) AutoSaveKind("sublime");
    }

    partial void OnIsCustomSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectedEditorIndex));
        OnPropertyChanged(nameof(HasPendingTextChanges));
    }

    partial void OnCustomCommandChanged(string value)
    {
        OnPropertyChanged(nameof(HasPendingTextChanges));
    }

    private void AutoSaveKind(string kind)
    {
        // Fire-and-forget commit, skipped before load, during programmatic changes, or without a
        // coordinator.
        if (!_loaded || _suppressAutosave || Commits is null) return;
        _ = Commits.CommitAsync(
            EditorState,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                await settings.SetAsync("editor.kind", kind);
            },
            SettingsRefresh.None,
            onSaved: () =>
            {
                // Only the kind part of the baseline moves, so unsaved command text stays pending.
                _baseline = (kind, _baseline.CustomCommand);
                _suppressAutosave = true;
                // Re-applies the written kind with autosave suppressed, so the flags match it
                // without queuing another commit.
                try { SetKind(kind); } finally { _suppressAutosave = false; }
                OnPropertyChanged(nameof(HasUnsavedChanges));
                OnPropertyChanged(nameof(HasPendingTextChanges));
            },
            rollback: () =>
            {
                _suppressAutosave = true;
                // On failure the flags revert to the last saved kind.
                try { SetKind(_baseline.Kind); } finally { _suppressAutosave = false; }
            });
    }

    [RelayCommand]
    public async Task SaveCustomAsync()
    {
        // Keeps the untrimmed text to detect whether the user edited during the save.
        var draft = CustomCommand;
        var submitted = CustomCommand?.Trim() ?? string.Empty;
        async Task Write()
        {
            // Validating inside Write lets the error surface through the coordinator or the guard.
            if (string.IsNullOrWhiteSpace(submitted))
                throw new InvalidOperationException("Enter a custom editor command.");
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // Kind and command are written together in one call.
            await settings.SetManyAsync(new Dictionary<string, string>
            {
                ["editor.kind"] = "custom",
                ["editor.customCommand"] = submitted
            });
        }

        void Accept()
        {
            _baseline = ("custom", submitted);
            // Swaps in the trimmed form only if the text is unchanged since submission: "  code -w
            // " becomes "code -w", but newer edits are kept.
            if (CustomCommand == draft) CustomCommand = submitted;
            _suppressAutosave = true;
            try { SetKind("custom"); } finally { _suppressAutosave = false; }
            OnPropertyChanged(nameof(HasPendingTextChanges));
            OnPropertyChanged(nameof(HasUnsavedChanges));
        }

        if (Commits is not null)
            await Commits.CommitAsync(
                EditorState,
                Write,
                SettingsRefresh.None,
                onSaved: Accept);
        else
        {
            await RunGuardedAsync(async () =>
            {
                await Write();
                Accept();
            });
        }
    }

    [RelayCommand]
    public void DiscardCustom()
    {
        // Restores command and kind with autosave suppressed, so reverting the kind does not write
        // it back.
        _suppressAutosave = true;
        try
        {
            CustomCommand = _baseline.CustomCommand;
            SetKind(_baseline.Kind);
        }
        finally
        {
            _suppressAutosave = false;
        }
    }
}
