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

    }
}
