/*
 * Backs a settings page for choosing how folders open in an external editor: VS Code, Sublime Text
 * or a custom command. Choosing VS Code or Sublime saves the editor kind at once through the
 * shared commit coordinator. The custom command is instead held as a draft in a SettingsDraftGroup
 * and saved with its own Save/Revert, which writes both keys together. `_savedKind` records the
 * last persisted kind and drives the hint text and `HasUnsavedChanges`. The `_loaded` and
 * `_suppressAutosave` flags keep loading, draft reverts and rollbacks from starting autosaves.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

public partial class ExternalEditorSettingsViewModel : ViewModelBase, IClosableViewModel
{
    /// <summary>
    /// Stays false until LoadAsync finishes, so flag changes made while loading do not autosave.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set while the code itself rewrites the editor flags, so OnIsVsCodeChanged and
    /// OnIsSublimeChanged do not persist those changes.
    /// </summary>
    private bool _suppressAutosave;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Last persisted kind, one of "vscode", "sublime" or "custom".
    /// </summary>
    private string _savedKind = "vscode";

    public const string MissingCommandText = "Enter a custom editor command.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom), nameof(HasUnsavedChanges))]
    private bool isVsCode = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom), nameof(HasUnsavedChanges))]
    private bool isSublime;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom), nameof(HasUnsavedChanges))]
    private bool isCustomSelected;

    [ObservableProperty]
    private string customCommand = string.Empty;

    [ObservableProperty]
    private string? statusMessage;

    public SettingsCommitCoordinator? Commits { get; set; }

    public ExternalEditorSettingsViewModel(
        IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
        // The draft reads (custom flag, command text) from this view model, writes it back through
        // WriteDraft and persists it with PersistCustomAsync.
        Command = new SettingsDraftGroup<(bool IsCustom, string Text)>(
            () => (IsCustomSelected, CustomCommand ?? string.Empty),
            draft =>
            {
                WriteDraft(draft);
            },
            PersistCustomAsync)
        {
            Coordinator = () => Commits,
            Normalize = draft => draft.IsCustom ? (true, draft.Text.Trim()) : (false, string.Empty),
            Validate = draft => draft.IsCustom && draft.Text.Length > 0 ? null : MissingCommandText,
            Committed = _ => SetSavedKind("custom"),
        };
        Command.Track(this, nameof(IsCustomSelected), nameof(CustomCommand));
        // Relays the group's IsDirty changes to the derived properties below.
        Command.PropertyChanged += OnCommandChanged;
    }

    public SettingsDraftGroup<(bool IsCustom, string Text)> Command { get; }

    public SettingsSaveState EditorState => Command.State;

    public bool IsCustom => IsCustomSelected;
    /// <summary>
    /// A saved custom kind has no fixed editor name, so the hint falls back to "your saved
    /// command".
    /// </summary>
    public string? SavedEditorLabel => _savedKind switch
    {
        "sublime" => "Sublime Text",
        "custom" => null,
        _ => "Visual Studio Code",
    };
    public string CommandHintTail => SavedEditorLabel is { } saved
        ? $"Until you save, folders open in {saved}."
        : "Until you save, folders open with your saved command.";
    /// <summary>
    /// The doubled braces print a literal {path}.
    /// </summary>
    public string CommandHint => $"Enter saves, Esc reverts. {{path}} becomes the folder. {CommandHintTail}";
    public bool ShowCommandHint => Command.IsDirty && !Command.IsInvalid;
    /// <summary>
    /// True when the selected kind differs from the persisted one, or when the command draft is
    /// dirty.
    /// </summary>
    public bool HasUnsavedChanges => GetKind() != _savedKind || Command.IsDirty;
    public bool HasPendingTextChanges => Command.IsDirty;

    public Action? RequestClose { get; set; }

    [RelayCommand]
    public Task LoadAsync()
    {
        return RunGuardedAsync(async () =>
        {
            _loaded = false;
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            // Missing keys fall back to VS Code and an empty command, and KnownKind also maps any
            // unrecognized stored value to "vscode".
            var stored = await settings.GetAsync("editor.kind") ?? "vscode";
            var kind = KnownKind(stored);
            var custom = await settings.GetAsync("editor.customCommand") ?? string.Empty;
            SetSavedKind(kind);
            // Loads the persisted values into the draft group, which through WriteDraft also sets
            // the editor flags.
            Command.Load((kind == "custom", custom));
            OnPropertyChanged(nameof(HasUnsavedChanges));
            _loaded = true;
        });
    }

    [RelayCommand]
    public Task SaveAsync()
    {
        StatusMessage = null;

        return RunGuardedAsync(async () =>
        {
            var kind = GetKind();
            var command = CustomCommand ?? string.Empty;
            // A custom kind requires a command that is non-blank after trimming. The command
            // itself is stored as typed, and the kind and command are written in two separate
            // calls.
            if (kind == "custom" && command.Trim().Length == 0)
            {
                throw new InvalidOperationException(MissingCommandText);
            }

            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
            await settings.SetAsync("editor.kind", kind);
            await settings.SetAsync("editor.customCommand", command);
            SetSavedKind(kind);
            // Reloads the draft with the saved values so it is no longer dirty.
            Command.Load((kind == "custom", command));
            OnPropertyChanged(nameof(HasUnsavedChanges));
            StatusMessage = "Saved.";
        });
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke();

    public int SelectedEditorIndex
    {
        // 0 is VS Code, 1 is Sublime and 2 is custom. GetKind gives Sublime priority if several
        // flags are somehow set.
        get => IsCustomSelected ? 2 : IsSublime ? 1 : 0;
        set
        {
            if (value == SelectedEditorIndex)
            {
                return;
            }

            // Any value other than 1 or 2, such as 5, selects VS Code.
            SetKind(value == 2 ? "custom" : value == 1 ? "sublime" : "vscode");
        }
    }

    public void DiscardTextChanges() => DiscardCustom();

    [RelayCommand]
    public Task SaveCustomAsync() => Command.SaveCommand.ExecuteAsync(null);

    [RelayCommand]
    public void DiscardCustom()
    {
        // Reverts only when the draft group allows it.
        if (Command.RevertCommand.CanExecute(null))
        {
            Command.RevertCommand.Execute(null);
        }
    }

    partial void OnIsVsCodeChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectedEditorIndex));
        // Only the flag being turned on triggers a save. Custom selection never autosaves; it
        // waits for a command to be saved.
        if (value)
        {
            AutoSaveKind("vscode");
        }
    }

    partial void OnIsSublimeChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectedEditorIndex));
        if (value)
        {
            AutoSaveKind("sublime");
        }
    }

    partial void OnIsCustomSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectedEditorIndex));
    }

    private void SetKind(string kind)
    {
        // Setting IsVsCode first can call AutoSaveKind before the other flags are cleared. This is
        // harmless because the kind is passed in explicitly.
        IsVsCode = kind == "vscode";
        IsSublime = kind == "sublime";
        IsCustomSelected = kind == "custom";
        // If the kind is unrecognized, every flag ends up false, so VS Code is selected as the
        // fallback.
        if (!IsVsCode && !IsSublime && !IsCustomSelected)
        {
            IsVsCode = true;
        }
    }

    private string GetKind() => IsSublime ? "sublime" : IsCustomSelected ? "custom" : "vscode";

    private static string KnownKind(string? stored) =>
        stored is "vscode" or "sublime" or "custom" ? stored! : "vscode";

    private void SetSavedKind(string kind)
    {
        _savedKind = kind;
        OnPropertyChanged(nameof(SavedEditorLabel));
        OnPropertyChanged(nameof(CommandHintTail));
        OnPropertyChanged(nameof(CommandHint));
    }

    private void WriteDraft((bool IsCustom, string Text) draft)
    {
        _suppressAutosave = true;
        try
        {
            CustomCommand = draft.Text;
            // Reverting a draft to non-custom restores the saved kind. If the saved kind is itself
            // "custom", it uses VS Code, because a non-custom draft cannot reselect custom.
            SetKind(draft.IsCustom ? "custom" : _savedKind == "custom" ? "vscode" : _savedKind);
        }
        finally
        {
            _suppressAutosave = false;
        }
    }

    private async Task PersistCustomAsync((bool IsCustom, string Text) draft)
    {
        if (!draft.IsCustom || draft.Text.Length == 0)
        {
            throw new InvalidOperationException(MissingCommandText);
        }

        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        // Both keys are sent in one SetManyAsync call.
        await settings.SetManyAsync(new Dictionary<string, string>
        {
            ["editor.kind"] = "custom",
            ["editor.customCommand"] = draft.Text,
        });
    }

    private void AutoSaveKind(string kind)
    {
        // Does nothing before loading completes, during code-driven flag changes, or when no
        // coordinator has been attached.
        if (!_loaded || _suppressAutosave || Commits is null)
        {
            return;
        }

        Commits.CommitAsync(
            EditorState,
            async () =>
            {
                using var scope = _scopeFactory.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
                await settings.SetAsync("editor.kind", kind);
            },
            refresh: SettingsRefresh.None,
            onCommitted: () =>
            {
                SetSavedKind(kind);
                // Once the new kind is persisted, a baseline that still says custom is rebased to
                // non-custom with its text kept, so the draft matches what is stored.
                if (Command.Baseline.IsCustom)
                {
                    Command.Rebase((false, Command.Baseline.Text));
                }

                OnPropertyChanged(nameof(HasUnsavedChanges));
            },
            onFailed: () =>
            {
                // Rolls the selection back to the persisted kind with autosave off, so the
                // rollback does not start another commit.
                _suppressAutosave = true;
                try
                {
                    SetKind(_savedKind);
                }
                finally
                {
                    _suppressAutosave = false;
                }
            });
    }

    private void OnCommandChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs change)
    {
        // Only IsDirty changes matter here; other property changes of the group are ignored.
        if (change.PropertyName != nameof(SettingsDraftGroup<(bool, string)>.IsDirty))
        {
            return;
        }

        OnPropertyChanged(nameof(HasPendingTextChanges));
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(ShowCommandHint));
    }
}
