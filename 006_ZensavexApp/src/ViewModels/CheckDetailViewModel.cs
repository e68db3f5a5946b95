/*
 * Detail pane state for a check row: the check cards and pills to show, plus a fixed caption for
 * its view-all link.
 */
using System.Collections.Generic;

namespace Zensavex.App.ViewModels;

public sealed class CheckDetailViewModel : DetailViewModelBase
{
    public string ViewAllLabel => "View all checks";
    /// <summary>
    /// Both lists start as empty arrays, so Count is safe to read before anything is assigned.
    /// </summary>
    private IReadOnlyList<InboxCheckCard> checks = System.Array.Empty<InboxCheckCard>();
    private IReadOnlyList<InboxPill> pills = System.Array.Empty<InboxPill>();

    public IReadOnlyList<InboxCheckCard> Checks { get => checks; set => SetProperty(ref checks, value); }
    public IReadOnlyList<InboxPill> Pills
    {
        get => pills;
        set
        {
            // SetProperty returns true only when the list instance changed, and only then is
            // HasPills re-announced, since it is computed and raises nothing itself.
            if (SetProperty(ref pills, value))
            {
                OnPropertyChanged(nameof(HasPills));
            }
        }
    }
    public bool HasPills => Pills.Count > 0;
}
