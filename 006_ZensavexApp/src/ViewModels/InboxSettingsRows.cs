using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Zensavex.Application.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One provider-type chip: its own view model, so clicking a chip toggles that
/// type in place with a real AOT-safe binding — no string lookup, no
/// reflection, the same working pattern as the scopes chips.
/// </summary>
public partial class InboxTypeChoice : ObservableObject
{
    public string Name { get; }

    public InboxTypeChoice(string name, bool hidden)
    {
        Name = name;
        IsHidden = hidden;
    }

    /// Doubles underscores so the label shows them literally rather than as access keys.
    public string ChipLabel => Name.Replace("_", "__", StringComparison.Ordinal);

    public string ChipName => "Hide " + Name;

    [ObservableProperty]
    private bool isHidden;
}

/// <summary>
/// Marker rows for the two special chips on the shared PR-scopes inbox card:
/// the subtasks-hidden chip and the add-type chip.
/// </summary>
public sealed class InboxSubtaskChip
{
    public InboxSubtaskChip(InboxTypeFilterRow row) => Row = row;
    public InboxTypeFilterRow Row { get; }
}

public sealed class InboxAddTypeChip
{
    public InboxAddTypeChip(InboxTypeFilterRow row) => Row = row;
    public InboxTypeFilterRow Row { get; }
}

/// <summary>
/// One account's inbox-type filter controls for the shared PR scopes inbox
/// card: the subtask toggle, plus seen-type check chips and an add-type
/// control where the provider shows types. The state maps back to the
/// account's IssueTypeFilterInfo.
/// </summary>
public partial class InboxTypeFilterRow : ObservableObject
{
    internal Func<string, Task>? PersistAddedTypeAsync { get; set; }

    public Guid AccountId { get; }
    public string AccountLabel { get; }
    public bool ShowTypes { get; }
    /// The provider's wording for the subtask option; null where there's
    /// nothing subordinate for the option to hide.
    public string? SubtaskLabel { get; }
    public bool ShowSubtaskOption => SubtaskLabel is not null;
    public string SubtaskOptionText => $"Hide {SubtaskLabel?.ToLowerInvariant()}";
    public bool HasTypes => ShowTypes && Types.Count > 0;
    public bool HasNoTypes => ShowTypes && Types.Count == 0;

