using System.Threading;
using Zensavex.Application.Dto.FolderSessions;

namespace Zensavex.App.ViewModels;

public partial class AiPanelViewModel : ViewModelBase
{
    private sealed record PreparedFolderLaunch(
        FolderSessionPreparationViewModel Preparation,
        FolderSessionCreated Created,
        CreateWorkspaceDialogResult Choices,
        TerminalStartup Startup);

    /// <summary>Reports progress on the synchronization context that was current when the
    /// reporter was created, or directly when the caller is already on it (or there was none).</summary>
    private sealed class CallerContextProgress<T> : IProgress<T>
    {
        private Action<T> _handler;
        private readonly SynchronizationContext? _context;

        public CallerContextProgress(Action<T> handler)
        {
            _handler = handler;
            // Captured once here, so reports go to the constructing thread's context, not the
            // reporter's.
            _context = SynchronizationContext.Current;
        }

        public void Report(T value)
        {
            // Running inline when already on the captured context keeps updates ordered with other
            // work there and avoids a needless post.
            if (_context == null || SynchronizationContext.Current == _context)
            {
                _handler(value);
                return;
            }

            // Posting always captures value at call time in a closure, so each Report delivers its
            // own value even if later reports arrive before the context runs them.
            _context.Post(state => ((Action)state!).Invoke(), new Action(() => _handler(value)));
        }
    }

    internal enum SpeculationStatus
    {
        Pending = 0,
        Live = 1,
        Failed = 2,
        Adopted = 3,
        Discarded = 4,
    }
}
