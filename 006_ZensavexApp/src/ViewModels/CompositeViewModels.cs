/*
 * Lists the Git settings tabs, including two alias names.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.App.Services;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Serilog;

namespace Zensavex.App.ViewModels;

public enum GitSettingsTab
{
    Identity,
    Behavior,
    Authentication,
    /// <summary>
    /// Configuration equals Behavior and Credentials equals Authentication, so each pair is one tab
    /// value and one switch cannot have a case for both names.
    /// </summary>
    Configuration = Behavior,
    Credentials = Authentication
}
