/*
 * Resolves which folder git operations run against, and loads the Claude model catalogue, stamping
 * it with the detected API provider before the model list adopts it. Catalogue loading logs its
 * outcome and turns failures into warnings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.AgentStatus;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Application.Services.FolderSessions;
using Microsoft.Extensions.Configuration;
using Zensavex.Domain;
using Zensavex.Domain.Dto;
using Zensavex.App.Services;
using System.Text.Encodings.Web;
using Microsoft.Extensions.FileSystemGlobbing;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Zensavex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private string? ResolveGitOperationRoot(string path)
    {
        // A resolved owner with no session object falls back to the given path; an unresolved
        // owner yields null.
        return TryResolveFolderSessionOwner(path, null, out var session)
            ? session?.Path ?? path
            : null;
    }


    private async Task LoadClaudeModelCatalogAsync()
    {
        try
        {
            var catalog = await ClaudeModelCatalogSource();
            // A null catalogue leaves AiModels unchanged, but the outcome is still logged below.
            if (catalog is not null)
            {
                // The with-expression builds a copy carrying the provider, so Adopt receives it.
                catalog = catalog with { Provider = await DetectClaudeApiProviderAsync() };
                AiModels.Adopt(catalog);
            }

            _logger?.LogInformation("{Outcome}", ClaudeModelCatalogReader.Describe(ClaudeModelCatalogReader.LastLoad, catalog));
        }
        catch (Exception ex)
        {
            // Failures from reading, provider detection or Adopt are logged, not rethrown, so
            // awaiting callers never see a fault.
            _logger?.LogWarning(ex, "Reading the Claude model catalogue failed");
        }
    }

}
