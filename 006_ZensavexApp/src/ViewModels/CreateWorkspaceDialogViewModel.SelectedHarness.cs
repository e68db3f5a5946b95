/*
 * When the selected harness changes, the dialog makes sure the catalogue is loaded, then refreshes
 * its work-in and install state in that order; the passed value itself is not read here.
 */
using System.Collections.ObjectModel;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class CreateWorkspaceDialogViewModel : ViewModelBase
{
    partial void OnSelectedHarnessChanged(AiHarnessOption value)
    {
        EnsureCatalogueLoaded();
        RefreshWorkIn();
        RefreshInstallState();
    }
}
