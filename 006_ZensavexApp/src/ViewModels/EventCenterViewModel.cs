/*
 * Keeps a UI-bound list of up to 200 event log entries and a running count of errors. It is seeded
 * from the service's recent entries, then grows through the EntryAdded event. Clear resets only
 * this view's list and count.
 */
namespace Zensavex.App.ViewModels;

using System.Collections.ObjectModel;
using Avalonia.Threading;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public partial class EventCenterViewModel : ViewModelBase
{
    private readonly IEventLogService _eventLogService;

    public ObservableCollection<EventLogEntry> Entries { get; } = new();

    /// <summary>
    /// The generated ErrorCount property also raises change notifications for ErrorCountLabel and
    /// HasErrors.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ErrorCountLabel), nameof(HasErrors))]
    private int errorCount;

    public bool HasErrors => ErrorCount > 0;

    /// <summary>
    /// A count of 1 gives "1 error", while 0 or 2 give "0 errors" and "2 errors".
    /// </summary>
    public string ErrorCountLabel => $"{ErrorCount} error{(ErrorCount == 1 ? "" : "s")}";

    public EventCenterViewModel(IEventLogService eventLogService)
    {
        _eventLogService = eventLogService;

        // Seed from existing log
        foreach (var entry in _eventLogService.GetRecent(200))
            Entries.Add(entry);

        // Counts only the seeded entries whose level is Error or Fatal.
        ErrorCount = Entries.Count(e => IsError(e.Level));

        _eventLogService.EntryAdded += OnEntryAdded;
    }

    private void OnEntryAdded(EventLogEntry entry)
    {
        // Posting to the UI dispatcher keeps changes to the bound collection on the UI thread,
        // whichever thread raised the event.
        Dispatcher.UIThread.Post(() =>
        {
            Entries.Add(entry);
            // Once the list exceeds 200 entries, the oldest entry at index 0 is dropped.
            if (Entries.Count > 200)
                Entries.RemoveAt(0);

            if (IsError(entry.Level))
                ErrorCount++;
        });
    }

    [RelayCommand]
    private void Clear()
    {
        Entries.Clear();
        ErrorCount = 0;
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "error" is not counted.
    /// </summary>
    private static bool IsError(string level) =>
        level == "Error" || level == "Fatal";
}
