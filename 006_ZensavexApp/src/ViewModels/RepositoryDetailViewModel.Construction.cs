/*
 * Sets up the repository detail pane without loading anything: it keeps the node and scope factory
 * for later loads, and gives the views empty account and pull-request lists to bind to before data
 * arrives.
 */
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Domain.Dto;

namespace Zensavex.App.ViewModels;

public partial class RepositoryDetailViewModel
{
    /// <summary>Detail pane for <paramref name="node"/>; lists start empty until <see cref="InitializeAsync"/> loads them.</summary>
    public RepositoryDetailViewModel(RepositoryNodeViewModel node, IServiceScopeFactory scopeFactory)
    {
        Node = node;
        _scopeFactory = scopeFactory;
        Accounts = new ObservableCollection<IntegrationAccountListItem>();
        PullRequests = new ObservableCollection<PrListItemViewModel>();
        // Offers every PrFilter value, in declaration order, as a filter choice.
        AvailableFilters = Enum.GetValues<PrFilter>();
    }
}
