/*
 * Names the stages of a report dialog: preparing the report, ready, sending, and ending as sent or
 * failed.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.App.Services;
using Zensavex.App.Telemetry;
using Zensavex.Application.Services;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Serilog;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Preparing has the value zero, so it is the default state.
/// </summary>
public enum ReportDialogState { Preparing, Ready, Sending, Sent, Failed }
