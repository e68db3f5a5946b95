using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.App.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {


        public bool IsFolderPageSelected
        {
            get => SelectedActivityTab == ActivityTab.FolderPage;
            set
            {
                // Setting false is ignored; leaving the page happens by selecting another tab.
                if (value)
                {
                    SelectedActivityTab = ActivityTab.FolderPage;
                }
            }
        }

        /// <summary>Shows the per-folder page in the main area.</summary>
        private void ShowFolderPage()
        {
            SelectedActivityTab = ActivityTab.FolderPage;
        }


        /// <summary>
        /// Lists the folders and reconciles the folder cards with them. If listing
        /// fails, the sidebar keeps the cards it shows.
        /// </summary>
        private async Task ReconcileFolderNodesAsync(IServiceScope scope)
        {
            var folders = scope.ServiceProvider.GetService<IFolderService>();
            if (folders is null) return;

            IReadOnlyList<FolderSummary> listed;
            try
            {
                listed = await folders.ListAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Listing the folders failed; the sidebar keeps the ones it shows");
                return;
            }

            ReconcileFolderNodes(listed);
        }


        /// <summary>
        /// Keeps or creates a session card for every session the folder holds, removes the
        /// ones the folder no longer lists (the store is the authority on which exist),
        /// and shows them in the order it gave.
        /// </summary>
        private void ReconcileFolderSessionNodes(
            FolderNodeViewModel folder,
            IReadOnlyList<FolderSessionSummary> sessions)
        {
            var listedIds = sessions.Select(s => s.Id).ToHashSet();

            // Remove sessions the folder list no longer holds.
            foreach (var stale in folder.Sessions.Where(s => !listedIds.Contains(s.Id)).ToList())
            {
                DropFolderSessionNode(folder, stale);
            }

            // Built after stale sessions are removed, so only surviving cards are reused.
            var existing = folder.Sessions.ToDictionary(s => s.Id);
            var desired = new List<FolderSessionNodeViewModel>(sessions.Count);

            foreach (var session in sessions)
            {
                if (!existing.TryGetValue(session.Id, out var node))
                {
                    node = new FolderSessionNodeViewModel(session);
                }
                else
                {
                    node.Apply(session);
                }

                // Set on every pass so a session moved between folders points at its current
                // folder.
                node.Folder = folder;
                node.IsRemovingHere = _folderSessionsRemovingHere.Contains(session.Id);

                // A running session whose agent ended along with the last run.
                if (_folderSessionsStoppedWithZensavex.Remove(session.Id)
                    && session.State == FolderSessionState.Running)
                {
                    node.AgentStoppedWithZensavex = true;
                }

                desired.Add(node);
            }

            NodeReconciler.ReconcileById(folder.Sessions, desired, s => s.Id);
            folder.RaiseSessionsDerived();
        }

    }
}
