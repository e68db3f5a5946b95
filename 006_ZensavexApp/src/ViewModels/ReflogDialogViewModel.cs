using System.Collections.ObjectModel;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels
{
    /// <summary>
    /// View-model for the Reflog dialog. Lists the current repository's
    /// reflog entries (optionally scoped to a specific ref) and exposes a
    /// command to create a new branch rooted at the selected entry's
    /// commit.
    /// </summary>
    public partial class ReflogDialogViewModel : ViewModelBase
    {
        private readonly Guid _repositoryId;
        private readonly IServiceScopeFactory _scopeFactory;

        /// <summary>
        /// Receives ChangedRepository when the dialog closes.
        /// </summary>
        public Action<bool>? RequestClose { get; set; }

        /// <summary>
        /// True when a branch was successfully created from a reflog
        /// entry. The caller uses this to refresh its listings on close.
        /// </summary>
        public bool ChangedRepository { get; private set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanCreateBranch), nameof(CanReload))]
        private bool isLoading;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanCreateBranch), nameof(CanReload))]
        private bool isBusy;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanCreateBranch))]
        private ReflogEntryItemViewModel? selectedEntry;

        [ObservableProperty]
        private string? errorMessage;

        /// <summary>
        /// Convenience flag for the empty state: visible once the load has
        /// completed (or never started) and there are no entries to show.
        /// </summary>
        public bool HasNoEntries => Entries.Count == 0 && !IsLoading;

        public bool CanReload => !IsLoading && !IsBusy;

        public bool CanCreateBranch =>
            !IsLoading
            && !IsBusy
            && SelectedEntry is not null
            && !string.IsNullOrWhiteSpace(NewBranchName);

        public ObservableCollection<ReflogEntryItemViewModel> Entries { get; } = new();

        /// <summary>
        /// Optional short ref name to scope the load to a single reflog.
        /// Empty / whitespace means no ref is passed to the service.
        /// </summary>
        [ObservableProperty]
        private string refName = string.Empty;

        /// <summary>
        /// Maximum number of entries to fetch. Defaults to 100; a value of
        /// zero or less falls back to 100.
        /// </summary>
        [ObservableProperty]
        private int limit = 100;

        /// <summary>
        /// Name of the branch to create from the selected entry.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanCreateBranch))]
        private string newBranchName = string.Empty;

        public ReflogDialogViewModel(Guid repositoryId, IServiceScopeFactory scopeFactory)
        {
            _repositoryId = repositoryId;
            _scopeFactory = scopeFactory;
        }

        /// <summary>
        /// Reload the reflog using the current filter values. Restores the
        /// previously-selected entry (by selector ref) when present.
        /// </summary>
        public async Task LoadAsync(CancellationToken cancellationToken = default)
        {
            IsLoading = true;
            ErrorMessage = null;
            try
            {
                // A blank or whitespace-only filter becomes null, so the service gets no ref
                // instead of an empty name; surrounding spaces are dropped.
                var trimmedRef = string.IsNullOrWhiteSpace(RefName) ? null : RefName.Trim();
                // Zero or a negative limit is never sent to the service; for example Limit = -5
                // loads 100 entries.
                var safeLimit = Limit <= 0 ? 100 : Limit;

                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IReflogService>();
                var rows = await svc.ListAsync(_repositoryId, trimmedRef, safeLimit, cancellationToken);

                // The selector is read before Entries.Clear(), because clearing the list can null
                // out SelectedEntry through the list binding.
                var previousSelector = SelectedEntry?.SelectorRef;
                Entries.Clear();
                foreach (var r in rows)
                {
                    Entries.Add(new ReflogEntryItemViewModel(r));
                }

                // Restore selection by selector ref when possible.
                if (previousSelector is not null)
                {
                    var match = Entries.FirstOrDefault(x => x.SelectorRef == previousSelector);
                    // When the old entry is gone, selection falls back to the first row, or null
                    // when the list is empty.
                    SelectedEntry = match ?? Entries.FirstOrDefault();
                }
                else
                {
                    SelectedEntry = Entries.FirstOrDefault();
                }

                // HasNoEntries is computed from other members, so it is raised by hand after the
                // list changes.
                OnPropertyChanged(nameof(HasNoEntries));
            }
            catch (Exception ex)
            {
                // A failed load keeps the message for display and leaves Entries as they were
                // before the call.
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsLoading = false;
                // Raised again after IsLoading drops, since the empty state also depends on the
                // loading flag and a failed load never reaches the earlier notify.
                OnPropertyChanged(nameof(HasNoEntries));
            }
        }

        [RelayCommand]
        private Task ReloadAsync() => LoadAsync();

        [RelayCommand]
        private async Task CreateBranchAsync()
        {
            // The guard is checked again inside the command, because the command is reachable
            // without going through the button's binding.
            if (!CanCreateBranch || SelectedEntry is null)
                return;

            IsBusy = true;
            ErrorMessage = null;
            try
            {
                var trimmedName = NewBranchName.Trim();
                using var scope = _scopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<IReflogService>();
                // Uses the full Sha, not ShortSha, so the branch points at an exact commit.
                await svc.CreateBranchFromAsync(_repositoryId, trimmedName, SelectedEntry.Sha);
                // The name is cleared only after a successful create; after a failure it stays so
                // the user can correct it.
                NewBranchName = string.Empty;
                // Set only after a success, and never reset, so Close reports true once any branch
                // was made in this dialog.
                ChangedRepository = true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private void Close()
        {
            RequestClose?.Invoke(ChangedRepository);
        }
    }

    /// <summary>
    /// Display-friendly row for a <see cref="Zensavex.Domain.Dto.ReflogEntry"/>.
    /// </summary>
    public sealed class ReflogEntryItemViewModel
    {
        public ReflogEntryItemViewModel(Zensavex.Domain.Dto.ReflogEntry entry)
        {
            // The explicit cast turns the domain sha into the full string form, while Short
            // supplies the abbreviated form for display.
            Sha = (string)entry.Sha;
            ShortSha = entry.Sha.Short;
            SelectorRef = entry.SelectorRef;
            Subject = entry.Subject;
            At = entry.At;
        }

        public string Sha { get; }
        public string ShortSha { get; }
        public string SelectorRef { get; }
        public string Subject { get; }
        public DateTimeOffset At { get; }

        /// <summary>
        /// Local-time formatted date string for the row.
        /// </summary>
        public string AtLocal => At.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    }
}
