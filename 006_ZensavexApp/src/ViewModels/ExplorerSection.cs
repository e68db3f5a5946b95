using Zensavex.App.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.App.Computers;
using Zensavex.App.Markdown;
using Zensavex.App.Terminal;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.Catalog;
using Zensavex.Application.Dto.Catalog.AgentTypes;
using Zensavex.Application.Dto.Skills;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using Serilog;
using Path = System.IO.Path;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Which section of the Skills explorer a selection came from.
/// </summary>
public enum ExplorerSection { Skills, McpServers, Catalog }
