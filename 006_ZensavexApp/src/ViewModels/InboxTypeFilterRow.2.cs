using System.Collections.ObjectModel;
using Zensavex.Application.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One label/type a hide rule can target, decorated for the settings list: a
/// checkbox that is off when the label is shown and on when it is hidden.
/// </summary>
public partial class InboxTypeChoice : ObservableObject
{
    [ObservableProperty]
    private bool isHidden;

    public string Name { get; }

    public InboxTypeChoice(string name, bool hidden)
    {
        Name = name;
        IsHidden = hidden;
    }
}

/// <summary>
/// A provider account's inbox hide rules: a sub-item switch and a
/// checklist of every label and type the account has been seen using.
/// </summary>
public partial class InboxTypeFilterRow : ObservableObject
{
    public InboxTypeFilterRow(ProviderKind provider, Guid accountId, string accountLabel,
        IssueTypeFilterInfo filter)
    {
        AccountId = accountId;
        AccountLabel = accountLabel;
        // Redmine rows never show the type checklist, but they still keep the sub-item switch.
        ShowTypes = provider != ProviderKind.RedmineHttp;
        SubtaskLabel = SubtaskLabelFor(provider);
        HideSubtasks = filter?.HideSubtasks ?? false;

        // Hidden names are merged into the list even when they are no longer seen, so a saved rule
        // can still be unchecked.
        var hidden = filter?.HiddenTypes ?? Array.Empty<string>();
        var hiddenSet = new HashSet<string>(hidden, StringComparer.OrdinalIgnoreCase);
        // Blank names are dropped, the rest are trimmed and compared ignoring case, so "Bug" and
        // "bug " collapse into one entry.
        var names = (filter?.SeenTypes ?? Array.Empty<string>()).Concat(hidden)
            .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
            Types.Add(new InboxTypeChoice(name, hiddenSet.Contains(name)));

        // HasTypes and HasNoTypes depend on the count, so both are re-raised on any add or remove.
        Types.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasTypes));
            OnPropertyChanged(nameof(HasNoTypes));
        };
    }

    public Guid AccountId { get; }
    public string AccountLabel { get; }

    /// <summary>False for Redmine.</summary>
    public bool ShowTypes { get; }

    /// <summary>The provider's word for sub-items; null when it has none to hide.</summary>
    public string? SubtaskLabel { get; }
    public bool ShowSubtaskOption => SubtaskLabel is not null;
    /// <summary>
    /// When there is no sub-item label this reads "Hide ", so it is only meaningful when
    /// ShowSubtaskOption is true.
    /// </summary>
    public string SubtaskOptionText => "Hide " + SubtaskLabel?.ToLowerInvariant();
    public bool HasTypes => ShowTypes && Types.Count > 0;
    public bool HasNoTypes => ShowTypes && Types.Count == 0;

    /// <summary>
    /// This account's own save state, shown under its filter panel.
    /// </summary>
    public SettingsSaveState SaveState { get; } = new();
    public ObservableCollection<InboxTypeChoice> Types { get; } = new();

    [ObservableProperty]
    private bool hideSubtasks;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingType))]
    private string? newTypeText;

    /// <summary>True when the text box still holds a type that Enter would add.</summary>
    public bool HasPendingType => !string.IsNullOrWhiteSpace(NewTypeText);

    /// <summary>
    /// Set by the host to persist a newly entered type label. Null when the
    /// label is only staged locally.
    /// </summary>
    internal Func<string, Task>? PersistAddedTypeAsync { get; set; }

    /// <summary>
    /// Lets the host add whatever is still typed in the box, for example before saving, without
    /// going through the command.
    /// </summary>
    internal void CommitPendingType() => AddType();

    [RelayCommand]
    private void AddType()
    {
        var name = NewTypeText?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // When a persister is set, the text box is not cleared and the list is not updated here.
        // The host is expected to call ApplyAddedType after saving, and the returned task is not
        // awaited.
        if (PersistAddedTypeAsync is not null)
        {
            _ = PersistAddedTypeAsync(name);
            return;
        }
        ApplyAddedType(name);
        NewTypeText = null;
    }

    /// <summary>
    /// Adds a type to the list in sorted position, marked hidden; an
    /// existing match is just marked hidden.
    /// </summary>
    internal void ApplyAddedType(string name)
    {
        // The match ignores case, so entering an existing name in different casing only re-checks
        // the entry and keeps its stored spelling.
        var existing = Types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            existing.IsHidden = true;
            return;
        }
        var index = 0;
        // Walks to the first entry that sorts after the name, which keeps the list in the same
        // ignore-case order the constructor built.
        while (index < Types.Count && StringComparer.OrdinalIgnoreCase.Compare(Types[index].Name, name) < 0)
            index++;
        Types.Insert(index, new InboxTypeChoice(name, hidden: true));
    }

    /// <summary>Every checked type name, sorted for stable snapshots.</summary>
    public IReadOnlyList<string> HiddenTypeNames() => Types.Where(t => t.IsHidden)
        .Select(t => t.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Changes to the hidden types or the sub-item switch change this string. The names are sorted,
    /// so the order they were checked in does not matter.
    /// </summary>
    internal string Snapshot() =>
        $"{HideSubtasks}|{string.Join("\n", HiddenTypeNames())}";

    private static string? SubtaskLabelFor(ProviderKind provider) => provider switch
    {
        ProviderKind.AzureDevOps or ProviderKind.Asana => "Sub-tasks",
        ProviderKind.GitHub or ProviderKind.RedmineHttp => "Sub-issues",
        ProviderKind.Smartsheet => "Tasks (child items)",
        _ => null,
    };
}