    /// Collapsed-row summary for a pane with no card of its own.
    public string Summary
    {
        get
        {
            var hidden = HiddenTypeNames().ToList();
            // The subtask label counts as hidden only when the provider has one; with nothing
            // hidden the summary says "shows everything".
            if (HideSubtasks && SubtaskLabel is { } subtask) hidden.Add(subtask.ToLowerInvariant());
            return hidden.Count == 0
                ? "shows everything"
                : $"{InboxPrPhrases.Join(hidden)} hidden";
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private bool hideSubtasks;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingType))]
    private string? newTypeText;

    private readonly InboxSubtaskChip _subtaskChip;
    private readonly InboxAddTypeChip _addChip;

    [ObservableProperty]
    private bool isTypingName;

    private void RebuildChips(NotifyCollectionChangedEventArgs? change = null)
    {
        // A single-item add goes straight into Chips at the same index, which lines up because
        // type chips come first and the special chips always follow them; any other change
        // rebuilds the whole list.
        if (change is { Action: NotifyCollectionChangedAction.Add } &&
            change.NewItems is { Count: 1 } added && change.NewStartingIndex >= 0)
        {
            Chips.Insert(change.NewStartingIndex, added[0]!);
            return;
        }
        // A full rebuild puts type chips first, then the subtask chip, then the add-type chip, the
        // order the pane's wrap renders.
        Chips.Clear();
        foreach (var t in Types) Chips.Add(t);
        if (ShowSubtaskOption) Chips.Add(_subtaskChip);
        if (ShowTypes) Chips.Add(_addChip);
    }

    /// Aria-label for the subtask chip: just names the action, since pressed
    /// state already carries whether it's on.
    public string SubtaskChipName => $"Hide {SubtaskLabel?.ToLowerInvariant()}";

    [RelayCommand]
    private void StartTypingName() => IsTypingName = true;

    [RelayCommand]
    private void StopTypingName()
    {
        NewTypeText = null;
        IsTypingName = false;
    }

    public bool HasPendingType => !string.IsNullOrWhiteSpace(NewTypeText);
    public SettingsFormKeys NameKeys { get; }
    public SettingsSaveState SaveState { get; } = new();
    public ObservableCollection<InboxTypeChoice> Types { get; } = new();
    /// Type check chips, then the subtask and add-type special chips,
    /// rendered by the pane's shared wrap in order.
    public ObservableCollection<object> Chips { get; } = new();

    public InboxTypeFilterRow(ProviderKind provider, Guid accountId, string accountLabel, IssueTypeFilterInfo? filter)
    {
        AccountId = accountId;
        AccountLabel = accountLabel;
        // Gitea/Forgejo hosts get no type chips or add control, though they can still have the
        // subtask option.
        ShowTypes = provider != ProviderKind.GiteaForgejoHost;
        SubtaskLabel = SubtaskLabelFor(provider);
        HideSubtasks = filter?.HideSubtasks ?? false;
        var hiddenSet = filter?.HiddenTypes ?? [];
        // The lookup ignores case, so a chip is checked even when the stored hidden name differs
        // only in case from the seen one.
        var hidden = new HashSet<string>(hiddenSet, StringComparer.OrdinalIgnoreCase);
        // Seen and hidden names are merged, so a hidden type still gets a chip even if it was
        // never seen; blanks are dropped, names are trimmed, and case-insensitive duplicates keep
        // their first spelling.
        foreach (var name in (filter?.SeenTypes ?? []).Concat(hiddenSet)
                     .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim())
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            Types.Add(new InboxTypeChoice(name, hidden.Contains(name)));
        _subtaskChip = new InboxSubtaskChip(this);
        _addChip = new InboxAddTypeChip(this);
        RebuildChips();
        // Handlers are wired after the initial fill, so the first RebuildChips is a full build and
        // later additions go through the single-insert path.
        Types.CollectionChanged += (_, change) =>
        {
            RebuildChips(change);
            OnPropertyChanged(nameof(HasTypes));
            OnPropertyChanged(nameof(HasNoTypes));
            // Only new items get a subscription; removed items are not unsubscribed here.
            if (change.NewItems is { } nw)
                foreach (InboxTypeChoice choice in nw)
                    choice.PropertyChanged += OnChoiceChanged;
            OnPropertyChanged(nameof(Summary));
        };
        foreach (var choice in Types)
            choice.PropertyChanged += OnChoiceChanged;
        // Keys are active only while a name is being typed; commit adds the type and cancel clears
        // the text.
        NameKeys = new SettingsFormKeys(() => IsTypingName, () => { AddType(); return Task.CompletedTask; }, StopTypingName);
    }

    private void OnChoiceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InboxTypeChoice.IsHidden))
            OnPropertyChanged(nameof(Summary));
    }

    /// Every load path sorts the same way, so equal filters always serialize
    /// equally and an unchanged pane never mistakes itself for edited.
    public IReadOnlyList<string> HiddenTypeNames() =>
        Types.Where(t => t.IsHidden).Select(t => t.Name)
             .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// The two parts are separated by a pipe and the names by newlines, so equal filters always
    /// produce equal strings for change detection.
    /// </summary>
    internal string Snapshot() => $"{HideSubtasks}|{string.Join("\n", HiddenTypeNames())}";

    internal void CommitPendingType() => AddType();

    /// Adds a type by name and hides it: persisting writes the account's
    /// filter to settings first, then reports the stored name back through
    /// ApplyAddedType, which inserts a chip already checked.
    [RelayCommand]
    private void AddType()
    {
        var name = NewTypeText?.Trim();
        if (string.IsNullOrEmpty(name))
            return;
        // When a persist callback is set, the text and typing state stay as they are and nothing
        // is inserted here; the callback is expected to report the stored name back through
        // ApplyAddedType.
        if (PersistAddedTypeAsync is { } persist)
            { persist(name); return; }
        ApplyAddedType(name);
        NewTypeText = null;
        IsTypingName = false;
    }

    internal void ApplyAddedType(string name)
    {
        // Names match case-insensitively, so adding "bug" when "Bug" exists only hides the
        // existing chip instead of creating a duplicate.
        var existing = Types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            { existing.IsHidden = true; return; }
        // A linear scan finds the first name that sorts after the new one, keeping Types in the
        // same case-insensitive order the constructor builds; for example "Epic" lands between
        // "Bug" and "Story".
        var at = 0;
        while (at < Types.Count && StringComparer.OrdinalIgnoreCase.Compare(Types[at].Name, name) < 0) at++;
        Types.Insert(at, new InboxTypeChoice(name, true));
    }

    /// The provider's word for subordinate items; null where there's no
    /// subordinate concept for the hide option to act on.
    private static string? SubtaskLabelFor(ProviderKind provider) => provider switch
    {
        ProviderKind.GitHub or ProviderKind.GitLab => "Sub-tasks",
        ProviderKind.Forgejo or ProviderKind.GiteaForgejoHost => "Sub-issues",
        ProviderKind.AzureDevOps => "Tasks (child items)",
        _ => null,
    };
}
